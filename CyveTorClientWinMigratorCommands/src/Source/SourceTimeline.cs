/*
 * Holds one timeline read from the source data. The constructor fills nine readonly fields.
 * TimelineId and DisplayName also have init accessors, so an object initializer can override those
 * two after the constructor runs while the rest stay fixed. Guid and the clone, client-data and
 * visibility flags exist only as init-only properties.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceTimeline
    {
        private readonly int m_TimelineId;
        private readonly string m_TypeName;
        private readonly string m_DisplayName;
        private readonly int m_DisplayOrder;
        private readonly string m_GenericTypeName;
        private readonly string m_SourceTypeName;
        private readonly string m_SourceAddress;
        private readonly int m_UpdateInterval;
        private readonly string m_TextData;

        /// <summary>
        /// Every field keeps its default: zero id, order and interval, and null strings.
        /// </summary>
        public SourceTimeline()
        {
        }

        public SourceTimeline(int timelineId, string typeName, string displayName, int displayOrder, string genericTypeName, string sourceTypeName, string sourceAddress, int updateInterval, string textData)
        {
            m_TimelineId = timelineId;
            m_TypeName = typeName;
            m_DisplayName = displayName;
            m_DisplayOrder = displayOrder;
            m_GenericTypeName = genericTypeName;
            m_SourceTypeName = sourceTypeName;
            m_SourceAddress = sourceAddress;
            m_UpdateInterval = updateInterval;
            m_TextData = textData;
        }

        public int TimelineId
        {
            get { return m_TimelineId; }
            // An init accessor may write a readonly field because it runs during construction; a
            // value given here replaces what the constructor stored.
            init { m_TimelineId = value; }
        }

        public string TypeName
        {
            get { return m_TypeName; }
        }

        public string DisplayName
        {
            get { return m_DisplayName; }
            init { m_DisplayName = value; }
        }

        public int DisplayOrder
        {
            get { return m_DisplayOrder; }
        }

        public string GenericTypeName
        {
            get { return m_GenericTypeName; }
        }

        public string SourceTypeName
        {
            get { return m_SourceTypeName; }
        }

        public string SourceAddress
        {
            get { return m_SourceAddress; }
        }

        public int UpdateInterval
        {
            get { return m_UpdateInterval; }
        }

        public string TextData
        {
            get { return m_TextData; }
        }

        /// <summary>
        /// The constructor does not set it, so it stays Guid.Empty unless an initializer supplies
        /// it.
        /// </summary>
        public System.Guid Guid { get; init; }

        public bool IsClone { get; init; }

        public bool IsClientData { get; init; }

        public bool IsVisible { get; init; }
    }
}
