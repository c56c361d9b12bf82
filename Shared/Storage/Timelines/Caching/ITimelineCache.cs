namespace Shared.Storage.Timelines.Caching
{
    /// <summary>The caller's cache of its local timelines.</summary>
    public interface ITimelineCache
    {
        Timeline[] Timelines { get; }
    }
}
