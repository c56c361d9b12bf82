namespace Oblatix.CyveTor.Shared
{
    /// <summary>The caller's application settings as they are now.</summary>
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting under <paramref name="key"/>, or default when it is not set.</summary>
        T Get<T>(string key);
    }
}
