using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Json
{
    public static class JsonSettings
    {
        /// <summary>The settings every stored JSON document is read and written with.</summary>
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };
    }
}
