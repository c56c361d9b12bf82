/*
 * Holds one folder read from the old database, filled either by the four-argument constructor or
 * by the parameterless one plus an object initializer; both ways set the same four fields.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Immutable snapshot of a folder from the old database. Every value is fixed at construction
    /// and passed through unchanged.
    /// </summary>
    public class SourceFolder
    {
        private readonly int m_FolderId;
        private readonly string m_DisplayName;
        private readonly int m_Color;
        private readonly string m_Key;

        /// <summary>
        /// Unless an initializer sets them, the id and colour stay 0 and the strings stay null.
        /// </summary>
        public SourceFolder()
        {
        }

        public SourceFolder(int folderId, string displayName, int color, string key)
        {
            m_FolderId = folderId;
            m_DisplayName = displayName;
            m_Color = color;
            m_Key = key;
        }

        public int FolderId
        {
            get { return m_FolderId; }
        }

        /// <summary>
        /// Write-only, and it sets the field FolderId reads, so an initializer writes Id and
        /// readers use FolderId.
        /// </summary>
        public int Id
        {
            init { m_FolderId = value; }
        }

        /// <summary>
        /// Write-only twin of Key: both share m_Key, so a value set here is read back through Key.
        /// </summary>
        public string FolderKey
        {
            init { m_Key = value; }
        }

        public string DisplayName
        {
            get { return m_DisplayName; }
            init { m_DisplayName = value; }
        }

        public int Color
        {
            get { return m_Color; }
            init { m_Color = value; }
        }

        public string Key
        {
            get { return m_Key; }
        }
    }
}
