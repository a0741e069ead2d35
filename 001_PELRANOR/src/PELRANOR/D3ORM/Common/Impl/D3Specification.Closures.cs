using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;

namespace PELRANOR.D3ORM.Common.Impl;

/// <summary>
/// The small predicate holders and copy helpers the other parts of the specification pass as
/// delegates.
/// </summary>
public partial class D3Specification<TEntity>
    where TEntity : class
{
    /// <summary>
    /// One shared instance of the delegates that need no captured state.
    /// </summary>
    private sealed class DelegateCache
    {
        internal static readonly DelegateCache Instance = new();

        /// <summary>
        /// Rebuilds the entry's property map, so the copy does not share it with the source.
        /// </summary>
        internal KeyValuePair<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> RekeyByProperty(
            KeyValuePair<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> entry)
            => new(entry.Key, new Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>(entry.Value));

        internal string GetKeyName(KeyValuePair<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> entry)
            => entry.Key;

        internal Dictionary<PropertyInfo, HashSet<CrossColumnSpec>> GetValueDictionary(
            KeyValuePair<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> entry)
            => entry.Value;

        /// <summary>
        /// True when the tree key's list holds a computed (aggregated) item.
        /// </summary>
        internal bool AnyListItemMatches(KeyValuePair<string, List<CrossColumnSpec>> entry)
            => entry.Value.Any(spec => spec.Compute != ComputeType.NONE);

        internal string GetListKeyString(KeyValuePair<string, List<CrossColumnSpec>> entry)
            => entry.Key;
    }

    private sealed class AggregateState
    {
        internal AggregateContext Aggregate;

        internal bool MatchesTreeKey(PatternClause clause) => clause.JoinContext.TreeKey == Aggregate.TreeKey;
    }

    private sealed class ReferenceFilter
    {
        internal PatternClause Reference;

        internal bool MatchesReference(PatternClause clause) => ReferenceEquals(clause.Parent, Reference);
    }

    private sealed class TreeFilter
    {
        internal AggregateContext Aggregate;

        internal bool MatchesTree(PatternClause clause) => clause.JoinContext.TreeKey == Aggregate.TreeKey;
    }

    private sealed class ComputeMarker
    {
        internal bool computeFlag;

        /// <summary>
        /// Marks the binding as selected or not.
        /// </summary>
        internal CrossColumnSpec ApplyComputeFlag(CrossColumnSpec spec)
        {
            spec.IsAscending = computeFlag;
            return spec;
        }

        /// <summary>
        /// Same mark for a binding appended to a list that already exists.
        /// </summary>
        internal CrossColumnSpec ApplyComputeFlagCopy(CrossColumnSpec spec)
        {
            spec.IsAscending = computeFlag;
            return spec;
        }
    }

    private sealed class PrimaryKeyFilter
    {
        internal AggregateContext tableMapping;

        internal bool IsNotPrimaryKey(KeyValuePair<PropertyInfo, HashSet<CrossColumnSpec>> binding)
            => binding.Key.Name != tableMapping.EntityMapping.PrimaryKeyPropName;
    }

    private sealed class PropertyState
    {
        internal PropertyInfo property;

        internal bool AnyRelatedPropertyMatch(KeyValuePair<uint, List<ComputedItem>> group)
            => group.Value.Any(item => item.Property == property);
    }

    private sealed class AliasProbe
    {
        internal string TreeKey;

        internal bool MatchesTreeKey(string alias) => alias == TreeKey;
    }

    private sealed class KeyFilter
    {
        internal D3CoreSpecification.AliasFilter Context;

        internal bool MatchesKey(PatternClause clause) => clause.JoinContext.TreeKey == Context.TreeKey;
    }
}
