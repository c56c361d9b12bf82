/*
 * Talks to the server's v3 timeline API. Each operation becomes one HTTP request through
 * SendAsync, which signs in on the first call of an instance and reuses that client afterwards.
 * SendAsync sends a JSON body when one is given and deserializes the reply into the expected type.
 * A 404 becomes null for the two state lookups and RemoteTimelineNotFoundException for all other
 * calls. Any other failure status throws HttpRequestException carrying the status and response
 * body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Storage.ServerCommunication;
using CyveTor.Storage;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Storage.Synchronization
{
    /// <summary>
    /// The server's side of synchronization, as JSON over HTTP: the server's timelines and their
    /// public change logs. A missing timeline is null where a state is asked for, and
    /// <see cref="RemoteTimelineNotFoundException"/> elsewhere.
    /// </summary>
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _url;
        private readonly NetworkCredential _credentials;
        private readonly KeyValuePair<string, string>[]? _defaultRequestHeaders;
        /// <summary>
        /// Null until the first request; from then on this one signed-in client serves every call
        /// of the instance, so a token is requested once per instance.
        /// </summary>
        private HttpClient? _client;

        public WebRemoteTimelineSynchronizationDatabase(
            ServerHttpClientFactory serverHttpClientFactory,
            string url,
            NetworkCredential credentials,
            KeyValuePair<string, string>[]? defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _url = url;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        /// <summary>
        /// A missing server timeline for the schema gives null rather than an exception.
        /// </summary>
        public Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken) =>
            SendAsync<TimelineSynchronizationState>(HttpMethod.Get, $"api/v3/timelines/server/{Uri.EscapeDataString(schemaName)}", null, true, cancellationToken);

        public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken) =>
            SendAsync<TimelineSynchronizationState>(HttpMethod.Get, TimelinePath(timelineKey), null, true, cancellationToken);

        /// <summary>Null when <paramref name="afterChangeId"/> is not in the server's log.</summary>
        public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken) =>
            SendAsync<TimelineSynchroniationChanges>(
                HttpMethod.Get,
                $"{TimelinePath(timelineKey)}/changes?max={maxChangeCount}" + (afterChangeId == null ? "" : $"&after={afterChangeId.Format()}"),
                null,
                false,
                cancellationToken);

        /// <summary>
        /// Only the schema's name goes over the wire, beside the key, name and two flags; a 404
        /// throws.
        /// </summary>
        public Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            bool isReadOnly,
            bool overwriteIfExists,
            CancellationToken cancellationToken) =>
            SendAsync<TimelineSynchronizationState>(
                HttpMethod.Post,
                "api/v3/timelines",
                new { TimelineKey = timelineKey, Name = name, SchemaName = schemaType.Name, IsReadOnly = isReadOnly, OverwriteIfExists = overwriteIfExists },
                false,
                cancellationToken);

        /// <summary>
        /// Any reply body is read as object and discarded; a 404 throws rather than counting as
        /// already deleted.
        /// </summary>
        public Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, TimelinePath(timelineKey), null, false, cancellationToken);

        /// <summary>
        /// The expected environment id, expected last change id, the changes and the lock key
        /// travel together in one POST body.
        /// </summary>
        public Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ChangeLogSchemaType schemaType,
            string expectedEnvironmentId,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken) =>
            SendAsync<TimelineSynchronizationState>(
                HttpMethod.Post,
                $"{TimelinePath(timelineKey)}/changes",
                new
                {
                    SchemaName = schemaType.Name,
                    ExpectedEnvironmentId = expectedEnvironmentId,
                    ExpectedLastChangeId = expectedLastChangeId,
                    Changes = changes,
                    LockKey = publicChangeLogLockKey,
                },
                false,
                cancellationToken);

        /// <summary>
        /// Posts the lock key to the timeline's unlock path; the reply is discarded.
        /// </summary>
        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Post, $"{TimelinePath(timelineKey)}/unlock", new { LockKey = lockKey }, false, cancellationToken);

        /// <summary>
        /// Keys are escaped as one path segment, so a key such as example/Tags becomes
        /// example%2FTags instead of adding a level to the path.
        /// </summary>
        private static string TimelinePath(string timelineKey) => $"api/v3/timelines/{Uri.EscapeDataString(timelineKey)}";

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool nullIfNotFound, CancellationToken cancellationToken)
        {
            // Sign-in happens inside the first call, so its errors, such as
            // CyveTorAuthenticationException, surface from whichever operation runs first.
            _client ??= await _serverHttpClientFactory.CreateAsync(_url, _credentials, _defaultRequestHeaders, cancellationToken).ConfigureAwait(false);

            using var request = new HttpRequestMessage(method, path);
            // Only calls with a body get JSON content; the GET and DELETE calls here pass null.
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status checks so it can go into the error message.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // 404 is checked before the general success test, since its meaning depends on the
            // call.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return nullIfNotFound ? default! : throw new RemoteTimelineNotFoundException();
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{method} {path} failed with {(int)response.StatusCode}: {json}", null, response.StatusCode);
            }

            // An empty body yields default(T) without parsing, so replies with no content never
            // reach the JSON reader.
            return string.IsNullOrEmpty(json) ? default! : JsonConvert.DeserializeObject<T>(json)!;
        }
    }
}
