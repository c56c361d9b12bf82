namespace Oblatix.CyveTor.Shared.SystemInformation
{
    /// <summary>A place where timelines live and change: a device or a server.</summary>
    public class SystemEnvironment
    {
        public string EnvironmentId { get; }

        public SystemEnvironment(string environmentId) => EnvironmentId = environmentId;
    }
}
