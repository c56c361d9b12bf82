/*
 * Read-only pair of a tag array and optional notes, stored as given.
 */
namespace CyveTor.Client.TagCombinations
{
	public class TagCombination
	{
		public string[] Tags { get; }
		public string? Notes { get; }

		public TagCombination(string[] tags, string? notes)
		{
			Tags = tags;
			Notes = notes;
		}
	}
}
