/*
 * Copies and resets the query-building state of specifications. CopySpecificationState moves one
 * specification's settings onto another and gives collection-valued members new containers.
 * CloneTreeNode, CloneAggregateContext and CloneAggregateNode build detached copies of tree nodes,
 * join contexts and computed items. The With* and Apply* entry points all lead into
 * ApplyAggregate, which asks ResolveQueryPart which part to apply, applies it, resets detail state
 * for selected parts and clears those parts from QueryPart. ExecuteSpecification then chooses a
 * full compile, a join-and-row pass or a row-only pass, and clears MarkedPreBuilt afterwards.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification where TEntity : class
{
    /// <summary>
    /// Scalar members are assigned directly, while collections get new containers so that adding or
    /// removing entries on the target leaves the source unchanged.
    /// </summary>
    private static void CopySpecificationState(D3CoreSpecification spec, D3CoreSpecification target, QueryPart queryParts)
    {
        target.MarkedPreBuilt = spec.MarkedPreBuilt;
        target.QueryPart = spec.QueryPart;
        target.CollectionProperty = spec.CollectionProperty;
        target.DtoType = spec.DtoType;
        target.CountRowsOnly = spec.CountRowsOnly;
        target.InnerContextId = spec.InnerContextId;
        target.ChildSpecs = new(spec.ChildSpecs);
        target.SQLCommandsCount = spec.SQLCommandsCount;
        target.SelectIdPropOnly = spec.SelectIdPropOnly;
        target.IdProperty = spec.IdProperty;
        target.ParentPropToIncludeOnly = spec.ParentPropToIncludeOnly;
        // The dictionary copy has its own keys, but each List<int> value is still the same object
        // as in the source.
        target.DepthIndexes = new Dictionary<int, List<int>>(spec.DepthIndexes);
        target.EntityType = spec.EntityType;
        target.RelationPath = spec.RelationPath;
        // Each entry is rekeyed through the cached delegates and rebuilt, and ToDictionary throws
        // if two rekeyed entries produce the same key name.
        target.CrossColumnMap = spec.CrossColumnMap
            .Select(DelegateCache.Instance.RekeyByProperty)
            .ToDictionary(DelegateCache.Instance.GetKeyName, DelegateCache.Instance.GetValueDictionary);

        target.IsNested = spec.IsNested;
        target.ThrowExceptionIfEmptyFilter = spec.ThrowExceptionIfEmptyFilter;
        target.AliasByName = new(spec.AliasByName);
        target.AllChildSpecs = new(spec.AllChildSpecs);
        // This must run after QueryPart is copied above, or that assignment would bring back the
        // flags that were just cleared.
        ClearQueryPartFlag(target, queryParts);
        target.HasCrossColumnOps = spec.HasCrossColumnOps;
        target.PropertyMap = new(spec.PropertyMap);
        target.ColumnNames = new(spec.ColumnNames);
    }

    /// <summary>
    /// Only LogicalNode and OperatorCondition can be cloned; their members are assigned one by one
    /// to a new instance of the same type.
    /// </summary>
    private static AggregateDescriptor CloneTreeNode(AggregateDescriptor node)
    {
        if (node is LogicalNode logicalNode)
        {
            return new LogicalNode
            {
                Operation = logicalNode.Operation,
                Level = logicalNode.Level,
                TreeKey = logicalNode.TreeKey,
                IsGrouped = logicalNode.IsGrouped
            };
        }

        if (node is OperatorCondition condition)
        {
            return new OperatorCondition
            {
                Logic = condition.Logic,
                Prop = condition.Prop,
                Position = condition.Position,
                Op = condition.Op,
                RelatedAggTreeKey = condition.RelatedAggTreeKey,
                NewRelatedAggTreeKey = condition.NewRelatedAggTreeKey,
                Property = condition.Property,
                Index = condition.Index,
                TreeKey = condition.TreeKey,
                Value = condition.Value
            };
        }

        // Any other AggregateDescriptor subtype ends here with the factory's exception.
        throw ExceptionFactory.CreateInvalidException;
    }

    private static AggregateContext CloneAggregateContext(AggregateContext context)
    {
        // The mapping and the property description are shared; every value the builder changes
        // on a context (keys, aliases, paths, join settings) is copied, so the clone can be
        // changed without touching the source.
        var clone = new AggregateContext
        {
            TreeKey = context.TreeKey,
            ChildrenCount = context.ChildrenCount,
            AliasLocalPath = context.AliasLocalPath,
            CommandIndex = context.CommandIndex,
            EntityMapping = context.EntityMapping,
            JoinAlias = context.JoinAlias,
            TableAlias = context.TableAlias,
            Ignored = context.Ignored,
            Property = context.Property,
            JoinPrefix = context.JoinPrefix,
            HasDuplicity = context.HasDuplicity,
            SQLForceInnerJoin = context.SQLForceInnerJoin,
            SQLForceLeftJoin = context.SQLForceLeftJoin,
            PushDownInJoinContextUnsafe = context.PushDownInJoinContextUnsafe,
            OneToManyReverseFkProp = context.OneToManyReverseFkProp
        };
        // OneToMany and the entity and DTO local paths go through setter methods after the
        // initializer instead of being assigned inside it.
        clone.SetOneToManyOverride(context.OneToMany);
        clone.SetAllLocalPaths(context.EntityLocalPath, context.DtoLocalPath);
        return clone;
    }

    private static ComputedItem CloneAggregateNode(ComputedItem item)
    {
        return new ComputedItem
        {
            IsRequired = item.IsRequired,
            RelatedAggTreeKey = item.RelatedAggTreeKey,
            NewRelatedAggTreeKey = item.NewRelatedAggTreeKey,
            Property = item.Property,
            Ordinal = item.Ordinal,
            Label = item.Label,
            Rank = item.Rank,
            Category = item.Category,
            IsHidden = item.IsHidden
        };
    }

    internal static D3Specification<TEntity> WithAggregate(D3Specification<TEntity> spec, AggregateContext? context)
    {
        // Passes the same ConstantData entry that ApplyAggregate uses as its secondary-reset mask,
        // so that test succeeds for this call.
        return ApplyQueryPart(spec, context, (QueryPart)ConstantData.GetInt(17));
    }

    internal static D3Specification<TEntity> WithAggregateSpecification(D3Specification<TEntity> spec, AggregateContext? context)
    {
        // The as cast gives null when the returned specification is not a
        // D3Specification<TEntity>.
        return WithAggregateCore(spec, context) as D3Specification<TEntity>;
    }

    internal static D3CoreSpecification WithAggregateCore(D3CoreSpecification spec, AggregateContext? context)
    {
        return ApplyAggregate(spec, context, (QueryPart)ConstantData.GetInt(2));
    }

    internal static D3Specification<TEntity> ApplyQueryPart(D3CoreSpecification spec, AggregateContext? context, QueryPart queryParts)
    {
        return ApplyAggregate(spec, context, queryParts) as D3Specification<TEntity>;
    }

    /// <summary>
    /// spec is replaced by the result of the three-argument overload, so both resets and the flag
    /// clearing act on the returned specification.
    /// </summary>
    internal static D3CoreSpecification ApplyAggregate(D3CoreSpecification spec, AggregateContext? context, QueryPart queryParts)
    {
        var addingPart = ResolveQueryPart(spec, context, queryParts);
        // The last argument records whether ResolveQueryPart kept the requested part (ConstantData
        // entry 0) or switched to its fallback (-1).
        spec = ApplyQueryPart(spec, queryParts, addingPart == queryParts ? ConstantData.GetInt(0) : -1);

        // Each reset runs only when queryParts contains every bit of its mask, not just some of
        // them.
        if (((int)queryParts & ConstantData.GetInt(30)) == ConstantData.GetInt(30))
            spec.ResetStateDetails();

        if (((int)queryParts & ConstantData.GetInt(17)) == ConstantData.GetInt(17))
            spec.ResetSecondaryStateDetails();

        ClearQueryPartFlag(spec, queryParts);

        return spec;
    }

    internal static void ClearQueryPartFlag(D3CoreSpecification target, QueryPart queryParts)
    {
        // OR sets the bits, then XOR removes them, so the given bits are cleared and the rest are
        // kept; for example, 0110 with parts 0011 gives 0111, then 0100.
        target.QueryPart = (target.QueryPart | queryParts) ^ queryParts;
    }

    internal static QueryPart ResolveQueryPart(D3CoreSpecification spec, AggregateContext? context, QueryPart queryParts)
    {
        // The context is wrapped in an AggregateState so its MatchesTreeKey method can be passed
        // to Any below.
        var state = new AggregateState();
        state.Aggregate = context;

        if (state.Aggregate != null)
        {
            // The requested parts are kept if the tree key differs from the resource string, or if
            // it already appears in the used aliases, the filter entries or the child alias
            // records.
            if (state.Aggregate.TreeKey != StringResources.GetString(14342)
                || spec.UsedAliases.Contains(state.Aggregate.TreeKey)
                || spec.FilterEntries.ContainsKey(state.Aggregate.TreeKey)
                || spec.ChildAliasInfo.Records.Values.Any(state.MatchesTreeKey))
            {
                return queryParts;
            }
        }

        // A null context, or a tree key that fails every test, sets MarkedPreBuilt and returns the
        // fallback part instead.
        spec.MarkedPreBuilt = ConstantData.GetInt(1) != 0;
        return (QueryPart)ConstantData.GetInt(39);
    }

    internal override void ExecuteSpecification()
    {
        // && binds tighter than ||, so a full compile happens when the inner state is not
        // pre-built, or when the cross-column map has more entries than the ConstantData limit and
        // no root alias entries exist yet.
        if (!PreBuiltInner || CrossColumnMap.Count > ConstantData.GetInt(1) && RootAliasInfo.Entries.Count == 0)
        {
            Compile(this);
        }
        else if (!MarkedPreBuilt)
        {
            // Joins are collected only when the root alias info is still empty; otherwise the
            // existing entries are reused.
            if (RootAliasInfo.Entries.Count == 0)
                CollectJoins(RootAggregate, RootAliasInfo, null);

            _ExpandTables();
            ProcessAggregateRows();
        }
        else if ((int)QueryPart != ConstantData.GetInt(0))
        {
            // Rows are processed only for the outer context (InnerContextId 0) and only when
            // QueryPart does not contain every bit of the secondary mask.
            if (InnerContextId == 0 && ((int)QueryPart & ConstantData.GetInt(17)) != ConstantData.GetInt(17))
                ProcessAggregateRows();
        }

        // MarkedPreBuilt is cleared on every path, so a later call does not inherit the mark that
        // ResolveQueryPart set.
        MarkedPreBuilt = ConstantData.GetInt(0) != 0;
    }
}
