/*
 * Builds the join structure of a specification's query from its aggregate contexts, the nodes of
 * an entity tree keyed by TreeKey. _ExpandTables decides for each context whether it is needed,
 * creates a PatternClause for each needed context under its nearest kept ancestor, and registers
 * the columns each clause brings. It then writes the clause trees of the child state and of a
 * filtered root state into their buffers through _BuildJoinClauses. _AddParentsHierarchy walks
 * mapped scalar properties and passes those the query needs to a caller-supplied log callback,
 * first logging the primary keys of ancestor contexts whose own properties were skipped. Contexts,
 * clauses and alias maps are state kept on the specification, so the call order in _ExpandTables
 * matters: child clauses must exist before the root state copies them.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PELRANOR.D3ORM.Common.Impl
{
    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification
        where TEntity : class
    {
        /// <summary>
        /// Runs _AddOrInsertParents over every aggregate context with one shared parent stack, so
        /// an ancestor pushed while an earlier context is handled can still be logged when a later
        /// descendant context logs a property. The regex is built once here and passed down, so
        /// each context does not rebuild it.
        /// </summary>
        private void _AddParentsHierarchy(bool allPurposeLog, HashSet<PropertyInfo> queryRelatedProperties, HashSet<PropertyInfo> joiningRelatedProperties, Action<string, AggregateContext, PropertyMapping> addToLog, Regex propRegex = null)
        {
            if (propRegex == null)
            {
                propRegex = BuildTreeRegex(SelectedKeys);
            }
            var parentStack = new Stack<AggregateContext>();
            foreach (var aggCtx in AggregateContexts.Values)
            {
                _AddOrInsertParents(aggCtx, parentStack, allPurposeLog, queryRelatedProperties, joiningRelatedProperties, addToLog, propRegex);
            }
        }

        /// <summary>
        /// Decides, property by property, what one context sends to addToLog. Complex-type
        /// properties, properties whose name matches propRegex and properties in
        /// joiningRelatedProperties are never logged. Any other property is then tested for being
        /// unrelated to the query, skipped if PropertyMap excludes it, and otherwise logged after
        /// any pending parents.
        /// </summary>
        private void _AddOrInsertParents(AggregateContext agg, Stack<AggregateContext> parentStack, bool allPurposeLog, HashSet<PropertyInfo> queryRelatedProperties, HashSet<PropertyInfo> joiningRelatedProperties, Action<string, AggregateContext, PropertyMapping> addToLog, Regex propRegex = null)
        {
            if (propRegex == null)
            {
                propRegex = BuildTreeRegex(SelectedKeys);
            }
            BuildLocalPath(agg, false);
            var aggName = GetAliasName(agg);
            foreach (var prop in agg.EntityMapping.Props)
            {
                var isIdProp = prop.Value.Property == agg.EntityMapping.PrimaryKeyPropName;
                if (!prop.Value.IsComplexType)
                {
                    // A null regex excludes no property by name.
                    if (propRegex == null || !propRegex.IsMatch(prop.Value.Property))
                    {
                        if (prop.Value.PropertyInfo == null || !joiningRelatedProperties.Contains(prop.Value.PropertyInfo))
                        {
                            // Unrelated at once when allPurposeLog is false, PropertySet has
                            // entries and queryRelatedProperties is empty. Example: with
                            // PropertySet holding two properties and no query-related ones, every
                            // property of every context is skipped.
                            var isUnrelated = !allPurposeLog && PropertySet.Count != 0 && queryRelatedProperties.Count == 0;
                            // Otherwise, for a property with a PropertyInfo, when PropertySet is
                            // empty or queryRelatedProperties has entries, it is unrelated exactly
                            // when neither set holds it.
                            if (!isUnrelated && prop.Value.PropertyInfo != null && (PropertySet.Count == 0 || queryRelatedProperties.Count != 0))
                            {
                                isUnrelated = !PropertySet.Contains(prop.Value.PropertyInfo) && !queryRelatedProperties.Contains(prop.Value.PropertyInfo);
                            }

                            if (isUnrelated)
                            {
                                // An unrelated primary key is not logged, but its context is
                                // remembered, so that if a descendant later logs a property, this
                                // key is logged first and the path from parent to child stays
                                // joined.
                                if (isIdProp)
                                {
                                    parentStack.Push(agg);
                                }
                                continue;
                            }

                            // When PropertyMap has entries it filters too: a property whose
                            // PropertyInfo is missing from it is skipped, and unlike the unrelated
                            // case a skipped key does not push its context.
                            if (PropertyMap.Count > 0)
                            {
                                var propertyInfo = prop.Value.PropertyInfo;
                                if (propertyInfo != null && !PropertyMap.ContainsKey(propertyInfo))
                                {
                                    continue;
                                }
                            }

                            if (parentStack.Count > 0)
                            {
                                // Empties the whole stack: each pending parent whose TreeKey is a
                                // prefix of this context's TreeKey gets its primary key logged,
                                // and parents on other branches are dropped. Parents come off in
                                // reverse of the order they were pushed.
                                while (parentStack.Count > 0)
                                {
                                    var parentAgg = parentStack.Peek();
                                    if (agg.TreeKey.StartsWith(parentAgg.TreeKey))
                                    {
                                        addToLog(GetAliasName(parentAgg), parentAgg, parentAgg.EntityMapping.PrimaryKeyPropertyMapping);
                                    }
                                    parentStack.Pop();
                                }
                            }
                            addToLog(aggName, agg, prop.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the join clauses: clears state entries, labels both alias states after the root
        /// context, computes a root and a child filter for every context, builds the child clause
        /// tree, then writes the child state and the root state, which copies clauses from the
        /// child state.
        /// </summary>
        private void _ExpandTables()
        {
            AggregateContext rootAggCtx;
            string rootAggName;
            List<D3CoreSpecification.AliasFilter> rootFilters, childFilters;
            D3CoreSpecification.AliasFilter rootFilter, childFilter;
            PatternClause parentClause = null;

            ReleaseStateEntries();
            rootAggCtx = AggregateContexts[StringResources.GetString(16197)];
            rootAggName = GetAliasName(rootAggCtx);
            _SetAliasLabels(rootAggCtx, rootAggName);
            rootFilters = new List<D3CoreSpecification.AliasFilter>();
            childFilters = new List<D3CoreSpecification.AliasFilter>();
            // Both filter lists follow the enumeration order of AggregateContexts.Values, so
            // childFilters[index] below belongs to the context at that same index.
            foreach (var aggCtx in AggregateContexts.Values)
            {
                rootFilter = _CreateAliasFilter(RootAliasInfo, aggCtx, null);
                childFilter = _CreateAliasFilter(ChildAliasInfo, aggCtx, rootFilter);
                rootFilters.Add(rootFilter);
                childFilters.Add(childFilter);
            }

            // The stack holds the chain of kept clauses from a tree top down to the last clause
            // pushed.
            var clauses = new Stack<PatternClause>();
            for (int index = 0; index < AggregateContexts.Count; index++)
            {
                // The first context in enumeration order gets no join clause here.
                if (index == 0)
                {
                    continue;
                }

                var aggCtx = AggregateContexts.ElementAt(index).Value;
                // Pops clauses until the top one's join context TreeKey is a prefix of this
                // TreeKey. Example with TreeKeys P, PQ, PQR, PS after the first context: PQ gets
                // no parent, PQR gets PQ, and for PS both PQR and PQ are popped, so PS has no
                // parent either.
                while (clauses.Count > 0 && !aggCtx.TreeKey.StartsWith(clauses.Peek().JoinContext.TreeKey))
                {
                    clauses.Pop();
                }

                // TryPeek leaves parentClause null when the stack is empty, making the new clause
                // the top of a tree.
                clauses.TryPeek(out parentClause);
                var filter = childFilters[index];
                // A context with no selected column, condition or ordering gets no clause, and its
                // descendants attach to its nearest kept ancestor instead.
                if (!filter.HasPrimaryFilter && !filter.HasSecondaryFilter)
                {
                    continue;
                }

                clauses.Push(_AddJoinClause(ChildAliasInfo, parentClause, aggCtx, out _, false));
            }

            // The child state is written with its records as they are; the root state then keeps
            // only the child clauses its filters select.
            _BuildJoinClauses(ChildAliasInfo, null);
            _BuildJoinClauses(RootAliasInfo, rootFilters);
        }

        private D3CoreSpecification.AliasFilter _CreateAliasFilter(SessionState state, AggregateContext aggCtx, D3CoreSpecification.AliasFilter rootFilter)
        {
            var filter = new D3CoreSpecification.AliasFilter();
            // The filter is found again by the context's TreeKey, which is also the pattern the
            // context's join clause is registered under.
            filter.TreeKey = aggCtx.TreeKey;
            // Primary: the state selects at least one column of this context.
            filter.HasPrimaryFilter = state.Entries.Values.Any(column => column.DisplayName == aggCtx.TreeKey);
            // Secondary: a filter condition or an ordering item reads this context.
            filter.HasSecondaryFilter = FilterEntries.Values.OfType<OperatorCondition>().Any(condition => condition.RelatedAggTreeKey == aggCtx.TreeKey)
                || OrderedGroups.Values.Any(group => group.Any(item => item.RelatedAggTreeKey == aggCtx.TreeKey));
            // A child filter also keeps what the root filter of the same context needs, so a
            // context joined in the root query is joined in the child query too.
            if (rootFilter != null)
            {
                filter.HasPrimaryFilter |= rootFilter.HasPrimaryFilter;
                filter.HasSecondaryFilter |= rootFilter.HasSecondaryFilter;
            }
            return filter;
        }

        /// <summary>
        /// Builds the clause for one context, registers it and adds the context's columns;
        /// joinAlias returns the context's alias name.
        /// </summary>
        private PatternClause _AddJoinClause(SessionState state, PatternClause parentClause, AggregateContext aggCtx, out string joinAlias, bool isNegated)
        {
            joinAlias = GetAliasName(aggCtx);
            // A clause without a parent starts a tree, so its pattern holds no '%'; every level
            // below adds one, which is what PercentCount counts.
            var clause = new PatternClause
            {
                Pattern = parentClause == null ? aggCtx.TreeKey : parentClause.Pattern + '%' + aggCtx.TreeKey,
                Parent = parentClause,
                JoinContext = aggCtx,
                EntityContext = parentClause?.JoinContext,
                IsNegated = isNegated
            };
            // Example: a parent with pattern PQ and a context with TreeKey PQR give PQ%PQR. A
            // second clause with the same pattern replaces the first in state.Records.
            state.Records[clause.Pattern] = clause;
            _AddTableIfNotExists(state, aggCtx, null, clause);
            return clause;
        }

        /// <summary>
        /// Both states get the same label, built from resource strings, the root table name and the
        /// root alias; _BuildJoinClauses starts each buffer with it.
        /// </summary>
        private void _SetAliasLabels(AggregateContext rootAggCtx, string rootAggName)
        {
            RootAliasInfo.Label = string.Concat(StringResources.GetString(16157), rootAggCtx.EntityMapping.Table, StringResources.GetString(16147), rootAggName);
            ChildAliasInfo.Label = string.Concat(StringResources.GetString(16157), rootAggCtx.EntityMapping.Table, StringResources.GetString(16147), rootAggName);
        }

        /// <summary>
        /// Registers the columns a clause brings. Without a foreign context only one-to-many
        /// contexts are handled and others return at once. With one, matching columns are renamed
        /// to the foreign TreeKey and conditions and ordering items on this context are retargeted
        /// to it.
        /// </summary>
        private void _AddTableIfNotExists(SessionState state, AggregateContext aggCtx, AggregateContext foreignDbAggCtx, PatternClause clause)
        {
            if (foreignDbAggCtx == null)
            {
                if (!aggCtx.OneToMany)
                {
                    return;
                }
            }

            var matchFound = false;
            var tableNamesFilters = new HashSet<string>();
            // Columns of one context must sit together in state.Entries: after the first match,
            // the first non-matching column ends the loop, so later matches are never visited.
            foreach (var column in state.Entries.Values)
            {
                if (column.DisplayName == aggCtx.TreeKey)
                {
                    if (foreignDbAggCtx != null)
                    {
                        column.Name = foreignDbAggCtx.TreeKey;
                    }

                    // Up to four names per column get aliases: the property (taken from Kind when
                    // Property is null) and Kind's join, secondary and condition properties. A
                    // null name is skipped, and each name has its own segment index.
                    var propertyName = column.Property?.Name;
                    if (propertyName == null)
                    {
                        propertyName = column.Kind.HasValue ? column.Kind.Value.Property.Name : null;
                    }
                    _AddColumnAliasIfPresent(clause, column, propertyName, tableNamesFilters, foreignDbAggCtx, 0);
                    _AddColumnAliasIfPresent(clause, column, column.Kind.HasValue ? column.Kind.Value.JoinProperty?.Name : null, tableNamesFilters, foreignDbAggCtx, 1);
                    _AddColumnAliasIfPresent(clause, column, column.Kind.HasValue ? column.Kind.Value.SecondaryProperty?.Name : null, tableNamesFilters, foreignDbAggCtx, ConstantData.GetInt(7));
                    _AddColumnAliasIfPresent(clause, column, column.Kind.HasValue ? column.Kind.Value.ConditionProperty?.Name : null, tableNamesFilters, foreignDbAggCtx, ConstantData.GetInt(8));
                    matchFound = true;
                }
                else if (matchFound)
                {
                    break;
                }
            }

            // Without a foreign context, _AddColumnAlias never touches this set, so the primary
            // key path is always added in that case.
            if (!tableNamesFilters.Contains(aggCtx.EntityMapping.PrimaryKeyColumnName))
            {
                AddPropertyPath(clause, aggCtx.EntityMapping.PrimaryKeyPropName, tableNamesFilters, foreignDbAggCtx);
            }

            if (foreignDbAggCtx == null)
            {
                foreach (var fk in aggCtx.EntityMapping.ForeignKeys.Keys)
                {
                    AddPropertyPath(clause, fk, tableNamesFilters, foreignDbAggCtx);
                }
            }

            // Only NewRelatedAggTreeKey is set; RelatedAggTreeKey keeps the original context,
            // which is how later contexts still find their own conditions.
            if (foreignDbAggCtx != null)
            {
                foreach (var entry in FilterEntries)
                {
                    var condition = entry.Value as OperatorCondition;
                    if (condition == null)
                    {
                        continue;
                    }
                    if (condition.RelatedAggTreeKey == aggCtx.TreeKey)
                    {
                        condition.NewRelatedAggTreeKey = foreignDbAggCtx.TreeKey;
                        AddRelatedPath(clause, condition, tableNamesFilters, foreignDbAggCtx);
                    }
                }

                foreach (var group in OrderedGroups.Values)
                {
                    foreach (var item in group)
                    {
                        if (item.RelatedAggTreeKey != aggCtx.TreeKey)
                        {
                            continue;
                        }

                        item.NewRelatedAggTreeKey = foreignDbAggCtx.TreeKey;
                        AddRelatedPath(clause, item, tableNamesFilters, foreignDbAggCtx);
                    }
                }
            }
        }

        /// <summary>
        /// Records one column name for a clause. Without a foreign context the quoted name maps to
        /// itself in both alias maps and gets weight 0 in both states. Otherwise the name is
        /// resolved through visitedPaths, storing any result as the column's path segment, and
        /// falls back to ResolveDbColumn on the join context's TreeKey.
        /// </summary>
        private void _AddColumnAlias(Dictionary<string, string> aliases, PatternClause clause, ColumnDescriptor column, string columnName, HashSet<string> visitedPaths, AggregateContext foreignDbAggCtx, int segmentIndex)
        {
            var joinContext = clause.JoinContext;
            var quotedName = D3Context.GetDbNameQuoted(columnName);
            var treeAliases = GetColumnAliasesByTree(clause.JoinContext);
            if (foreignDbAggCtx == null)
            {
                CollectionExtensions2.AddOrUpdate(RootAliasInfo.Weights, quotedName, 0, false);
                CollectionExtensions2.AddOrUpdate(aliases, quotedName, quotedName, true);
                CollectionExtensions2.AddOrUpdate(treeAliases, quotedName, quotedName, true);
                CollectionExtensions2.AddOrUpdate(ChildAliasInfo.Weights, quotedName, 0, false);
                return;
            }

            string resolvedPath = null;
            if (visitedPaths != null)
            {
                resolvedPath = ResolveTreeKeyOnce(joinContext, quotedName, visitedPaths, foreignDbAggCtx != null);
                if (resolvedPath != null)
                {
                    SetPathSegment(column, resolvedPath, segmentIndex);
                }
            }

            if (resolvedPath == null)
            {
                resolvedPath = ResolveDbColumn(joinContext.TreeKey, null, false, quotedName, true);
            }

            // Negated clauses store the resolved path in the tree map as well; others keep the
            // quoted name there, while the key map always gets the resolved path.
            CollectionExtensions2.AddOrUpdate(treeAliases, quotedName, clause.IsNegated ? resolvedPath : quotedName, true);
            CollectionExtensions2.AddOrUpdate(aliases, quotedName, resolvedPath, true);
        }

        /// <summary>
        /// A null name adds nothing; otherwise the alias goes into the key-alias map of the
        /// clause's join context.
        /// </summary>
        private void _AddColumnAliasIfPresent(PatternClause clause, ColumnDescriptor column, string columnName, HashSet<string> visitedPaths, AggregateContext foreignDbAggCtx, int segmentIndex)
        {
            if (columnName == null)
            {
                return;
            }
            var keyAliases = GetColumnAliasesByKey(clause.JoinContext);
            _AddColumnAlias(keyAliases, clause, column, columnName, visitedPaths, foreignDbAggCtx, segmentIndex);
        }

        /// <summary>
        /// Writes one state's join text into its buffer, starting with its label. For the root
        /// state with filters, its records are replaced by the child clauses the filters select,
        /// and it takes the child state's Weights and Groups.
        /// </summary>
        internal void _BuildJoinClauses(SessionState state, List<D3CoreSpecification.AliasFilter> filters)
        {
            var builder = new StringBuilder();
            builder.Append(state.Label);
            RegisterTreeKeyAlias(state, RootAggregate, null);
            // The filter list is used only for RootAliasInfo; passed with any other state it is
            // ignored.
            if (filters != null && ReferenceEquals(state, RootAliasInfo))
            {
                state.Records.Clear();
                state.Weights = ChildAliasInfo.Weights;
                state.Groups = ChildAliasInfo.Groups;
                foreach (var filter in filters)
                {
                    var keyFilter = new KeyFilter();
                    keyFilter.Context = filter;
                    // A filter without a secondary filter is kept only when its TreeKey equals
                    // one specific resource string.
                    if (!keyFilter.Context.HasSecondaryFilter)
                    {
                        if (keyFilter.Context.TreeKey != StringResources.GetString(16134))
                        {
                            continue;
                        }
                    }

                    // The first child clause whose key matches the filter is stored under its own
                    // pattern, so both states then hold the same clause objects.
                    var clause = ChildAliasInfo.Records.Values.FirstOrDefault(keyFilter.MatchesKey);
                    if (clause != null)
                    {
                        state.Records[clause.Pattern] = clause;
                    }
                }
            }

            var visited = new HashSet<string>();
            foreach (var clause in state.Records.Values)
            {
                // Only clauses with PercentCount 0, the tops of trees, start a walk; visited is
                // passed along so a pattern already reached is not appended again.
                if (clause.PercentCount == 0)
                {
                    if (!visited.Contains(clause.Pattern))
                    {
                        AppendJoinTree(state, builder, clause, string.Empty, null, visited);
                    }
                }
            }

            state.AssignBuffer(builder);
        }
    }
}
