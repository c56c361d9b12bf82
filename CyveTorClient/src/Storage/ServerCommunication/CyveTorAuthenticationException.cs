/*
 * Carries an HttpAuthenticationStatus inside an AuthenticationException, so callers can tell why
 * authentication failed. Create turns an HttpAuthenticationResult into the matching exception and
 * message.
 */
using System.Security.Authentication;

namespace CyveTor.Client.Storage.ServerCommunication
{
    public class CyveTorAuthenticationException : AuthenticationException
    {
        /// <summary>
        /// Set by every constructor. When the exception comes from Create, it matches the result's
        /// status, except in the default case.
        /// </summary>
        public HttpAuthenticationStatus AuthenticationStatus { get; }

        public CyveTorAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public CyveTorAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message)
            : base(message)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public CyveTorAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message, System.Exception innerException)
            : base(message, innerException)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        /// <summary>
        /// Chooses the message from the result's status and the result's runtime type.
        /// </summary>
        public static CyveTorAuthenticationException Create(HttpAuthenticationResult authenticationResult)
        {
            switch (authenticationResult.Status)
            {
                // An OAuth result gets the plain message. Any other result also gets a hint about
                // the 'Domain/Username' format.
                case HttpAuthenticationStatus.InvalidCredentials:
                    return authenticationResult is OAuthHttpAuthenticationResult
                        ? new CyveTorAuthenticationException(authenticationResult.Status, "Invalid username or password.")
                        : new CyveTorAuthenticationException(
                            authenticationResult.Status,
                            "Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.");
                // The message names the result's SupportedAuthenticationMethod, which may be null
                // and then appears as empty text.
                case HttpAuthenticationStatus.UnsupportedAuthenticationMethod:
                    return new CyveTorAuthenticationException(
                        authenticationResult.Status,
                        $"Unsupported authentication method, should use '{authenticationResult.SupportedAuthenticationMethod}' instead.");
                // The only remaining status is Success, so this yields an exception with status
                // Success and the base class's default message.
                default:
                    return new CyveTorAuthenticationException(HttpAuthenticationStatus.Success);
            }
        }
    }
}
