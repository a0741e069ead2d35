using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PELRANOR.D3ORM.Common.Abstract
{
    /// <summary>
    /// Every builder method returns ISpecification&lt;TEntity&gt;, so calls can be chained on one
    /// filter. AsDTO is the exception: it returns a specification of the DTO type, so calls after
    /// it are typed against TDTO. And, Or, In, NotIn and Union take the non-generic ISpecification
    /// base, so a specification of another entity type can be nested or combined here.
    /// </summary>
    public interface ISpecification<TEntity> : ISpecification where TEntity : class
    {
        /// <summary>
        /// Read-only in this contract; no builder method here sets it.
        /// </summary>
        bool PreBuilt { get; }

        /// <summary>
        /// Creates a grouped AND relation within brackets within existing brackets. (A and B) and (C) becomes ((a and b) and (c)).
        /// </summary>
        ISpecification<TEntity> And(ISpecification specification);

        /// <summary>
        /// Maps entity properties to DTO properties, optional (additional) combination of aggregation properties, etc.
        /// </summary>
        ISpecification<TDTO> AsDTO<TDTO>(params Tuple<Expression<Func<TEntity, object>>, Expression<Func<TDTO, object>>>[] props) where TDTO : class;

        /// <summary>
        /// Computes the average of the given properties.
        /// </summary>
        ISpecification<TEntity> Avg(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties);

        /// <summary>
        /// Computes the average of the given properties of a child navigation parent property,
        /// with the sorting order and whether all properties should be included by default/explicitly.
        /// </summary>
        ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Computes the average of the given properties of a child collection navigation.
        /// </summary>
        ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Adds a comparison parameter between <paramref name="prop"/> and <paramref name="value"/> with comparison type <paramref name="op"/>, optionally grouped within brackets (applies by default when OR operation is used).
        /// </summary>
        ISpecification<TEntity> Compare<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, ComparisonOp op, TProp value, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1) where TChild : class;

        /// <summary>
        /// Adds a comparison parameter between <paramref name="prop"/> and <paramref name="value"/> with comparison type <paramref name="op"/>, optionally grouped within brackets (applies by default when OR operation is used).
        /// </summary>
        ISpecification<TEntity> Compare<TProp>(Expression<Func<TEntity, TProp>> prop, ComparisonOp op, TProp value, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1);

        /// <summary>
        /// Adds a placeholder comparison (index maps to the format argument at <paramref name="placeholderIdx"/>) with <paramref name="prop"/> property with comparison type <paramref name="op"/>, optionally grouped within brackets (applies by default when OR operation is used).
        /// </summary>
        ISpecification<TEntity> CompareFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, ComparisonOp op, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND) where TChild : class;

        /// <summary>
        /// Adds a placeholder comparison (index maps to the format argument at <paramref name="placeholderIdx"/>) with a comparison type <paramref name="op"/>, optionally grouped within brackets (applies by default when OR operation is used).
        /// </summary>
        ISpecification<TEntity> CompareFormat(Expression<Func<TEntity, IComparable>> prop, ComparisonOp op, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND);

        /// <summary>
        /// Counts the given properties.
        /// </summary>
        ISpecification<TEntity> Count(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties);

        /// <summary>
        /// Counts the given properties of a child navigation parent property,
        /// with the sorting order and whether all properties should be included by default/explicitly.
        /// </summary>
        ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Counts the given properties of a child collection navigation.
        /// </summary>
        ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Applies COUNT(*) to all rows.
        /// </summary>
        ISpecification<TEntity> CountRows();

        /// <summary>
        /// Applies a custom aggregation function to the entity. SQL uniqueness is ensured by <paramref name="operationCustomName"/> being included within the applied operations.
        /// </summary>
        ISpecification<TEntity> CustomAggFunc(string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable? constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false);

        /// <summary>
        /// Applies a custom aggregation function to the entity and its child navigation (selected with <paramref name="parentProp"/> expression). SQL uniqueness is ensured by <paramref name="operationCustomName"/> being included within the applied operations.
        /// </summary>
        ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable? constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false) where TParent : class where TChild : class;

        /// <summary>
        /// Applies a custom aggregation function to the entity and related child collection navigation. SQL uniqueness is ensured by <paramref name="operationCustomName"/> being included within the applied operations.
        /// </summary>
        ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable? constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false) where TParent : class where TChild : class;

        /// <summary>
        /// Property name masks which you want the select result to exclude in this specification. These can contain * wildcard symbols.
        /// </summary>
        ISpecification<TEntity> ExcludeSelectPropMasks(params string[] excludePropNamePatterns);

        /// <summary>
        /// SQL IN (<paramref name="specification"/>) or respectively within brackets whether OR operation was used. The filter is anchored to the specification entity table.
        /// </summary>
        ISpecification<TEntity> In(Expression<Func<TEntity, IComparable>> leftSideFilterProp, ISpecification specification, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1);

        /// <summary>
        /// SQL IN (<paramref name="specification"/>) or respectively within brackets whether OR operation was used.
        /// </summary>
        ISpecification<TEntity> In(ISpecification specification, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1);

        /// <summary>
        /// SQL IN (<paramref name="array"/>) or respectively within brackets whether OR operation was used. The filter is anchored to the specified child table (<paramref name="directParentNavigationProp"/>).
        /// </summary>
        ISpecification<TEntity> In<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.AND) where TChild : class;

        /// <summary>
        /// SQL IN (<paramref name="array"/>) or respectively within brackets whether OR operation was used.The filter is anchored to the specification entity table.
        /// </summary>
        ISpecification<TEntity> In<TProp>(Expression<Func<TEntity, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.AND);

        /// <summary>
        /// Properties which you want the select result to include in this specification, ignoring all other selected properties.
        /// </summary>
        ISpecification<TEntity> IncludeSelectProps<TAgg>(params Expression<Func<TAgg, object>>[] includeProps) where TAgg : class; // only works on agg properties added in this logic

        /// <summary>
        /// SQL IN (X, Y, Z) where unnamed placeholders content is set as a part of the result set specification.
        /// </summary>
        ISpecification<TEntity> InFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND) where TChild : class;

        /// <summary>
        /// SQL IN (X, Y, Z) where unnamed placeholders content is set as a part of the result set specification.
        /// </summary>
        ISpecification<TEntity> InFormat(Expression<Func<TEntity, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND);

        /// <summary>
        /// Computes the maximum of the given properties.
        /// </summary>
        ISpecification<TEntity> Max(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties);

        /// <summary>
        /// Computes the maximum of the given properties of a child navigation parent property.
        /// </summary>
        ISpecification<TEntity> MaxChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Computes the maximum of the given properties of a child collection navigation.
        /// </summary>
        ISpecification<TEntity> MaxChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Computes the minimum of the given properties.
        /// </summary>
        ISpecification<TEntity> Min(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties);

        /// <summary>
        /// Computes the minimum of the given properties of a child navigation parent property.
        /// </summary>
        ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Computes the minimum of the given properties of a child collection navigation.
        /// </summary>
        ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties)  where TParent : class where TChild : class;

        /// <summary>
        /// SQL NOT (X) with whatever filtering conditions you have added either before or after calling this method, within brackets.
        /// </summary>
        ISpecification<TEntity> Not();

        /// <summary>
        /// SQL NOT IN (<paramref name="specification"/>) or respectively within brackets whether OR operation was used. The filter is anchored to the specification entity table.
        /// </summary>
        ISpecification<TEntity> NotIn(Expression<Func<TEntity, IComparable>> leftSideFilterProp, ISpecification specification, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1);

        /// <summary>
        /// SQL NOT IN (<paramref name="specification"/>) or respectively within brackets whether OR operation was used.
        /// </summary>
        ISpecification<TEntity> NotIn(ISpecification specification, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1);

        /// <summary>
        /// SQL NOT IN (<paramref name="array"/>) or respectively within brackets whether OR operation was used. The filter is anchored to the specified child table (<paramref name="directParentNavigationProp"/>).
        /// </summary>
        ISpecification<TEntity> NotIn<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.AND) where TChild : class;

        /// <summary>
        /// SQL NOT IN (<paramref name="array"/>) or respectively within brackets whether OR operation was used.The filter is anchored to the specification entity table.
        /// </summary>
        ISpecification<TEntity> NotIn<TProp>(Expression<Func<TEntity, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.AND);

        /// <summary>
        /// SQL NOT IN (X, Y, Z) where unnamed placeholders content is set as a part of the result set specification.
        /// </summary>
        ISpecification<TEntity> NotInFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND) where TChild : class;

        /// <summary>
        /// SQL NOT IN (X, Y, Z) where unnamed placeholders content is set as a part of the result set specification.
        /// </summary>
        ISpecification<TEntity> NotInFormat(Expression<Func<TEntity, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.AND);

        /// <summary>
        /// Creates a grouped OR relation within brackets within existing brackets. (A and B) or (C) becomes ((a and b) or (c)).
        /// </summary>
        ISpecification<TEntity> Or(ISpecification specification);

        /// <summary>
        /// Applies <paramref name="sortOrder"/> to a property <paramref name="prop"/> as either DESCENDING (<paramref name="desc"/> = true) or ASCENDING (<paramref name="desc"/> = false), optionally replacing previously applied sorting order (<paramref name="replaceOldSortOrder"/> = true) or taking over and adding to the existing list.
        /// </summary>
        ISpecification<TEntity> OrderBy(Expression<Func<TEntity, IComparable>> prop, bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true);

        /// <summary>
        /// Applies <paramref name="sortOrder"/> to a property <paramref name="prop"/> in a given child navigation parent <paramref name="directParentNavigationProp"/> as either DESCENDING (<paramref name="desc"/> = true) or ASCENDING (<paramref name="desc"/> = false), optionally replacing previously applied sorting order (<paramref name="replaceOldSortOrder"/> = true) or taking over and adding to the existing list.
        /// </summary>
        ISpecification<TEntity> OrderBy<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true) where TChild : class;

        /// <summary>
        /// Computes the sum of the given properties.
        /// </summary>
        ISpecification<TEntity> Sum(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties);

        /// <summary>
        /// Computes the sum of the given properties of a child navigation parent property,
        /// with the sorting order and whether all properties should be included by default/explicitly.
        /// </summary>
        ISpecification<TEntity> SumChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Computes the sum of the given properties of a child collection navigation.
        /// </summary>
        ISpecification<TEntity> SumChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class;

        /// <summary>
        /// Joins this given specification result with <paramref name="specification"/> result.
        /// </summary>
        /// <param name="specification">Specification result which is added to create a union.</param>
        ISpecification<TEntity> Union(ISpecification specification, bool distinguishUnion = false);
    }

    /// <summary>
    /// Logical operation type to apply between SQL commands.
    /// </summary>
    public enum LogicalOp
    {
        /// <summary>
        /// NONE is zero, so default(LogicalOp) and an uninitialised field both read as NONE. Every
        /// other member is a single distinct bit: AND = 32, OR = 64, DuplicitAnd = 128, DuplicitOr
        /// = 256. Values can therefore be combined and tested with bitwise operators without
        /// clashing, and bits 0 to 4 are never used by this enum. The enum has no [Flags]
        /// attribute, so a combined value prints as a number rather than a list of names. Changing
        /// a value changes any stored or persisted integer, and reusing a bit makes two members
        /// indistinguishable in a mask.
        /// </summary>
        NONE = 0,
        AND = 1 << 5,
        OR = 1 << 6,
        DuplicitAnd = 1 << 7,
        DuplicitOr = 1 << 8
    }
}
