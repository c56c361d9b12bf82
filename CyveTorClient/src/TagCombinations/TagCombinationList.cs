using CyveTor.Storage;

namespace CyveTor.Client.TagCombinations
{
	/// <summary>A list of tag combinations; its timestamp changes with each save.</summary>
	public class TagCombinationList
	{
		public int TagCombinationListId { get; }
		public TagCombination[] TagCombinations { get; }
		public RandomSequence? Timestamp { get; }

		public TagCombinationList(int tagCombinationListId, TagCombination[] tagCombinations, RandomSequence? timestamp)
		{
			TagCombinationListId = tagCombinationListId;
			TagCombinations = tagCombinations;
			Timestamp = timestamp;
		}
	}

	/// <summary>A list was saved; after a delete the list after save is null.</summary>
	public class TagCombinationListSaved
	{
		public int TagCombinationListId { get; }
		public TagCombinationList? TagCombinationListAfterSave { get; }

		public TagCombinationListSaved(int tagCombinationListId, TagCombinationList? tagCombinationListAfterSave)
		{
			TagCombinationListId = tagCombinationListId;
			TagCombinationListAfterSave = tagCombinationListAfterSave;
		}
	}
}
