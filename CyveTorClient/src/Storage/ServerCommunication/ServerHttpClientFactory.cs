/*
 * Creates HttpClients bound to a server's base URL that already carry a bearer token. CreateAsync
 * adds the caller's default headers and posts the username and password as a form to the token
 * endpoint. It then puts the returned token in the Authorization header of every later request. A
 * rejected grant disposes the new client and throws; any other failed token response throws from
 * EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Storage.ServerCommunication.V3.Resources;
using Newtonsoft.Json;

namespace CyveTor.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Makes HTTP clients for a server: each signs in with username and password for a token
    /// (resource owner password credentials grant) and sends it with every request.
    /// </summary>
    public class ServerHttpClientFactory
    {
        /// <summary>
        /// One socket handler serves every client this factory makes. Clients are created with
        /// disposeHandler: false, so disposing one, as on a failed sign-in, leaves the handler
        /// working for the others.
        /// </summary>
        private readonly HttpMessageHandler _handler = new SocketsHttpHandler();

        /// <summary>A client signed in to the server; a refused sign-in throws <see cref="CyveTorAuthenticationException"/>.</summary>
        public async Task<HttpClient> CreateAsync(
            string url,
            NetworkCredential credentials,
            KeyValuePair<string, string>[]? defaultRequestHeaders,
            CancellationToken cancellationToken)
        {
            // The trailing slash is normalized to exactly one so relative paths keep the base
            // path: a base ending in /app or in /app/ both resolve api/v3/token to
            // /app/api/v3/token, while a base without the slash would replace the app segment.
            var client = new HttpClient(_handler, disposeHandler: false) { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
            foreach (var header in defaultRequestHeaders ?? Array.Empty<KeyValuePair<string, string>>())
            {
                client.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            // The token request goes out before any Authorization header is set, carrying only the
            // caller's default headers.
            var authenticationResult = await SignInAsync(client, credentials, cancellationToken).ConfigureAwait(false);
            if (authenticationResult.Status != HttpAuthenticationStatus.Success)
            {
                client.Dispose();
                throw CyveTorAuthenticationException.Create(authenticationResult);
            }

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authenticationResult.AccessToken);
            return client;
        }

        private static async Task<OAuthHttpAuthenticationResult> SignInAsync(HttpClient client, NetworkCredential credentials, CancellationToken cancellationToken)
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = credentials.UserName,
                ["password"] = credentials.Password,
            });
            using var response = await client.PostAsync("api/v3/token", content, cancellationToken).ConfigureAwait(false);
            var resource = JsonConvert.DeserializeObject<V3RopcgResponseResource>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The pattern reads as status 400 or 401 together with error invalid_grant; only that
            // case is treated as refused credentials, and any other failure status throws
            // HttpRequestException from EnsureSuccessStatusCode below.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized && resource?.Error == "invalid_grant")
            {
                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, "Bearer", null);
            }

            response.EnsureSuccessStatusCode();
            return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.Success, "Bearer", resource!.Token);
        }
    }
}
