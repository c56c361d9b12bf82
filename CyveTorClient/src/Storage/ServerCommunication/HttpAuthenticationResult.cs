/*
 * Holds the outcome of an HTTP authentication attempt: a status and the method the server
 * supports. An OAuth subtype also carries an access token.
 */
namespace CyveTor.Client.Storage.ServerCommunication
{
    public class HttpAuthenticationResult
    {
        public HttpAuthenticationStatus Status { get; }
        public string SupportedAuthenticationMethod { get; }

        public HttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
        {
            Status = status;
            SupportedAuthenticationMethod = supportedAuthenticationMethod;
        }
    }

    /// <summary>
    /// CyveTorAuthenticationException.Create checks for this type to leave the 'Domain/Username'
    /// hint out of its invalid-credentials message.
    /// </summary>
    public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
    {
        public string AccessToken { get; }

        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod, string accessToken)
            : base(status, supportedAuthenticationMethod)
        {
            AccessToken = accessToken;
        }
    }
}
