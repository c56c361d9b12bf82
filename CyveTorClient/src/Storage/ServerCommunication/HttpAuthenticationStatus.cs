/*
 * Outcomes of an authentication attempt, recorded and switched on by
 * CyveTorAuthenticationException.
 */
namespace CyveTor.Client.Storage.ServerCommunication
{
    public enum HttpAuthenticationStatus
    {
        Success,
        InvalidCredentials,
        UnsupportedAuthenticationMethod
    }
}
