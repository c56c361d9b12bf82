using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.DeviceInformation
{
    /// <summary>The caller's reading of the device this runs on.</summary>
    public interface IDeviceInfoReader
    {
        Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken);
    }

    public class DeviceInfo
    {
        /// <summary>The device's own environment, where its timelines live.</summary>
        public string EnvironmentId { get; }

        public DeviceInfo(string environmentId) => EnvironmentId = environmentId;
    }
}
