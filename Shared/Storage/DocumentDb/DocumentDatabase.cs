/*
 * Stores configured document types as JSON rows in one SQLite table keyed by type and id, and
 * opens a fresh, unpooled connection for each call. Each type must be registered with Configure
 * before use. Its configuration gives the type name, the id source, the timestamp rules, the
 * members left out of the JSON, and the hook that writes stored metadata back into returned
 * documents. Creates and updates run inside a transaction and return the document with its new
 * metadata. The async methods do their work synchronously and return completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Documents kept as JSON rows in one table of a SQLite file, each under its type and id, with a
    /// timestamp and the time of its last save.
    /// </summary>
    public class DocumentDatabase
    {
        private readonly string _connectionString;
        /// <summary>
        /// Holds one DocumentConfiguration&lt;T&gt; for each T, stored as object; GetConfiguration
        /// casts it back.
        /// </summary>
        private readonly Dictionary<Type, object> _configurations = new Dictionary<Type, object>();
        private readonly JsonSerializer _serializer = JsonSerializer.Create(JsonSettings.Default);

        public DocumentDatabase(string filePath)
        {
            // With pooling off, disposing each connection closes the file.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath, Pooling = false }.ToString();
            using var connection = Open();
            // The primary key on type and id makes a second document with the same type and id
            // fail to insert.
            connection.EnumerateValues(
                "CREATE TABLE IF NOT EXISTS Documents (DocumentType TEXT NOT NULL, Id TEXT NOT NULL, Timestamp TEXT, UpdatedUtcTime TEXT NOT NULL, Json TEXT NOT NULL, PRIMARY KEY (DocumentType, Id))")
                .ToArray();
        }

        /// <summary>
        /// A later call for the same type replaces the earlier configuration.
        /// </summary>
        public void Configure<T>(DocumentConfiguration<T> configuration) => _configurations[typeof(T)] = configuration;

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var configuration = GetConfiguration<T>();
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // With a sequence, the id is one more than the largest integer id of this type: ids 1,
            // 2 and 7 give 8, no rows give 1 through COALESCE, and text ids that are not numbers
            // cast to 0. Without a sequence, the document must supply its own id.
            var id = configuration.UseSequence
                ? connection.ExecuteScalar<long>(
                    "SELECT COALESCE(MAX(CAST(Id AS INTEGER)), 0) + 1 FROM Documents WHERE DocumentType = @type",
                    Parameter("type", configuration.DocumentType)).ToString(CultureInfo.InvariantCulture)
                : configuration.GetId?.Invoke(document) ?? throw new InvalidOperationException($"{configuration.DocumentType} has no id.");
            // A new document's timestamp is NextTimestamp applied to "0", or null when no
            // timestamp is configured.
            var metadata = new DocumentMetadata(id, configuration.NextTimestamp?.Invoke("0"), DateTime.UtcNow);
            Save(connection, "INSERT INTO Documents (DocumentType, Id, Timestamp, UpdatedUtcTime, Json) VALUES (@type, @id, @timestamp, @updated, @json)", configuration, document, metadata);
            transaction.Commit();
            // The metadata is written into the returned document; with no metadata hook, the
            // document passed in comes back as it was.
            return Task.FromResult(WithMetadata(configuration, document, metadata));
        }

        /// <summary>Replaces a stored document; one whose timestamp is not the stored one is refused.</summary>
        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var configuration = GetConfiguration<T>();
            // The id always comes from the document here, even for sequenced types, so updating
            // needs SetId.
            var id = configuration.GetId?.Invoke(document) ?? throw new InvalidOperationException($"{configuration.DocumentType} has no id.");
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // A missing row means the document was never created, and it is refused rather than
            // inserted.
            var stored = connection.EnumerateValues(
                "SELECT Timestamp FROM Documents WHERE DocumentType = @type AND Id = @id",
                Parameter("type", configuration.DocumentType),
                Parameter("id", id)).FirstOrDefault()
                ?? throw new InvalidOperationException($"{configuration.DocumentType} '{id}' does not exist.");
            var storedTimestamp = (string?)stored[0];
            // The document must carry exactly the stored timestamp, with null matching null; types
            // without GetTimestamp skip this check.
            if (configuration.GetTimestamp != null && configuration.GetTimestamp(document) != storedTimestamp)
            {
                throw new InvalidOperationException($"{configuration.DocumentType} '{id}' was changed since it was read.");
            }

            // Example: if next adds one, stored "3" becomes "4". A stored null stays null, so a
            // row saved without a timestamp never gains one.
            var metadata = new DocumentMetadata(id, storedTimestamp == null ? null : configuration.NextTimestamp?.Invoke(storedTimestamp), DateTime.UtcNow);
            Save(connection, "UPDATE Documents SET Timestamp = @timestamp, UpdatedUtcTime = @updated, Json = @json WHERE DocumentType = @type AND Id = @id", configuration, document, metadata);
            transaction.Commit();
            return Task.FromResult(WithMetadata(configuration, document, metadata));
        }

        public Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var configuration = GetConfiguration<T>();
            using var connection = Open();
            // Ids that match no row are simply absent from the result. Rows come back in rowid
            // order, which an update does not change.
            var documents = connection.Query<object[]>(
                    "SELECT Id, Timestamp, UpdatedUtcTime, Json FROM Documents WHERE DocumentType = @type" + (query.Ids == null ? "" : " AND Id IN @ids") + " ORDER BY rowid",
                    new { type = configuration.DocumentType, ids = query.Ids ?? Array.Empty<string>() })
                .Select(values => WithMetadata(
                    configuration,
                    JObject.Parse((string)values[3]).ToObject<T>(_serializer)!,
                    new DocumentMetadata((string)values[0], (string?)values[1], DateTime.Parse((string)values[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))))
                .ToArray();
            return Task.FromResult(documents);
        }

        private void Save<T>(SqliteConnection connection, string sql, DocumentConfiguration<T> configuration, T document, DocumentMetadata metadata)
        {
            // Serialized with the shared settings, so null members are omitted; members marked not
            // to be serialized are then removed by member name.
            var json = JObject.FromObject(document!, _serializer);
            foreach (var name in configuration.NotSerialized)
            {
                json.Remove(name);
            }

            connection.EnumerateValues(
                sql,
                Parameter("type", configuration.DocumentType),
                Parameter("id", metadata.Id),
                Parameter("timestamp", metadata.Timestamp),
                Parameter("updated", metadata.UpdatedUtcTime.ToString("O", CultureInfo.InvariantCulture)),
                Parameter("json", json.ToString(Formatting.None))).ToArray();
        }

        private static T WithMetadata<T>(DocumentConfiguration<T> configuration, T document, DocumentMetadata metadata) =>
            configuration.UpdateDocumentMetadata == null ? document : configuration.UpdateDocumentMetadata(document, metadata);

        /// <summary>
        /// Using a type before Configure fails here with the type's name.
        /// </summary>
        private DocumentConfiguration<T> GetConfiguration<T>() =>
            _configurations.TryGetValue(typeof(T), out var configuration)
                ? (DocumentConfiguration<T>)configuration
                : throw new InvalidOperationException($"{typeof(T).Name} is not configured.");

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A null value is passed through as the pair's value despite the non-nullable type.
        /// </summary>
        private static KeyValuePair<string, object> Parameter(string name, object? value) => new KeyValuePair<string, object>(name, value!);
    }
}
