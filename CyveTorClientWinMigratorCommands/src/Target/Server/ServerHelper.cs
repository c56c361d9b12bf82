/*
 * Turns the servers stored in the source database into target settings entries.
 * CreateSettingsServerDtos reads servers, server documents, timeline shares and timelines, picks
 * one main server, and builds one entry per server through CreateSettingsServerDto. While the
 * entries are built, each source server id is recorded in migrationInfo against the new entry's
 * Id, so that map is filled before the method returns.
 */
using System;
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using CyveTor.Client.Win.Migrator.Encryption;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public static class ServerHelper
    {
        
        /// <summary>
        /// Item1 is the source ServerId of the chosen main server and Item2 holds the entries in
        /// source server order.
        /// </summary>
        public static Tuple<int?, SettingsServerDto[]> CreateSettingsServerDtos(
            SourceDatabaseReader sourceDatabaseReader,
            IPasswordEncryptor passwordEncryptor,
            MigrationInfo migrationInfo,
            CancellationToken cancellationToken)
        {
            var sourceServers = sourceDatabaseReader.ReadServers(cancellationToken).ToArray();
            var sourceServerDocuments = sourceDatabaseReader.ReadServerDocuments(cancellationToken).ToArray();
            var sourceServerTimelineShares = sourceDatabaseReader.ReadTimelineShares(cancellationToken).ToArray();
            var sourceTimelines = sourceDatabaseReader.ReadTimelines(cancellationToken);

            // With no servers it returns a null main id and an empty array, and the id map is left
            // untouched.
            if (!sourceServers.Any())
            {
                return new Tuple<int?, SettingsServerDto[]>(null, new SettingsServerDto[0]);
            }
            else
            {
                // The main server is the first one with Strict tag approval, else the first that
                // syncs tags from the server, else the first server.
                SourceServer mainServer = sourceServers.FirstOrDefault(x => x.ApproveServerTagsType == ApproveServerTagsType.Strict)
                  ?? sourceServers.FirstOrDefault(x => x.SyncTagsFromServer)
                  ?? sourceServers.First();

                return new Tuple<int?, SettingsServerDto[]>(mainServer.ServerId,
                    sourceServers.Select(sourceServer =>
                    {
                        // Each timeline share of this server must match exactly one timeline by
                        // TimelineId, because Single throws on none or several.
                        var settingsServerDto = CreateSettingsServerDto(
                            sourceServer, 
                            sourceServerDocuments.FirstOrDefault(x => x.ServerId == sourceServer.ServerId),
                            sourceServerTimelineShares
                                .Where(x => x.ServerId == sourceServer.ServerId)
                                .Select(x => sourceTimelines.Single(y => x.TimelineId == y.TimelineId))
                                .ToArray(),
                            isMain: sourceServer == mainServer, 
                            passwordEncryptor);
                        // The main server's entry has a null Id, so its source id maps to null.
                        migrationInfo.SourceServerIdToTargetServerIdMap.Add(sourceServer.ServerId, settingsServerDto.Id);
                        return settingsServerDto;
                    }).ToArray());
            }
        }

        private static SettingsServerDto CreateSettingsServerDto(
            SourceServer sourceServer, 
            SourceServerDocument? sourceServerDocument,
            SourceTimeline[] timelines,
            bool isMain,
            IPasswordEncryptor passwordEncryptor)
        {
            bool isAccessToken = sourceServer.Password.StartsWith("<access-token>");

            // The stored value is either encrypted lines or the "<access-token>" marker, one
            // separator character, then the lines. For example, "<access-token>\nA\nB" loses its
            // first 15 characters, leaving "A\nB". Each non-empty line is decrypted, failed or
            // empty results are dropped, and the rest are joined with "\r\n".
            var password = string.Join("\r\n", (isAccessToken
                    ? sourceServer.Password.Substring("<access-token>".Length + 1).Split('\n')
                    : sourceServer.Password.Split('\n'))
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(passwordEncryptor.DecryptOrNull)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x!));

            // When nothing decrypts, null is stored instead of an empty string.
            password = string.IsNullOrEmpty(password) ? null : password;

            // The main server gets a null Id and the others use their URL. A main Strict server
            // leaves ApproveTagsType null; otherwise the enum is mapped back to its name. Without
            // a server document, sync is not paused.
            return new SettingsServerDto
            {
                Id = isMain ? null : sourceServer.Url,
                Username = string.IsNullOrEmpty(sourceServer.Username) ? null : sourceServer.Username,
                AccessToken = isAccessToken ? password : null,
                Password = isAccessToken ? null : password,
                ApproveTagsType = isMain && sourceServer.ApproveServerTagsType == ApproveServerTagsType.Strict
                    ? null
                    : SettingsServerDto.ApproveServerTagsTypeMap.GetBySecondOrDefault(
                        sourceServer.ApproveServerTagsType),
                IsSyncPaused = sourceServerDocument?.IsPaused ?? false,
                Url = sourceServer.Url,
                Timelines = timelines
                    .Select(x => new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = x.TypeName 
                    })
                    .ToArray()
            };
        }
    }
}
