using CyveTor.Storage;

namespace CyveTor.Client.TagCombinations
{
	/// <summary>A named list of tag combinations; its timestamp changes with each save.</summary>
	public class TagCombinationList
	{
		public int TagCombinationListId { get; }
		public string Name { get; }
		public TagCombination[] TagCombinations { get; }
		public RandomSequence? Timestamp { get; }

		public TagCombinationList(int tagCombinationListId, string name, TagCombination[] tagCombinations, RandomSequence? timestamp)
		{
			TagCombinationListId = tagCombinationListId;
			Name = name;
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
