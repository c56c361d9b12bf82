/*
 * Holds one group read from the source data as an immutable value. The constructor's ten arguments
 * go into readonly fields exposed by getter-only properties, while the category rule and group
 * model are attached through init-only properties. WithoutFolder returns a changed copy and leaves
 * the original untouched.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroup
    {
        private readonly int m_GroupId;
        private readonly string m_DisplayName;
        private readonly int m_Color;
        /// <summary>
        /// Icon arrays are kept by reference, so every instance sharing them sees any change to
        /// their bytes, including copies made by WithoutFolder.
        /// </summary>
        private readonly byte[] m_Icon16;
        private readonly byte[] m_Icon32;
        private readonly int? m_FolderId;
        private readonly string m_TextData;
        private readonly string m_Key;
        private readonly bool m_DeleteWhenNotUsed;
        private readonly bool m_SkipColor;

        /// <summary>
        /// Every field keeps its default: zero id and color, null strings, icons and folder, and
        /// false flags.
        /// </summary>
        public SourceGroup()
        {
        }

        public SourceGroup(int groupId, string displayName, int color, byte[] icon16, byte[] icon32, int? folderId, string textData, string key, bool deleteWhenNotUsed, bool skipColor)
        {
            m_GroupId = groupId;
            m_DisplayName = displayName;
            m_Color = color;
            m_Icon16 = icon16;
            m_Icon32 = icon32;
            m_FolderId = folderId;
            m_TextData = textData;
            m_Key = key;
            m_DeleteWhenNotUsed = deleteWhenNotUsed;
            m_SkipColor = skipColor;
        }

        public int GroupId
        {
            get { return m_GroupId; }
        }

        public string DisplayName
        {
            get { return m_DisplayName; }
        }

        public int Color
        {
            get { return m_Color; }
        }

        public byte[] Icon16
        {
            get { return m_Icon16; }
        }

        public byte[] Icon32
        {
            get { return m_Icon32; }
        }

        public int? FolderId
        {
            get { return m_FolderId; }
        }

        public string TextData
        {
            get { return m_TextData; }
        }

        public string Key
        {
            get { return m_Key; }
        }

        public bool DeleteWhenNotUsed
        {
            get { return m_DeleteWhenNotUsed; }
        }

        public bool SkipColor
        {
            get { return m_SkipColor; }
        }

        public SourceGroupCategoryRule GroupCategoryRule { get; init; }

        public SourceGroupModel Group { get; init; }

        /// <summary>
        /// Only constructor-backed values are copied. GroupCategoryRule and Group are init-only and
        /// are not passed on, so the copy has them null.
        /// </summary>
        public SourceGroup WithoutFolder()
        {
            return new SourceGroup(
                GroupId,
                DisplayName,
                Color,
                Icon16,
                Icon32,
                null,
                TextData,
                Key,
                DeleteWhenNotUsed,
                SkipColor);
        }
    }
}
