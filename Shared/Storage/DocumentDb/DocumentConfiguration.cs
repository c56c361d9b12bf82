using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        /// <summary>A document named by its type, whose new ones are numbered from a sequence.</summary>
        public static DocumentConfiguration<T> Create<T>() => new DocumentConfiguration<T>();
    }

    /// <summary>How a <see cref="DocumentDatabase"/> stores one type of document.</summary>
    public class DocumentConfiguration<T>
    {
        internal string DocumentType { get; private set; } = typeof(T).Name;
        internal Func<T, string>? GetId { get; private set; }
        internal bool UseSequence { get; private set; } = true;
        internal Func<T, string?>? GetTimestamp { get; private set; }
        internal Func<string, string>? NextTimestamp { get; private set; }
        internal HashSet<string> NotSerialized { get; } = new HashSet<string>();
        internal Func<T, DocumentMetadata, T>? UpdateDocumentMetadata { get; private set; }

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        /// <summary>The document's own id, kept in the JSON only when <paramref name="serialize"/> is set.</summary>
        public DocumentConfiguration<T> SetId(Expression<Func<T, string>> id, bool serialize)
        {
            GetId = id.Compile();
            return serialize ? this : DoNotSerialize(id);
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            UseSequence = false;
            return this;
        }

        /// <summary>
        /// The timestamp an update must carry, and how the next one is computed from the stored one;
        /// a new document's first timestamp is computed from "0".
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> timestamp, Func<string, string> next)
        {
            GetTimestamp = timestamp;
            NextTimestamp = next;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize<TMember>(Expression<Func<T, TMember>> member)
        {
            NotSerialized.Add(((MemberExpression)member.Body).Member.Name);
            return this;
        }

        /// <summary>The time of the last save is kept by the database; the member is serialized only when asked.</summary>
        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> updatedUtcTime, bool serialize) =>
            serialize ? this : DoNotSerialize(updatedUtcTime);

        /// <summary>Puts the stored id, timestamp and updated time back into a document that is read or saved.</summary>
        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }
    }

    public class DocumentMetadata
    {
        public string Id { get; }
        public string? Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public DocumentMetadata(string id, string? timestamp, DateTime updatedUtcTime)
        {
            Id = id;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }

    public class DocumentQuery
    {
        public static readonly DocumentQuery All = new DocumentQuery(null);

        public string[]? Ids { get; }

        private DocumentQuery(string[]? ids) => Ids = ids;

        public DocumentQuery WithIds(params string[] ids) => new DocumentQuery(ids);
    }
}
