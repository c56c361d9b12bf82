/*
 * Turns Base64 hashes of lowercased keys back into their original-cased display keys, for
 * computer-usage states and for document folder types. Each class builds three dictionaries once:
 * lowercase key to display key, display key to lowercase key, and hash to display key, where the
 * hash map is derived from the first dictionary. Hashes passed to the lookups must be produced by
 * GetKeyHashFromKey from the lowercase key to match an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentTracking;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class ComputerUsageKeys
    {
        private const string Prefix = "ManicTime/";
        private const string ActiveKey = Prefix + "Active";
        private const string AwayKey = Prefix + "Away";
        private const string SessionLockedKey = Prefix + "SessionLocked";
        private const string PowerOffKey = Prefix + "PowerOff";

        /// <summary>
        /// Lowercased forms of the prefixed keys; these are the strings that get hashed.
        /// </summary>
        public static readonly string Active;
        public static readonly string Away;
        public static readonly string SessionLocked;
        public static readonly string PowerOff;

        static readonly Dictionary<string, string> KeyToDisplayKey;

        static readonly Dictionary<string, string> DisplayKeyToDisplayName;

        /// <summary>
        /// Keys are hashes of the lowercased keys, so hashing the original-cased key would find no
        /// entry.
        /// </summary>
        static readonly Dictionary<string, string> DisplayKeyHashToDisplayKey;

        /// <summary>
        /// Order matters: the lowercase fields must be set before the dictionaries use them, and
        /// KeyToDisplayKey must exist before the hash map is built from it. If two keys hashed
        /// alike, ToDictionary would throw and the type would fail to initialize.
        /// </summary>
        static ComputerUsageKeys()
        {
            // hack: lower cased for hash consistency
            Active = ActiveKey.ToLowerInvariant();
            Away = AwayKey.ToLowerInvariant();
            SessionLocked = SessionLockedKey.ToLowerInvariant();
            PowerOff = PowerOffKey.ToLowerInvariant();

            KeyToDisplayKey =
                new Dictionary<string, string>
                {
                    {Active, ActiveKey},
                    {Away, AwayKey},
                    {SessionLocked, SessionLockedKey},
                    {PowerOff, PowerOffKey},
                };

            DisplayKeyToDisplayName =
                new Dictionary<string, string>
                {
                    {ActiveKey, Active},
                    {AwayKey, Away},
                    {SessionLockedKey, SessionLocked},
                    {PowerOffKey, PowerOff},
                };

            DisplayKeyHashToDisplayKey =
                KeyToDisplayKey
                    .ToDictionary(
                        c => GetKeyHashFromKey(c.Key), 
                        c => c.Value);
        }

        /// <summary>
        /// Returns null for an unknown hash instead of throwing; a null hash makes TryGetValue
        /// throw.
        /// </summary>
        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            DisplayKeyHashToDisplayKey.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        /// <summary>
        /// Goes from hash to display key to lowercase key, so the returned name is the lowercased
        /// key; null if the hash is unknown.
        /// </summary>
        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            var displayKey = GetDisplayKeyFromKeyHash(keyHash);
            return displayKey != null ? DisplayKeyToDisplayName.GetValueOrDefault(displayKey) : null;
        }

        public static string GetKeyHashFromKey(string key)
        {
            return HashHelper.GetHashAsBase64String(key);
        }
    }

    public class DocumentFolderKeys
    {

        /// <summary>
        /// Static initializers run in textual order, so these must stay above the fields and
        /// dictionaries that use them.
        /// </summary>
        static readonly string WebSitesKey = DocumentTypes.WebSite;
        static readonly string FilesKey = DocumentTypes.File;

        public static readonly string WebSites = WebSitesKey.ToLowerInvariant();
        public static readonly string Files = FilesKey.ToLowerInvariant();

        static readonly Dictionary<string, string> KeyToDisplayKey =
            new Dictionary<string, string>
            {
                {WebSites, WebSitesKey},
                {Files, FilesKey},
            };

        static readonly Dictionary<string, string> DisplayKeyToDisplayName =
            new Dictionary<string, string>
            {
                {WebSitesKey, WebSites},
                {FilesKey, Files},
            };

        /// <summary>
        /// Built from KeyToDisplayKey, which is declared above and therefore already initialized.
        /// </summary>
        static readonly Dictionary<string, string> DisplayKeyHashToDisplayKeyMap =
            KeyToDisplayKey
                .ToDictionary(
                    c => GetKeyHashFromKey(c.Key),
                    c => c.Value);

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            DisplayKeyHashToDisplayKeyMap.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        /// <summary>
        /// Same two-step lookup as in ComputerUsageKeys; yields the lowercased key or null.
        /// </summary>
        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            var displayKey = GetDisplayKeyFromKeyHash(keyHash);
            return displayKey != null ? DisplayKeyToDisplayName.GetValueOrDefault(displayKey) : null;
        }

        public static string GetKeyHashFromKey(string key)
        {
            return HashHelper.GetHashAsBase64String(key);
        }
    }
}
