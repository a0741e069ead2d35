/*
 * Compiles a D3Specification into the column lists, tags and join clauses of its two session
 * states, RootAliasInfo and ChildAliasInfo. When the cross-column map is small, Compile takes a
 * short path through PrepareSelect and _ExpandTables. Otherwise it gathers every cross-column spec
 * per tree key into a ComputeCollector, adds the selected parent columns through a callback, and
 * merges in filter and group conditions. It then binds each plain or computed column to the states
 * and builds the joins. Both paths clear AliasToId and IdToAlias before adding columns, and run
 * ProcessAggregateRows last when InnerContextId is 0. IndexedProcessor and ArgumentProcessor adapt
 * AppendCondition to the callback shape used by the hierarchy walks, keeping the running column
 * counter in a field.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl
{
    #region D3Specification
    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification where TEntity : class
    {
        #region # private static void Compile(...
        /// <summary>
        /// Fills the columns, tags, tree filters and join clauses of _this from its CrossColumnMap,
        /// selected keys, filter entries and ordered groups; it returns nothing and works only
        /// through the state of _this.
        /// </summary>
        private static void Compile(D3Specification<TEntity> _this)
        {
            // When the cross-column map has no more entries than the ConstantData threshold, no
            // per-key computation is gathered: a pending QueryPart is reapplied and reset, then
            // the plain select and table expansion run.
            if (_this.CrossColumnMap.Count <= ConstantData.GetInt(1))
            {
                if ((int)_this.QueryPart != ConstantData.GetInt(0))
                {
                    _this.ReapplyQueryPart((QueryPart)ConstantData.GetInt(11), ConstantData.GetInt(1) != 0);
                    // Setting QueryPart to the value tested above means a later compile skips this
                    // reapply step.
                    _this.QueryPart = (QueryPart)ConstantData.GetInt(0);
                }
                _this.PrepareSelect();
                _this._ExpandTables();
                if (_this.InnerContextId == 0)
                    _this.ProcessAggregateRows();
                return;
            }

            var collector = new ComputeCollector();
            // Caches and both alias maps are cleared before any column is registered, so aliases
            // from an earlier compile do not carry over.
            _this.ResetAllCaches();
            _this.AliasToId.Clear();
            _this.IdToAlias.Clear();
            // The copy constructor makes a new outer dictionary, but the per-property inner
            // dictionaries and spec sets are still the ones held by CrossColumnMap.
            collector.ComputedByKey = new Dictionary<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>>(_this.CrossColumnMap);
            collector.ProcessedProperties = new HashSet<PropertyInfo>();
            // SortedList keeps tree keys sorted, so the binding loop below visits contexts in key
            // order rather than insertion order; Add throws on a duplicate key, which the first
            // loop cannot hit because its keys come from a dictionary.
            collector.OrderedComputations = new SortedList<string, List<CrossColumnSpec>>();
            var computedProps = new HashSet<PropertyInfo>();
            var handledKeys = new HashSet<string>();
            var hasCrossColumnOps = _this.HasCrossColumnOps;
            var treeRegex = BuildTreeRegex(_this.SelectedKeys);

            // Flattens every spec of each tree key, across all its properties, into one list;
            // CollectComputedProperties receives each spec along with the processed and computed
            // property sets.
            foreach (var entry in collector.ComputedByKey)
            {
                var specs = new List<CrossColumnSpec>();
                foreach (var byProperty in entry.Value)
                {
                    foreach (var spec in byProperty.Value)
                    {
                        specs.Add(spec);
                        _this.CollectComputedProperties(spec, collector.ProcessedProperties, computedProps);
                    }
                }
                collector.OrderedComputations.Add(entry.Key, specs);
            }

            // crossKeys holds the tree keys whose spec list passes the AnyListItemMatches
            // predicate; it feeds the primary-key set below and ResolveRelatedItem.
            var crossKeys = collector.OrderedComputations
                .Where(DelegateCache.Instance.AnyListItemMatches)
                .Select(DelegateCache.Instance.GetListKeyString)
                .ToHashSet();

            #region All Property
            // Exactly one of three column sources is used: a single key column for row counts, the
            // single id column when SelectIdPropOnly is set, or the full parent hierarchy.
            if (_this.CountRowsOnly)
            {
                var rootContext = _this.AggregateContexts[StringResources.GetString(14554)];
                var primaryKey = _this.D3Context.GetDbNameQuoted(rootContext.EntityMapping.PrimaryKeyPropName);
                _this.ParentAlias = StringResources.GetString(15322);
                _this.AddColumnEntry(_this.ChildAliasInfo, _this.GetAliasName(rootContext) + (char)ConstantData.GetInt(33) + primaryKey, StringResources.GetString(15322), null, null, null);
            }
            else if (_this.SelectIdPropOnly != null)
            {
                _this.ParentAlias = _this.D3Context.GetDbNameQuoted(_this.SelectIdPropOnly.Name);
                _this.AddColumnEntry(_this.ChildAliasInfo, _this.GetAliasedColumn(_this.RootAggregate, _this.SelectIdPropOnly.Name), null, null, null, null);
            }
            else
            {
                var keyProperties = new HashSet<PropertyInfo>();
                // Each cross key that TrimEndDefault maps to a non-null key contributes the
                // primary-key property of that context; null results are skipped.
                foreach (var key in crossKeys)
                {
                    var trimmedKey = CollectionExtensions2.TrimEndDefault(key);
                    if (trimmedKey != null)
                    {
                        var context = _this.AggregateContexts[trimmedKey];
                        keyProperties.Add(context.EntityMapping.Props[context.EntityMapping.PrimaryKeyPropName].PropertyInfo);
                    }
                }
                // collector.AddComputation is the callback, so each walked column whose property
                // is not yet processed becomes a NONE spec under its context's tree key.
                _this._AddParentsHierarchy(hasCrossColumnOps, keyProperties, computedProps, collector.AddComputation, treeRegex);
            }
            #endregion

            // Only filter entries holding an OperatorCondition are merged; handledKeys is shared
            // by this loop, the group loop and every ProcessPropertyGroups call.
            foreach (var filterEntry in _this.FilterEntries)
            {
                if (filterEntry.Value is OperatorCondition condition)
                    _this.ProcessPropertyGroups(collector.OrderedComputations, collector.ComputedByKey, condition, handledKeys);
            }

            foreach (var group in _this.OrderedGroups)
            {
                foreach (var item in group.Value)
                    _this.ProcessPropertyGroups(collector.OrderedComputations, collector.ComputedByKey, item, handledKeys);
            }

            // counter is the running column number passed by ref to RegisterColumnAlias and then
            // to each binding; keepTags and relatedAlias live across all tree keys.
            var counter = ConstantData.GetInt(1);
            var keepTags = ConstantData.GetInt(1) != 0;
            var patternClauses = new Dictionary<string, PatternClause>();
            string relatedAlias = null;

            // Tree keys are bound in sorted order; patternClauses gathers clauses from
            // ResolveRelatedItem for use once a key's items are done.
            foreach (var computation in collector.OrderedComputations)
            {
                var context = _this.AggregateContexts[computation.Key];
                var aliasName = _this.GetAliasName(context);
                _this.BuildLocalPath(context, ConstantData.GetInt(1) != 0);
                var rootKeyPending = ConstantData.GetInt(0) != 0;
                var relatedResolved = ConstantData.GetInt(1) != 0;

                foreach (var item in computation.Value)
                {
                    // AddRootKey runs only while rootKeyPending holds and the key equals the
                    // string-table key also used for the root context in the count branch; the
                    // flag is then switched.
                    if (rootKeyPending && computation.Key == StringResources.GetString(14554))
                    {
                        _this.AddRootKey(context, aliasName);
                        rootKeyPending = ConstantData.GetInt(1) != 0;
                    }

                    var mapping = context.EntityMapping.Props[item.Property.Name];
                    var column = string.Empty;
                    // The bound name falls back in order: item.Alias, then the mapped DTO
                    // property's name when DtoType is set and PropertyMap has a non-null entry,
                    // else mapping.Property. For example, with no alias and no DtoType, a property
                    // mapped as Name is bound as the join alias, the separator and Name.
                    var propertyName = item.Alias;
                    if (propertyName == null)
                    {
                        if (_this.DtoType != null && _this.PropertyMap.TryGetValue(mapping.PropertyInfo, out var dtoProperty) && dtoProperty != null)
                            propertyName = dtoProperty.Name;
                        else
                            propertyName = mapping.Property;
                    }
                    var aliasedProperty = context.JoinAlias + (char)ConstantData.GetInt(33) + propertyName;

                    // ResolveRelatedItem may switch relatedResolved through ref, which stops
                    // further calls for this tree key; a found alias is kept in relatedAlias,
                    // which is never reset, so it also applies to later tree keys.
                    if (!relatedResolved)
                    {
                        _this.ResolveRelatedItem(patternClauses, context, collector.OrderedComputations, computation, crossKeys, mapping, ref relatedResolved, out var hasRelatedAlias, out var foundAlias);
                        if (hasRelatedAlias)
                            relatedAlias = foundAlias;
                    }

                    // BuildWhereClause writes the column text through ref column, using the
                    // related alias when one was found and the context's own alias otherwise.
                    BuildWhereClause(_this, ref column, context, item, relatedAlias ?? aliasName);

                    // Plain specs are bound only when IsAscending is set. Contexts whose TreeKey
                    // equals the root string-table key go to both states, every other one only to
                    // ChildAliasInfo. AddIfAbsent keeps each column once in the Tags lists.
                    if (item.Compute == default(ComputeType))
                    {
                        if (item.IsAscending)
                        {
                            _this.RegisterColumnAlias(column, ref counter);
                            if (context.TreeKey == StringResources.GetString(14554))
                            {
                                ProcessPropertyBinding(_this, _this.RootAliasInfo, column, aliasedProperty, context, mapping.PropertyInfo, counter, item);
                                CollectionExtensions2.AddIfAbsent<string>(_this.RootAliasInfo.Tags, column);
                            }
                            ProcessPropertyBinding(_this, _this.ChildAliasInfo, column, aliasedProperty, context, mapping.PropertyInfo, counter, item);
                            CollectionExtensions2.AddIfAbsent<string>(_this.ChildAliasInfo.Tags, column);
                        }
                    }
                    else
                    {
                        // Any computed spec turns keepTags off, which clears both Tags lists after
                        // the loop.
                        keepTags = ConstantData.GetInt(0) != 0;
                        var computedColumn = _this.FormatComputedColumn(item.Alias, item.Compute, context, mapping.PropertyInfo);
                        // The computed alias concatenates the filled slots in index order: the
                        // function text from AsFunction, two characters from ConstantData and the
                        // column; string.Concat treats the unfilled null slots as empty.
                        var parts = new object[ConstantData.GetInt(6)];
                        parts[ConstantData.GetInt(1)] = item.Compute.AsFunction();
                        parts[ConstantData.GetInt(0)] = (char)ConstantData.GetInt(12);
                        parts[ConstantData.GetInt(7)] = column;
                        parts[ConstantData.GetInt(8)] = (char)ConstantData.GetInt(13);
                        var computedAlias = string.Concat(parts);
                        _this.RegisterColumnAlias(computedAlias, ref counter);
                        ProcessPropertyBinding(_this, _this.RootAliasInfo, computedAlias, computedColumn, context, mapping.PropertyInfo, counter, item);
                        ProcessPropertyBinding(_this, _this.ChildAliasInfo, computedAlias, computedColumn, context, mapping.PropertyInfo, counter, item);
                    }
                }

                if (patternClauses.ContainsKey(context.TreeKey))
                {
                    var clause = patternClauses[context.TreeKey];
                    // The clause is joined into ChildAliasInfo only after every item of its tree
                    // key is bound, then removed so it is added once.
                    _this._AddTableIfNotExists(_this.ChildAliasInfo, clause.JoinContext, clause.EntityContext, clause);
                    patternClauses.Remove(context.TreeKey);
                }
            }

            if (!keepTags)
            {
                _this.RootAliasInfo.Tags.Clear();
                _this.ChildAliasInfo.Tags.Clear();
            }

            // One alias filter per aggregate context is built against RootAliasInfo and used only
            // when joining the root state; the child state is joined without filters.
            var entries = new List<D3CoreSpecification.AliasFilter>();
            foreach (var context in _this.AggregateContexts.Values)
                entries.Add(_this._CreateAliasFilter(_this.RootAliasInfo, context, null));

            _this.ResolveAggregates(_this.RootAliasInfo);
            _this.ResolveAggregates(_this.ChildAliasInfo);
            // TreeFilters takes the finished computations before the join clauses are built.
            _this.TreeFilters = collector.OrderedComputations;
            _this._BuildJoinClauses(_this.ChildAliasInfo, null);
            _this._BuildJoinClauses(_this.RootAliasInfo, entries);

            if (_this.InnerContextId == 0)
                _this.ProcessAggregateRows();
        }
        #endregion

        #region # private void PrepareSelect(...
        /// <summary>
        /// Plain-select path: IndexedProcessor numbers columns from the ConstantData start index
        /// and appends each walked column to both states.
        /// </summary>
        private void PrepareSelect()
        {
            var processor = new IndexedProcessor();
            processor.Specification = this;
            processor.Index = ConstantData.GetInt(1);
            var rootContext = AggregateContexts[StringResources.GetString(16209)];
            AliasToId.Clear();
            IdToAlias.Clear();
            ResetCachesByContexts();

            // The count and id-only branches return before ResolveAggregates, so aggregates are
            // resolved here only after the full hierarchy walk.
            if (CountRowsOnly)
            {
                var primaryKey = D3Context.GetDbNameQuoted(rootContext.EntityMapping.PrimaryKeyPropName);
                ParentAlias = StringResources.GetString(16205);
                AddColumnEntry(ChildAliasInfo, GetAliasName(rootContext) + (char)ConstantData.GetInt(33) + primaryKey, StringResources.GetString(16205), null, null, null);
                return;
            }

            if (SelectIdPropOnly != null)
            {
                ParentAlias = D3Context.GetDbNameQuoted(SelectIdPropOnly.Name);
                AddColumnEntry(ChildAliasInfo, GetAliasedColumn(base.RootAggregate, SelectIdPropOnly.Name), null, null, null, null);
                return;
            }

            // The walk gets empty key and computed-property sets and no tree regex, unlike the
            // call in Compile.
            _AddParentsHierarchy(ConstantData.GetInt(0) != 0, new HashSet<PropertyInfo>(), new HashSet<PropertyInfo>(), processor.Process, null);
            ResolveAggregates(RootAliasInfo);
            ResolveAggregates(ChildAliasInfo);
        }
        #endregion

        #region # private void CollectJoins(...
        /// <summary>
        /// Rebuilds the entries of the given states for one context. Both are cleared first; then,
        /// unless rows are only counted or only the id is selected, _AddOrInsertParents walks from
        /// context and appends columns through ArgumentProcessor. A null state is neither cleared
        /// nor resolved.
        /// </summary>
        private void CollectJoins(AggregateContext context, SessionState rootState, SessionState childState)
        {
            var processor = new ArgumentProcessor();
            processor.First = rootState;
            processor.Second = childState;
            processor.Specification = this;
            processor.First?.Entries.Clear();
            processor.Second?.Entries.Clear();
            processor.Position = ConstantData.GetInt(1);

            if (!CountRowsOnly && SelectIdPropOnly == null)
                _AddOrInsertParents(context, new(), ConstantData.GetInt(0) != 0, new HashSet<PropertyInfo>(), new HashSet<PropertyInfo>(), processor.Process, null);

            if (processor.First != null)
                ResolveAggregates(processor.First);
            if (processor.Second != null)
                ResolveAggregates(processor.Second);
        }
        #endregion

        #region # private static void AppendCondition(...
        /// <summary>
        /// Adds one mapped column: column is the string-table prefix plus DbColumn, qualifiedColumn
        /// joins the table alias and DbColumn, and aliasedProperty joins the join alias and the
        /// property name. For example alias t and DbColumn price give t, the separator, price.
        /// </summary>
        private static void AppendCondition(D3Specification<TEntity> _this, AggregateContext context, SessionState rootState, SessionState childState, ref int counter, string alias, PropertyMapping mapping)
        {
            var column = StringResources.GetString(16206) + mapping.DbColumn;
            var qualifiedColumn = alias + (char)ConstantData.GetInt(33) + mapping.DbColumn;
            var aliasedProperty = context.JoinAlias + (char)ConstantData.GetInt(33) + mapping.Property;

            // While counter is still zero the qualified column also sets the table alias;
            // RegisterColumnAlias may advance counter by ref, and the callers keep it in a field
            // so numbering carries over between columns.
            if (counter == 0)
                _this.SetTableAlias(qualifiedColumn);
            _this.RegisterColumnAlias(qualifiedColumn, ref counter);

            // Each non-null state gets the same binding; no spec is passed because these columns
            // come from a hierarchy walk, not from a CrossColumnSpec.
            if (rootState != null)
                ProcessPropertyBinding(_this, rootState, column, aliasedProperty, context, mapping.PropertyInfo, counter, null);
            if (childState != null)
                ProcessPropertyBinding(_this, childState, column, aliasedProperty, context, mapping.PropertyInfo, counter, null);
        }
        #endregion

        #region # private void AddRootKey(...
        /// <summary>
        /// Registers the primary key column of the root context in both session states.
        /// </summary>
        private void AddRootKey(AggregateContext context, string aliasName)
        {
            var primaryKey = D3Context.GetDbNameQuoted(context.EntityMapping.PrimaryKeyPropName);
            // Both entries carry the context and no alias name.
            AddColumnEntry(RootAliasInfo, aliasName + (char)ConstantData.GetInt(33) + primaryKey, null, context, null, null);
            AddColumnEntry(ChildAliasInfo, aliasName + (char)ConstantData.GetInt(33) + primaryKey, null, context, null, null);
        }
        #endregion

        /// <summary>
        /// The computations gathered by Compile; AddComputation adds a plain column for a selected
        /// property not computed yet.
        /// </summary>
        private class ComputeCollector
        {
            public Dictionary<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> ComputedByKey;
            public HashSet<PropertyInfo> ProcessedProperties;
            public SortedList<string, List<CrossColumnSpec>> OrderedComputations;

            /// <summary>
            /// Mappings without PropertyInfo and properties already processed are skipped.
            /// HashSet.Add both tests and records, so a property reached from two contexts is added
            /// only under the first tree key seen. A missing tree key gets a new list.
            /// </summary>
            public void AddComputation(string alias, AggregateContext context, PropertyMapping mapping)
            {
                if (mapping.PropertyInfo == null || !ProcessedProperties.Add(mapping.PropertyInfo))
                    return;

                if (!OrderedComputations.TryGetValue(context.TreeKey, out var computations))
                {
                    computations = new List<CrossColumnSpec>();
                    OrderedComputations.Add(context.TreeKey, computations);
                }
                computations.Add(new CrossColumnSpec(mapping.PropertyInfo, ComputeType.NONE, true, false));
            }
        }

        /// <summary>
        /// Appends each selected column to both session states of the specification.
        /// </summary>
        private class IndexedProcessor
        {
            public D3Specification<TEntity> Specification;
            public int Index;

            /// <summary>
            /// Index is passed by ref, so the count kept in this instance continues from one
            /// callback to the next.
            /// </summary>
            public void Process(string alias, AggregateContext context, PropertyMapping mapping)
            {
                AppendCondition(Specification, context, Specification.RootAliasInfo, Specification.ChildAliasInfo, ref Index, alias, mapping);
            }
        }

        /// <summary>
        /// Appends each selected column to the two given session states, either of which may be
        /// null.
        /// </summary>
        private class ArgumentProcessor
        {
            public SessionState First;
            public SessionState Second;
            public D3Specification<TEntity> Specification;
            public int Position;

            /// <summary>
            /// Position plays the same role as Index in IndexedProcessor, carrying the column count
            /// between callbacks.
            /// </summary>
            public void Process(string alias, AggregateContext context, PropertyMapping mapping)
            {
                AppendCondition(Specification, context, First, Second, ref Position, alias, mapping);
            }
        }
    }
    #endregion
}
