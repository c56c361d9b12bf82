using System.Collections.Generic;
using System.Net;
using Shared.Storage.Timelines;

namespace CyveTor.Client.Synchronization
{
	public enum SettingsServerType
	{
		/// <summary>A server that holds the masters: timelines synchronize both ways.</summary>
		NewServer,
		/// <summary>A server that takes copies only: local public changes go up, server timelines are read-only.</summary>
		CyveTorServer
	}

	/// <summary>A server the caller's settings name, with the timelines to synchronize with it.</summary>
	public class SettingsServer
	{
		public string Id { get; set; } = null!;
		public SettingsServerType ServerType { get; set; }
		public string Url { get; set; } = null!;
		public string? Username { get; set; }
		public string? Password { get; set; }
		public bool IsSyncPaused { get; set; }
		public KeyValuePair<string, string>[]? DefaultRequestHeaders { get; set; }
		public SettingsServerTimeline[]? Timelines { get; set; }

		public NetworkCredential Credentials => new NetworkCredential(Username, Password);
	}

	public class SettingsServerTimeline
	{
		public string SchemaName { get; set; } = null!;
		public TimelineHome Home { get; set; }
	}

	public static class ServerSynchronizationHelper
	{
		public static string GetServerTimelineKey(string serverId, string schemaName) => $"{serverId}/{schemaName}";

		/// <summary>Whether the server timeline of that home synchronizes this local timeline.</summary>
		public static bool IsIncludedByServerTimeline(this Timeline timeline, TimelineHome home, SettingsServerTimeline serverTimeline) =>
			serverTimeline.Home == home && timeline.SchemaType.Name == serverTimeline.SchemaName;
	}
}
