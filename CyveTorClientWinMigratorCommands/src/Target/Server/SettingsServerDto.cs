/*
 * Describes one server in the target settings form, which ServerHelper fills from the source
 * database. Every member except IsSyncPaused starts as null. ApproveServerTagsTypeMap ties each
 * string name to an ApproveServerTagsType value, so either side can be looked up from the other.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public class SettingsServerDto
    {
        public string Id { get; set; } = null!;
        public string? Url { get; set; } = null!;
        public string? Username { get; set; } = null!;
        public string? Password { get; set; } = null!;
        public string? AccessToken { get; set; } = null!;
        public int? SyncInterval { get; set; } = null!;
        public bool IsSyncPaused { get; set; } = false;
        public string? ApproveTagsType { get; set; } = null!;
        public KeyValuePair<string, string>[]? DefaultRequestHeaders { get; set; } = null!;
        public SettingsServerTimelineDto[] Timelines { get; set; } = null!;

        public static readonly BiDictionary<string, ApproveServerTagsType> ApproveServerTagsTypeMap = new() { 
            { "None", ApproveServerTagsType.None},
            {"Warn", ApproveServerTagsType.Warn },
            {"Strict", ApproveServerTagsType.Strict},
        };
    }
}
