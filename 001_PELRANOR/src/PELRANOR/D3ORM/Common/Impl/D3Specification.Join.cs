/*
 * Joins another specification into this one, either as an IN / NOT IN subquery or by folding its
 * filters, ordering, computed columns and mappings into the aggregate contexts of self that it
 * matches. ApplyJoin is the entry point. The subquery path clones the joined specification,
 * prefixes its aggregates, stamps an expression id on it, pre-builds it and adds both a comparison
 * and the inner specification. The other path tries a direct merge into same-entity contexts,
 * otherwise merges and searches navigation properties for join contexts, with one retry. Both
 * merge routes copy the filter through CreateWhereCheckAndExpressions, and self can be replaced
 * along the way, so callers must use the returned specification.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using System.Linq.Expressions;
using System.Reflection;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

partial class D3Specification<TEntity>
{
    /// <summary>
    /// Returns the specification to keep using, which may be a different instance from the self
    /// passed in, because several steps reassign it. For IN / NOT IN, id is the subquery's
    /// expression id; zero or less asks for a generated one.
    /// </summary>
    private static ISpecification<TEntity> ApplyJoin(D3Specification<TEntity> self, ISpecification by, Operator op, int id, LogicalOp? logicalOp = null, LambdaExpression? selectChild = null, bool requestForInclusion = false)
    {
        // by must be a D3BaseSpecification that yields its underlying specification through
        // GetSelf; any other ISpecification implementation is rejected with a not-supported
        // exception.
        var joinedSpecification = (by as D3BaseSpecification)?.GetSelf();
        if (joinedSpecification == null)
        {
            throw ExceptionFactory.CreateNotSupportedException(by.GetType());
        }

        //include
        if (op is Operator.IN or Operator.NOT_IN)
        {
            self = WithAggregateSpecification(self, null);

            if (self.PreBuiltInner)
            {
                self.ResetStateDetails();
            }

            if (!self.D3Context.EntityMappings.TryGetValue(by.EntityType, out var entityMapping))
            {
                throw ExceptionFactory.CreateTypeNotFoundException(joinedSpecification.EntityType);
            }

            var comparedProperties = new List<PropertyInfo>();

            // By default the subquery selects the joined entity's primary key; a selectChild
            // lambda can swap this for another property below.
            var primaryKeyPropInfo = by.EntityType.GetProperty(entityMapping.PrimaryKeyPropName);
            if (primaryKeyPropInfo == null)
            {
                throw ExceptionFactory.CreateTypeInvalidException(by.EntityType);
            }

            if (selectChild != null)
            {
                // The property picked by the lambda counts only if its type can be stored in a
                // database cell; otherwise nothing is added here and the empty-list check below
                // applies.
                var selectedProp = CollectionExtensions2.GetPropertyFromLambda(selectChild);

                if (selectedProp != null)
                {
                    if (D3CommonHelpers.CanBeDatabaseCellType(selectedProp.PropertyType))
                    {
                        comparedProperties.Add(selectedProp);

                        // The joined entity's matching column is resolved by exact name, then
                        // case-insensitively, then, if the name is an entity id property, as the
                        // joined root's primary key. For example, a selected CustomerId matches a
                        // joined property named customerId on the second try.
                        primaryKeyPropInfo = by.EntityType.GetProperty(selectedProp.Name);
                        if (primaryKeyPropInfo == null)
                        {
                            primaryKeyPropInfo = by.EntityType.GetProperties()
                                .FirstOrDefault(x => x.Name.Equals(selectedProp.Name, StringComparison.OrdinalIgnoreCase));

                            if (primaryKeyPropInfo == null)
                            {
                                if (!self.D3Context.IsEntityIdProp(selectedProp.Name))
                                {
                                    throw ExceptionFactory.CreateTypePairException(selectedProp.Name, self.EntityType, by.EntityType);
                                }

                                primaryKeyPropInfo = joinedSpecification.RootAggregate.EntityMapping.PrimaryKeyProp;
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a selector, an aggregate of self whose primary key is the same
                // PropertyInfo is compared on that key. Otherwise every foreign key in self's
                // aggregates that points at the joined entity's name becomes a compared property,
                // so two such keys give two comparisons.
                var aggregateContext = self.AggregateContexts.Values.FirstOrDefault(x => x.EntityMapping.PrimaryKeyProp == primaryKeyPropInfo);

                if (aggregateContext != null)
                {
                    comparedProperties.Add(aggregateContext.EntityMapping.PrimaryKeyProp!);
                }
                else
                {
                    foreach (var aggregate in self.AggregateContexts.Values)
                    {
                        foreach (var foreignKey in aggregate.EntityMapping.ForeignKeys.Where(x => x.Value == joinedSpecification.EntityType.Name).ToList())
                        {
                            if (aggregate.EntityMapping.Props.TryGetValue(foreignKey.Key, out var foreignKeyProp) && foreignKeyProp.PropertyInfo != null)
                            {
                                comparedProperties.Add(foreignKeyProp.PropertyInfo);
                            }
                        }
                    }
                }
            }

            // With nothing to compare, self is returned as it stands after the earlier
            // reassignment, unless the global flag asks for an exception.
            if (comparedProperties.Count == 0)
            {
                if (D3Specification.ThrowWhenExpectedJoinNotSuccessful == false)
                {
                    return self;
                }

                throw ExceptionFactory.CreateTypeUnsupportedException(by.EntityType);
            }

            // The joined specification is cloned so that the prefix, ids and pre-build below do
            // not change the caller's object.
            var innerSpecification = joinedSpecification.CloneSpecification();

            // Every inner aggregate gets the same prefix, built from the context's inner-join
            // prefix plus one fixed character, keeping its aliases apart from those of self.
            var innerPrefix = self.D3Context.InnerJoinPrefix + (char)ConstantData.GetInt(5);

            foreach (var innerAggregate in innerSpecification.AggregateContexts.Values)
            {
                innerAggregate.JoinPrefix = innerPrefix;
            }

            for (var d = 0; d < comparedProperties.Count; d++)
            {
                var comparedProperty = comparedProperties[d];

                innerSpecification.SelectIdPropOnly = primaryKeyPropInfo;

                // A generated id is written back to the parameter, so later compared properties in
                // this loop reuse it rather than drawing a new one.
                if (id <= 0)
                {
                    id = ConstantData.GetInt(42) - self.random.Next(1, ConstantData.GetInt(43));
                }

                // Every inner filter entry is stamped with the same id that is then stored as the
                // inner specification's InnerContextId.
                foreach (var filterEntry in innerSpecification.FilterEntries)
                {
                    filterEntry.Value.ExpressionId = id;
                }

                innerSpecification.InnerContextId = id;

                // SelectIdPropOnly, the filter ids and InnerContextId are all set before PreBuild,
                // so the build sees them.
                innerSpecification.PreBuild();

                // op is cast directly to ComparisonOp, and the logical operator falls back to AND.
                // The context id passed is self's InnerContextId, not the inner specification's.
                AddComparisonSpecification(self, null, comparedProperty, (ComparisonOp)op, innerSpecification, logicalOp ?? LogicalOp.AND, self.InnerContextId, false, null, null);
                self.AddInnerSpecification(innerSpecification);
            }

            return self;
        }

        HashSet<AggregateContext>? contexts;
        var mergedDirectly = false;

        // A direct merge is tried only when the joined specification has no aggregates of its own
        // and inclusion was not requested. Its targets are every context of self whose entity name
        // equals the joined type name.
        if (!joinedSpecification.HasAggregates && !requestForInclusion)
        {
            contexts = self.AggregateContexts.Values.Where(x => x.EntityMapping.Entity == joinedSpecification.EntityType.Name).ToHashSet();

            if (contexts != null && contexts.Count > 0)
            {
                // queryPart collects which parts the joined specification carries: Filter if it
                // has filter entries, Sort if it has ordering groups.
                var queryPart = default(QueryPart);

                if (joinedSpecification.FilterEntries.Count > 0)
                {
                    queryPart |= QueryPart.Filter;
                }

                if (joinedSpecification.OrderedGroups.Count > 0)
                {
                    queryPart |= QueryPart.Sort;
                }

                bool mergeAsInner;
                // When both sides agree on cross-column ops and the joined specification has no
                // selected keys, mappings, sets, cross-column expressions or forced join kind, an
                // inner merge is needed only if its push-down counter is above zero. Any of those
                // present forces an inner merge.
                if (self.HasCrossColumnOps == joinedSpecification.HasCrossColumnOps
                    && joinedSpecification.SelectedKeys.Count == 0
                    && joinedSpecification.PropertyMap.Count == 0
                    && joinedSpecification.PropertySet.Count == 0
                    && joinedSpecification.CrossColumnMap.Count == 0
                    && !joinedSpecification.RootAggregate.SQLForceInnerJoin
                    && !joinedSpecification.RootAggregate.SQLForceLeftJoin)
                {
                    mergeAsInner = joinedSpecification.RootAggregate.PushDownInJoinContextUnsafe > 0;
                }
                else
                {
                    mergeAsInner = true;
                }

                if (self.IsNested != joinedSpecification.IsNested || mergeAsInner)
                {
                    // Inner merges pre-build self as inner. A joined specification with no filter
                    // or ordering only needs a plain clone of self, and otherwise the collected
                    // query parts are applied.
                    if (mergeAsInner)
                    {
                        self = EnsurePreBuiltInner(self);
                    }
                    else if (joinedSpecification.FilterEntries.Count == 0 && joinedSpecification.OrderedGroups.Count == 0)
                    {
                        self = self.CloneAs<TEntity>(self, false);
                    }
                    else
                    {
                        self = ApplyQueryPart(self, null, queryPart);
                    }

                    MergeFrom(self, joinedSpecification);

                    foreach (var anotherContextSelf in contexts)
                    {
                        // Each target context inherits any forced join kind from the joined root.
                        // Its push-down counter becomes the smaller of the two roots' counters,
                        // capped by a constant.
                        anotherContextSelf.SQLForceInnerJoin |= joinedSpecification.RootAggregate.SQLForceInnerJoin;
                        anotherContextSelf.SQLForceLeftJoin |= joinedSpecification.RootAggregate.SQLForceLeftJoin;
                        anotherContextSelf.PushDownInJoinContextUnsafe = Math.Min((uint)ConstantData.GetInt(28), Math.Min(self.RootAggregate.PushDownInJoinContextUnsafe, joinedSpecification.RootAggregate.PushDownInJoinContextUnsafe));

                        // Computed columns and ordering kept under the joined root key are copied
                        // to this target context's tree key, once per target.
                        UpdateExprByNameAdvanced(self, joinedSpecification, anotherContextSelf.TreeKey, StringResources.GetString(12623));
                    }

                    AddMissingPropertyMappings(self, joinedSpecification.PropertyMap);
                }
                else
                {
                    // With matching nesting and no inner merge, only the query parts are applied;
                    // no MergeFrom or mapping copy happens on this branch.
                    self = ApplyQueryPart(self, null, queryPart);
                }

                self.CreateWhereCheckAndExpressions(joinedSpecification, op, contexts);

                mergedDirectly = true;
            }
        }

        // The fallback always merges first, then looks for join contexts. The loop runs at most
        // twice, first with tryAgain false and then true, and after a second miss it returns or
        // throws.
        if (!mergedDirectly)
        {
            self = EnsurePreBuiltInner(self);

            MergeFrom(self, joinedSpecification);

            var tryAgain = false;
            var joined = false;

            List<AggregateContext>? secondaryContexts = null;

            while (true)
            {
                List<AggregateContext>? candidateContexts;

                // If self's id property is declared on the joined entity, the single context under
                // a fixed key is the only candidate, and the navigation search is skipped on that
                // pass.
                if (self.IdProperty != null && self.IdProperty.DeclaringType == joinedSpecification.EntityType)
                {
                    candidateContexts = new List<AggregateContext>();
                    candidateContexts.Add(self.AggregateContexts[StringResources.GetString(12619)]);
                }
                else
                {
                    candidateContexts = null;
                }

                // TryGetNavPropsRecursively takes joinedSpecification by ref, so later steps may
                // work on a specification it substituted.
                if (candidateContexts != null || self.TryGetNavPropsRecursively(ref joinedSpecification, tryAgain, out candidateContexts, out secondaryContexts))
                {
                    // Traced cases: secondaryContexts null gives useSecondary true but candidate
                    // contexts; an empty list gives useSecondary false and candidate contexts; a
                    // non-empty list gives the secondary contexts.
                    var useSecondary = secondaryContexts == null || secondaryContexts.Count > 0;

                    List<AggregateContext> joinContexts;
                    if (!useSecondary || secondaryContexts == null)
                    {
                        joinContexts = candidateContexts!.Count <= 0 ? new List<AggregateContext>() : candidateContexts;
                    }
                    else
                    {
                        joinContexts = secondaryContexts;
                    }

                    if (joinContexts.Count > 0)
                    {
                        contexts = new HashSet<AggregateContext>();

                        for (var i = 0; i < joinContexts.Count; i++)
                        {
                            var joinContext = joinContexts[i];

                            // Contexts are collected only when secondary contexts are used with a
                            // parent-property restriction, and contexts on other properties are
                            // skipped entirely. Otherwise contexts stays empty, and the filter
                            // copy falls back to all contexts of the joined root's type.
                            if (useSecondary && joinedSpecification.ParentPropToIncludeOnly != null)
                            {
                                if (joinContext.Property.Name != joinedSpecification.ParentPropToIncludeOnly.Name)
                                {
                                    continue;
                                }

                                contexts.Add(joinContext);
                            }

                            if (!joined)
                            {
                                joined = true;
                            }

                            if (useSecondary)
                            {
                                // Local paths are built only for secondary contexts; the index and
                                // the more-than-one flag are passed on for naming the columns.
                                self.BuildLocalPath(joinContext, true);
                            }

                            CtorInternalSetShortNNames(self, joinedSpecification, joinContext, i, useSecondary, joinContexts.Count > 1);
                        }

                        self.CreateWhereCheckAndExpressions(joinedSpecification, op, contexts);
                    }
                }

                // One processed context is enough to end the loop, even if no filter was copied.
                if (joined)
                {
                    break;
                }

                if (tryAgain)
                {
                    if (D3Specification.ThrowWhenExpectedJoinNotSuccessful == false)
                    {
                        return self;
                    }

                    // The error lists the entity names of all of self's contexts to show what the
                    // join could have attached to.
                    var aggregateTypeNames = self.AggregateContexts.Values.Select(x => x.EntityMapping.Entity).ToArray();

                    if (joinedSpecification.ParentPropToIncludeOnly != null)
                    {
                        throw ExceptionFactory.CreateMemberListException(joinedSpecification.ParentPropToIncludeOnly.DeclaringType!, aggregateTypeNames, joinedSpecification.ParentPropToIncludeOnly.Name);
                    }

                    throw ExceptionFactory.CreateTypeMessageException(aggregateTypeNames, by.EntityType);
                }

                tryAgain = true;
            }

            AddMissingPropertyMappings(self, joinedSpecification.PropertyMap);
        }

        // Child specifications of the joined specification become inner specifications of self on
        // both merge routes; the subquery route returned earlier.
        if (joinedSpecification.ChildSpecs.Count > 0)
        {
            joinedSpecification.ChildSpecs.ForEach(x => self.AddInnerSpecification(x));
        }

        return self;
    }

    /// <summary>
    /// Appends the filter of the joined specification to this one as one group, joined to the
    /// existing filter by the logical operator that op stands for. Each condition is re-pointed
    /// from its context in the joined specification to the matching context here: the joined root
    /// goes to the first join context, other contexts are found by type and alias path. Without
    /// collected contexts, every context of the joined root's type is a join context.
    /// </summary>
    private void CreateWhereCheckAndExpressions(D3CoreSpecification specification, Operator op, HashSet<AggregateContext>? contexts)
    {
        if (specification.FilterEntries.Count == 0)
        {
            return;
        }

        var joinContexts = contexts != null && contexts.Count > 0
            ? contexts.ToList()
            : AggregateContexts.Values.Where(x => HasSameUnderlyingType(x, specification.RootAggregate, null)).ToList();
        // Alias paths are each context's join alias followed by a fixed separator character, or
        // empty when there is no alias; they are used to match nested contexts by path.
        var paths = joinContexts
            .Select(x => string.IsNullOrEmpty(x.JoinAlias) ? string.Empty : x.JoinAlias + (char)ConstantData.GetInt(33))
            .ToList();

        var group = new LogicalNode
        {
            Operation = ReduceToAndOr((LogicalOp)op),
            Level = 1,
            TreeKey = FormatTreeKeySuffix(FilterEntries.Count(IsRootEntry), null)
        };
        FilterEntries.Add(group.TreeKey, group);

        // rootKey and the stack are shared across all entries, so key numbering and parent links
        // stay continuous over the whole copied tree.
        var rootKey = 0;
        var stack = new Stack<(LogicalNode original, LogicalNode clone)>();
        foreach (var entry in specification.FilterEntries)
        {
            // Each entry is cloned and re-keyed below the group, keeping its own operator.
            var item = BuildSpecificationTree(entry.Value, ref rootKey, stack, group, null);

            // Only operator conditions are re-pointed, and a null related key is looked up as an
            // empty string. A condition whose context cannot be matched keeps its original key.
            if (item is OperatorCondition condition
                && joinContexts.Count > 0
                && specification.AggregateContexts.TryGetValue(condition.RelatedAggTreeKey ?? string.Empty, out var joinedContext))
            {
                var context = joinedContext.ParentTreeKey == null
                    ? joinContexts[0]
                    : AggregateContexts.Values.FirstOrDefault(x => MatchesAggregatePath(x, joinedContext, paths, string.Empty));

                if (context != null)
                {
                    condition.RelatedAggTreeKey = context.TreeKey;
                }
            }

            FilterEntries.Add(item.TreeKey, item);
        }
    }

    /// <summary>
    /// Copies the computed columns and the ordering that the joined specification keeps under its
    /// root key to the given tree key of self. The joined specification is left unchanged, so it
    /// can be copied to several contexts in turn.
    /// </summary>
    private static void UpdateExprByNameAdvanced(D3Specification<TEntity> self, D3CoreSpecification specification, string treeKey, string rootKey)
    {
        if (specification.CrossColumnMap.TryGetValue(rootKey, out var expressions))
        {
            foreach (var expression in expressions)
            {
                foreach (var spec in expression.Value)
                {
                    CollectionExtensions2.AddNestedEntry(self.CrossColumnMap, treeKey, expression.Key, spec, true, false);
                }
            }
        }

        // A SortedList keyed by group number merges the copied ordering in group order; only items
        // tied to the root key are cloned, so the source items keep their own key.
        var ordered = new SortedList<uint, List<ComputedItem>>();
        foreach (var group in specification.OrderedGroups)
        {
            foreach (var item in group.Value)
            {
                if (item.RelatedAggTreeKey != rootKey)
                {
                    continue;
                }

                var clone = CloneAggregateNode(item);
                clone.RelatedAggTreeKey = treeKey;
                CollectionExtensions2.AddToListDictionary(ordered, group.Key, clone, false);
            }
        }

        if (ordered.Count > 0)
        {
            self.MergeOrderingGroups(self.OrderedGroups, ordered);
        }
    }

    /// <summary>
    /// Adds the property mappings of the joined specification that self does not have yet; a
    /// mapping self already has is kept.
    /// </summary>
    private static void AddMissingPropertyMappings(D3Specification<TEntity> self, Dictionary<PropertyInfo, PropertyInfo> propertyMap)
    {
        // The first mapping for a property wins, because existing keys are skipped rather than
        // overwritten.
        foreach (var mapping in propertyMap)
        {
            if (!self.PropertyMap.ContainsKey(mapping.Key))
            {
                self.PropertyMap.Add(mapping.Key, mapping.Value);
            }
        }
    }
}
