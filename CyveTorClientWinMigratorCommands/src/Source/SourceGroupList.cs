/*
 * Holds a source group list as an immutable value: constructor arguments go into readonly fields
 * with getter-only properties, and GroupListGroup is set once through init.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroupList
    {
        private readonly int m_GroupListId;
        private readonly bool m_DeleteWhenNotUsed;
        private readonly int? m_Color;
        /// <summary>
        /// The array is kept by reference, so its elements can still change after construction; the
        /// parameterless constructor leaves it null.
        /// </summary>
        private readonly int[] m_GroupIds;

        public SourceGroupList()
        {
        }

        public SourceGroupList(int groupListId, bool deleteWhenNotUsed, int? color, int[] groupIds)
        {
            m_GroupListId = groupListId;
            m_DeleteWhenNotUsed = deleteWhenNotUsed;
            m_Color = color;
            m_GroupIds = groupIds;
        }

        public int GroupListId
        {
            get { return m_GroupListId; }
        }

        public bool DeleteWhenNotUsed
        {
            get { return m_DeleteWhenNotUsed; }
        }

        public int? Color
        {
            get { return m_Color; }
        }

        public int[] GroupIds
        {
            get { return m_GroupIds; }
        }

        public SourceGroupListGroup GroupListGroup { get; init; }
    }
}
