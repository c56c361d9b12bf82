/*
 * Transfer form of TagCombination that holds the same tag array and notes and converts both ways.
 * The array reference is passed through, and a null combination maps to a null DTO.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Client.TagCombinations
{
	public class TagCombinationDto
	{
		public string[] Tags { get; }
		public string? Notes { get; }

		public TagCombinationDto(string[] tags, string? notes)
		{
			Tags = tags;
			Notes = notes;
		}

		public TagCombination CreateTagCombination() =>
			new TagCombination(Tags, Notes);

		public static TagCombinationDto? CreateDto(TagCombination? tagCombination) =>
			tagCombination != null
				? new TagCombinationDto(tagCombination.Tags, tagCombination.Notes)
				: null;
	}
}
