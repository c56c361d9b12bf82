/*
 * Plain property bags with no behaviour, one record per instance: an And/Or operator, category
 * rules, groups and group list entries. Nullable members such as ParentId, NavigateId, SortOrder,
 * Flag and CalendarEventCategoryId let a value be absent, where the plain int members always hold
 * a number.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// And is the first member and so has the value 0, which means a rule whose ConcatLogic was
    /// never set reads as And.
    /// </summary>
    public enum SourceLogicOperator
    {
        And,
        Or
    }

    public class SourceGroupCategoryRule
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public int GraphNodeId { get; set; }
        public int RuleType { get; set; }
        public string Pattern { get; set; }
        public SourceLogicOperator ConcatLogic { get; set; }
        public bool IsExclude { get; set; }
        public bool IsCaseSensitive { get; set; }
        public bool IsRegex { get; set; }
        public bool IsBasic { get; set; }
        public bool IsWildcard { get; set; }
        public int? NavigateId { get; set; }
        public Guid GraphUid { get; set; }
    }

    public class SourceGroupModel
    {
        public int Id { get; set; }
        public string GroupKey { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public bool IsProtected { get; set; }
    }

    public class SourceGroupListGroup
    {
        public int Id { get; set; }
        public int GroupListId { get; set; }
        public int GraphNodeId { get; set; }
        public string DisplayName { get; set; }
        public int? SortOrder { get; set; }
        public int? Flag { get; set; }
        public bool IsNew { get; set; }
        public int? CalendarEventCategoryId { get; set; }
        public string InitialId { get; set; }
    }
}
