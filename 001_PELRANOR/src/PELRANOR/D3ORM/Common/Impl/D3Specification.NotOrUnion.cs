using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PELRANOR.D3ORM.Common.Impl
{
    /// <summary>
    /// Query-ready specification for database operations with child entity filtering
    /// and computation support
    /// </summary>
    /// <typeparam name="TEntity">Input entity to work with</typeparam>
    /// <remarks>
    /// This is a regular instantiatible class
    /// </remarks>
    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>
        where TEntity : class
    {
        /// <summary>
        /// Filter collective child properties on parent with aggregate,
        /// return the leftside of both comparing side as maximum expression
        /// </summary>
        /// <typeparam name="TParent">Parent entity to filter with childs, must have a navigation property to the child</typeparam>
        /// <typeparam name="TChild">Child entities</typeparam>
        /// <param name="parentProp">Parent property to filter childs</param>
        /// <param name="includeAllPropsByDefault">With included all filterable properties by default</param>
        /// <param name="properties">Included filter properties</param>
        /// <param name="propertySortOrder">Main sort order only (for max), useful when order by mulitple properties, default? -> append on last</param>
        /// <returns>Same query with this new filters applied</returns>
        public ISpecification<TEntity> MaxChild
            <TParent, TChild>
            (Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false
            , params Expression<Func<TChild, IComparable>>[] properties)
            where TParent : class
            where TChild : class
        {
            // Registers a Max computation through a one-to-one selector navigation. This mirrors
            // SumChild with a single-entity selector, differing only in ComputeType.
            return AddSelectorSpecification(this, parentProp, propertySortOrder, includeAllPropsByDefault, properties, ComputeType.Max);
        }

        /// <summary>
        /// Returns a <see cref="D3Specification{TEntity}"/> negating the current query
        /// </summary>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with WHERE NOT (...) applied</returns>
        public ISpecification<TEntity> Not()
        {
            // Negation is delegated to NegateSpecification applied to this instance.
            return NegateSpecification(this);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NOT_IN"/> and applies it to the next logical operation
        /// </summary>
        /// <param name="leftSideFilterProp">Left side expected filtered property</param>
        /// <param name="specification">Included <see cref="D3Specification{TEntity}"/> right side</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <param name="innerContextId">Set to positive value to append to that specific aggregate property</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (subquery)</returns>
        public ISpecification<TEntity> NotIn(Expression<Func<TEntity, IComparable>> leftSideFilterProp, ISpecification specification
            , LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1)
        {
            // The final true argument is passed the same way by every ApplyJoin call in this
            // class.
            return ApplyJoin(this, specification, Operator.NOT_IN, innerContextId
                , appendWithOp, leftSideFilterProp, true);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NOT_IN"/> and applies it to the next logical operation
        /// </summary>
        /// <param name="specification">Included <see cref="D3Specification{TEntity}"/> left side and right side</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <param name="innerContextId">Set to positive value to append to that specific child context</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (subquery)</returns>
        public ISpecification<TEntity> NotIn(ISpecification specification, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1)
        {
            // No left-side property is given, so both sides of the NOT IN are taken from the
            // included specification.
            return ApplyJoin(this, specification, Operator.NOT_IN, innerContextId
                , appendWithOp, null, true);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NOT_IN"/> and applies it to the next logical operation
        /// </summary>
        /// <typeparam name="TChild">Child navigation property</typeparam>
        /// <typeparam name="TProp">Property datatype</typeparam>
        /// <param name="directParentNavigationProp">Direct parent of the included child</param>
        /// <param name="prop">property for filtering</param>
        /// <param name="array">array of values</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (value1, value2, ...)</returns>
        public ISpecification<TEntity> NotIn
            <TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp
            , Expression<Func<TChild, TProp>> prop
            , TProp[] array, LogicalOp appendWithOp = LogicalOp.AND)
            where TChild : class
        {
            // NOT IN over literal values is expressed as ComparisonOp.NOT_IN together with the
            // array and a final true argument. -1 is used as the inner context here.
            return AddPropertySpecification(this, directParentNavigationProp, prop, ComparisonOp.NOT_IN, array, appendWithOp, -1, true);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NOT_IN"/> and applies it to the next logical operation
        /// </summary>
        /// <param name="prop">property for filtering</param>
        /// <param name="array">array of values</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (value1, value2, ...)</returns>
        public ISpecification<TEntity> NotIn
            <TProp>(Expression<Func<TEntity, TProp>> prop
            , TProp[] array, LogicalOp appendWithOp = LogicalOp.AND)
        {
            return AddPropertySpecification(this, null, prop, ComparisonOp.NOT_IN, array, appendWithOp, -1, true);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NotInFormat"/> and applies it to the next logical operation
        /// </summary>
        /// <typeparam name="TChild">Child navigation property</typeparam>
        /// <param name="directParentNavigationProp">Direct parent of the included child</param>
        /// <param name="prop">property for filtering</param>
        /// <param name="placeholderIdx">placeholder int representation (pos)</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (value1, value2, ...)</returns>
        public ISpecification<TEntity> NotInFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp
            , Expression<Func<TChild, IComparable>> prop
            , int placeholderIdx
            , LogicalOp appendWithOp = LogicalOp.AND)
            where TChild : class
        {
            // The placeholder variants pass a position instead of a value array, and false as the
            // final argument, which is where they differ from the literal-array overloads.
            return AddPropertySpecification(this, directParentNavigationProp, prop, ComparisonOp.NOT_IN, placeholderIdx, appendWithOp, -1, false);
        }

        /// <summary>
        /// Creates a new <see cref="D3Specification{TEntity}"/> with <see cref="Operator.NotInFormat"/> and applies it to the next logical operation
        /// </summary>
        /// <param name="prop">property for filtering</param>
        /// <param name="placeholderIdx">placeholder int representation (pos)</param>
        /// <param name="appendWithOp">Append result with operation / by default its <see cref="LogicalOp.AND"/></param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of NOT IN (value1, value2, ...)</returns>
        public ISpecification<TEntity> NotInFormat
            (Expression<Func<TEntity, IComparable>> prop
            , int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND)
        {
            return AddPropertySpecification(this, null, prop, ComparisonOp.NOT_IN, placeholderIdx, appendWithOp, -1, false);
        }

        /// <summary>
        /// Appends <see cref="D3Specification{TEntity}"/> to the current one with OR and applies it to the next logical operation
        /// </summary>
        /// <param name="specification">Included query as <see cref="D3Specification{TEntity}"/> to be applied with> WHERE specification</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with additional filter of OR specification</returns>
        public ISpecification<TEntity> Or(ISpecification specification)
        {
            // OR passes no left-side property and no logical operator. innerContextId takes its
            // default of 0, not -1 as in NotIn.
            return ApplyJoin(this, specification, Operator.OR, default, null, null, true);
        }

        /// <summary>
        /// Order the current query with orderby DESC/ASC
        /// </summary>
        /// <typeparam name="TChild">Child navigation property</typeparam>
        /// <param name="directParentNavigationProp">Direct parent of the included child</param>
        /// <param name="desc">DESC or ASC</param>
        /// <param name="sortOrder"> Which order will be included in orderby (based on position values), set to zero to auto, otherwise positive value.</param>
        /// <param name="prop">property for ordering</param>
        /// <param name="replaceOldSortOrder">Replace on match sort order, if false its appended</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with order by asc/desc</returns>
        public ISpecification<TEntity> OrderBy
            <TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp
            , Expression<Func<TChild, IComparable>> prop
            , bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true)
            where TChild : class
        {
            // A sortOrder of 0 means automatic placement. When replaceOldSortOrder is true, an
            // entry with a matching sort order is replaced; otherwise the new entry is appended.
            return AddAggregateSpecification(this, directParentNavigationProp, prop, desc, sortOrder, replaceOldSortOrder);
        }

        /// <summary>
        /// Order the current query with orderby DESC/ASC
        /// </summary>
        /// <param name="prop">property for ordering</param>
        /// <param name="desc">DESC or ASC</param>
        /// <param name="sortOrder"> Which order will be included in orderby (based on position values), set to zero to auto, otherwise positive value.</param>
        /// <param name="replaceOldSortOrder">Replace on match sort order, if false its appended</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with order by asc/desc</returns>
        public ISpecification<TEntity> OrderBy
            (Expression<Func<TEntity, IComparable>> prop
            , bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true)
        {
            return AddAggregateSpecification(this, null, prop, desc, sortOrder, replaceOldSortOrder);
        }

        /// <summary>
        /// Aggregate sum properties by current grouped entity with sort order properties by given keys
        /// </summary>
        /// <param name="properties">Included filter properties on parent entity</param>
        /// <param name="propertySortOrder">
        /// Sort order for given properties, if not specific and there were specifics, end of the sort order will be 
        /// included with these properties</param>
        /// <param name="includeAllPropsByDefault">
        /// Select true to load even non-included properties, useful to set returned entity easily <br />
        /// Because its default DataLoader cannot detect the entity
        /// and setting including properties automatically, and generating dynamic class is so much overhead
        /// and unefficient.
        /// </param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with sort property order</returns>
        public ISpecification<TEntity> Sum
            (int? propertySortOrder = null, bool includeAllPropsByDefault = false
            , params Expression<Func<TEntity, IComparable>>[] properties)
        {
            // The entity is summed over itself, so no parent navigation is passed.
            return AddComputedSpecification<TEntity>(this, null, propertySortOrder, includeAllPropsByDefault, properties, ComputeType.Sum);
        }

        /// <summary>
        /// Aggregate sum properties by given child in that particular child navigation property
        /// </summary>
        /// <typeparam name="TParent">Parent entity to filter with childs, must have a navigation property to the child</typeparam>
        /// <typeparam name="TChild">Child entities</typeparam>
        /// <param name="parentProp">Parent navigation property to determine which child navigation property to sum aggregation of</param>
        /// <param name="properties">Included filter properties on parent entity</param>
        /// <param name="propertySortOrder">
        /// Sort order for given properties, if not specific and there were specifics, end of the sort order will be 
        /// included with these properties</param>
        /// <param name="includeAllPropsByDefault">
        /// Select true to load even non-included properties, useful to set returned entity easily <br />
        /// Because its default DataLoader cannot detect the entity
        /// and setting including properties automatically, and generating dynamic class is so much overhead
        /// and unefficient.
        /// </param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with sort property order</returns>
        public ISpecification<TEntity> SumChild
            <TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null
            , bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties)
            where TParent : class
            where TChild : class
        {
            // This overload takes a collection navigation, so it goes through
            // AddCollectionSpecification. The single-entity overload goes through
            // AddSelectorSpecification instead.
            return AddCollectionSpecification(this, parentProp, propertySortOrder, includeAllPropsByDefault, properties, ComputeType.Sum);
        }

        /// <summary>
        /// Aggregate sum properties by given child entity property
        /// </summary>
        /// <typeparam name="TParent">Parent entity to filter with childs, must have a navigation property to the child</typeparam>
        /// <typeparam name="TChild">Child entities</typeparam>
        /// <param name="parentProp">Parent navigation property to determine which child navigation property to sum aggregation of</param>
        /// <param name="properties">Included filter properties on parent entity</param>
        /// <param name="propertySortOrder">
        /// Sort order for given properties, if not specific and there were specifics, end of the sort order will be 
        /// included with these properties</param>
        /// <param name="includeAllPropsByDefault">
        /// Select true to load even non-included properties, useful to set returned entity easily <br />
        /// Because its default DataLoader cannot detect the entity
        /// and setting including properties automatically, and generating dynamic class is so much overhead
        /// and unefficient.
        /// </param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/> with sort property order</returns>
        public ISpecification<TEntity> SumChild
            <TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null
            , bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties)
            where TParent : class
            where TChild : class
        {
            return AddSelectorSpecification(this, parentProp, propertySortOrder, includeAllPropsByDefault, properties, ComputeType.Sum);
        }

        /// <summary>
        /// Union the current with appended <see cref="D3Specification{TEntity}"/>
        /// with separated results (union of filters / not including them)
        /// </summary>
        /// <param name="specification">Included query as <see cref="D3Specification{TEntity}"/></param>
        /// <param name="distinguishUnion">Apply distinct union of them</param>
        /// <returns>Same query (<see cref="D3Specification{TEntity}"/>) UNION  specification result</returns>
        public ISpecification<TEntity> Union(ISpecification specification, bool distinguishUnion = false)
        {
            // Anything that is not a D3BaseSpecification, or whose GetSelf returns null, is
            // ignored, and the method returns this instance unchanged.
            var unionSpecif = (specification as D3BaseSpecification)?.GetSelf();
            if (unionSpecif != null)
            {
                // The union is built on a copy with a deep-copied Where part, so this instance is
                // not modified by the union.
                var specif = WithQueryPart(QueryPart.Filter, true);

                // The appended specification is cloned as well, so later changes by the caller to
                // the argument do not affect this union.
                var specifClone = CloneCore(unionSpecif, true);

                //Apply distinction
                specifClone.IsNested = IsNested || distinguishUnion;

                // The flags differ in only two cases. In the first, the union is distinct and this
                // instance is not nested: the existing children are marked nested and the copy is
                // not. In the second, the union is not distinct and this instance is nested: only
                // the copy's own flag is cleared. When the flags are equal, the copy keeps the
                // IsNested value it cloned from this instance.
                if (IsNested != distinguishUnion)
                {
                    if (distinguishUnion)
                    {
                        specif.AllChildSpecs.ForEach(x => x.IsNested = true);
                    }

                    specif.IsNested = false;
                }

                // The clone is appended after the existing child specifications, so union members
                // keep the order in which they were added.
                specif.AllChildSpecs.Add(specifClone);
                return specif;
            }
            return this;
        }

        #region Clone+

        /// <summary>
        /// Creates a copy of this specification with the parts in removePartFilter deep-copied. It
        /// always clones both alias session states, because kind is fixed to 1.
        /// </summary>
        internal override D3CoreSpecification WithQueryPart(QueryPart removePartFilter)
        {

            if (CreateEmptySpecification() is D3CoreSpecification specif)
            {

                CopyStateTo(specif, removePartFilter, 1);
                CopySpecificationState(this, specif, removePartFilter);

                return specif;
            }
            else
            {
                throw ExceptionFactory.CreateNotSupportedException(GetType());
            }

        }

        internal D3Specification<TEntity> WithQueryPart(QueryPart removePartFilter, bool removeAllJoinResultFilter)
        {
            // true maps to kind 1, so both alias states are cloned. false maps to kind 0, so the
            // alias states are left as the new instance created them.
            return WithQueryPartFlag(removePartFilter, removeAllJoinResultFilter ? 1 : 0);
        }

        internal D3Specification<TEntity> WithQueryPartFlag(QueryPart removePartFilter, int kind)
        {
            // Returns null if the copy is not a D3Specification of the same TEntity.
            return ApplyQueryPart(this, removePartFilter, kind) as D3Specification<TEntity>;
        }

        internal D3CoreSpecification CloneCore(D3CoreSpecification spec, bool removeAllJoinResultFilter)
        {
            // Only the Where part is deep-copied here. OrderBy and Select entries stay shared with
            // spec.
            return ApplyQueryPart(spec, QueryPart.Filter, removeAllJoinResultFilter ? 1 : 0);
        }

        internal D3Specification<TIn> CloneAs<TIn>(D3CoreSpecification spec, bool removeAllJoinResultFilter)
            where TIn : class
        {
            // Works like CloneCore, but the result is typed for another entity. It returns null
            // when spec does not produce a D3Specification<TIn>.
            return ApplyQueryPart(spec, QueryPart.Filter, removeAllJoinResultFilter ? 1 : 0) as D3Specification<TIn>;
        }

        #endregion


        #region CloneTo

        /// <summary>
        /// Builds a new specification of spec's runtime type through CreateEmptySpecification, then copies
        /// state with the chosen query parts deep-copied. kind is passed through to CopyStateTo to
        /// select which alias states are cloned.
        /// </summary>
        internal static D3CoreSpecification ApplyQueryPart(D3CoreSpecification spec
            , QueryPart removePartFilter, int kind)
        {
            // The `as` cast gives null if CreateEmptySpecification does not return a D3CoreSpecification,
            // and the next line would then fail. The override of WithQueryPart checks this case
            // and throws a not-supported exception instead.
            var specif = spec.CreateEmptySpecification() as D3CoreSpecification;

            spec.CopyStateTo(specif, removePartFilter, kind);
            CopySpecificationState(spec, specif, removePartFilter);

            return specif;
        }

        private void ReapplyQueryPart(QueryPart removePartFilter, bool removeAllJoinResultFilter)
        {
            // Runs the static state copy and CopyStateTo on this same instance in place. This
            // relies on the self-copy guards in CopyStateTo. Note the order here is the reverse of
            // ApplyQueryPart, which calls CopyStateTo first.
            CopySpecificationState(this, this, removePartFilter);
            CopyStateTo(this, removePartFilter, removeAllJoinResultFilter ? 1 : 0);
        }

        /// <summary>
        /// Copies this specification's state into spec, deep-copying each query part whose flag is
        /// set in removePartFilter and sharing the rest by reference. With kind 0 the alias session
        /// states are not touched, with -1 only ChildAliasInfo is cloned, and with any other value
        /// both RootAliasInfo and ChildAliasInfo are cloned. spec may be this instance, as in
        /// ReapplyQueryPart.
        /// </summary>
        internal override void CopyStateTo(D3CoreSpecification spec, QueryPart removePartFilter, int kind)
        {

            #region AliasInfo

            if (kind != 0)
            {
                if (kind != -1)
                    spec.RootAliasInfo = (SessionState)RootAliasInfo.Clone();

                spec.ChildAliasInfo = (SessionState)ChildAliasInfo.Clone();
            }

            #endregion

            //Filter that part
            if ((removePartFilter & QueryPart.Filter) == QueryPart.Filter)
            {
                var aggregatedConextCloned = AggregateContexts;

                // When copying onto itself, the source dictionary is the same object as the
                // target, so clearing it first would lose every entry. A separate copy is taken to
                // iterate over instead.
                if (ReferenceEquals(spec, this))
                {
                    //Copy before clearing to not clear origin
                    aggregatedConextCloned = new();
                    CollectionExtensions2.MergeDictionary(aggregatedConextCloned, AggregateContexts);

                }

                // The target's dictionary is cleared rather than replaced. When spec is a fresh
                // instance, this relies on it already owning a dictionary that is not shared with
                // this one.
                spec.AggregateContexts.Clear();

                // New collections are created so later additions to the clone do not show up in
                // the source, and the other way round.
                spec.SelectedKeys = new(SelectedKeys);
                spec.PropertySet = new(PropertySet);

                foreach (var context in aggregatedConextCloned)
                {
                    // Each aggregate context is cloned on its own, so the key set is copied and
                    // each value is deep-copied.
                    spec.AggregateContexts
                        .Add(context.Key, CloneAggregateContext(context.Value));
                }
            }
            else
            {
                // The Where part was not selected, so the clone shares these instances with the
                // source. A filter added later through either specification is visible to both.
                spec.AggregateContexts = AggregateContexts;
                spec.SelectedKeys = SelectedKeys;
                spec.PropertySet = PropertySet;
            }

            #region OrderBy

            // The OrderBy part follows the same rule as Where: a deep copy when its flag is set,
            // otherwise a shared reference.
            if ((removePartFilter & QueryPart.Sort) == QueryPart.Sort)
            {
                var orderByCloned = FilterEntries;

                // The self-copy guard is needed for the same reason as for AggregateContexts.
                if (ReferenceEquals(spec, this))
                {
                    //Copy before clearing to not clear origin
                    orderByCloned = new();
                    CollectionExtensions2.MergeDictionary(orderByCloned, FilterEntries);

                }

                spec.FilterEntries.Clear();

                foreach (var context in orderByCloned)
                {

                    spec.FilterEntries.Add(context.Key, CloneTreeNode(context.Value));
                }
            }
            else
            {
                spec.FilterEntries = FilterEntries;
            }

            #endregion

            #region Select

            // Select covers OrderedGroups and UsedAliases, so aliases stay consistent with the
            // computed items that use them.
            if ((removePartFilter & QueryPart.Select) == QueryPart.Select)
            {
                var aggregateFilterContainerCloned = OrderedGroups;

                // The self-copy guard is needed for the same reason as for AggregateContexts.
                if (ReferenceEquals(spec, this))
                {
                    //Copy before clearing to not clear origin
                    aggregateFilterContainerCloned = new();
                    CollectionExtensions2.MergeDictionary(aggregateFilterContainerCloned, OrderedGroups);

                }

                spec.OrderedGroups.Clear();

                foreach (var container in aggregateFilterContainerCloned)
                {
                    // Each group gets a new list of cloned nodes, so appending to a group in the
                    // clone leaves the source's list unchanged.
                    var cloneFilters = new List<ComputedItem>();

                    foreach (var filter in container.Value)
                    {
                        cloneFilters.Add(CloneAggregateNode(filter));
                    }
                    spec.OrderedGroups.Add(container.Key, cloneFilters);
                }

                // UsedAliases is copied only together with OrderedGroups. A shared alias set over
                // separate groups, or the reverse, would let the two specifications see each
                // other's aliases.
                spec.UsedAliases = new(UsedAliases);
            }
            else
            {
                spec.OrderedGroups = OrderedGroups;
                spec.UsedAliases = UsedAliases;
            }
            #endregion
        }

        #endregion
    }
}
