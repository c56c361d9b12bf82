using CyveTor.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>One change of a timeline's change log: its id and what changed.</summary>
    public class Change
    {
        /// <summary>Null while the change is private and not yet numbered.</summary>
        public RandomSequence? ChangeId { get; }
        public string Data { get; }

        public Change(RandomSequence? changeId, string data)
        {
            ChangeId = changeId;
            Data = data;
        }
    }
}
