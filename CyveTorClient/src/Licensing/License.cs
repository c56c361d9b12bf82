namespace CyveTor.Client.Licensing
{
	/// <summary>
	/// The licence in force. This library installs no licence key, so the licence in force has none
	/// and does not support all features.
	/// </summary>
	public sealed class License
	{
		public static License Current { get; } = new License(null);

		private readonly string? _key;

		private License(string? key) => _key = key;

		public bool SupportsAllFeatures() => _key != null;
	}
}
