/*
 * Response resource with settable Token and Error strings.
 */
namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3RopcgResponseResource
    {
        public string Token { get; set; }
        public string Error { get; set; }
    }
}
