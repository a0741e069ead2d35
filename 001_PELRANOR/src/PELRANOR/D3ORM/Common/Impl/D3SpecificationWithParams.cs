/*
 * Wraps an existing typed query specification so that it carries a parameter set. The constructor
 * unwraps whatever specification it is given down to its underlying D3Specification<TEntity>.
 * Every property and builder method then forwards to that one inner object. Property setters write
 * through, so the wrapper holds no query state of its own beyond what its base type keeps, such as
 * the Parameters dictionary. That dictionary is used only when SQL is generated, where BuildSQL
 * and BuildSqlAdapter hand it to the inner specification's BuildSqlAdapter.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl;

/// <summary>
/// TEntity must be a reference type, matching the constraint of the inner
/// D3Specification&lt;TEntity&gt;. Filter, aggregate, ordering and helper members all delegate,
/// while the Parameters read at build time come from the D3SpecificationWithParams base.
/// </summary>
public class D3SpecificationWithParams<TEntity> : D3SpecificationWithParams,
    ISpecification<TEntity>, ISpecificationWithParams<TEntity> where TEntity : class
{
    /// <summary>
    /// Set once in the constructor and never replaced, so the wrapper is tied to a single inner
    /// specification for its whole life. It is null when the constructor's argument cannot be
    /// unwrapped to a D3Specification&lt;TEntity&gt;, and each member below that reads it then
    /// throws a NullReferenceException.
    /// </summary>
    private readonly D3Specification<TEntity> innerSpecification;

    /// <summary>
    /// Every member goes through this accessor instead of the field, so all delegation reads from
    /// one place.
    /// </summary>
    private D3Specification<TEntity> InnerSpecification { get => innerSpecification; }
    /// <summary>
    /// The getter and setter both use the inner specification's DtoType. A value set here is what
    /// the inner specification reports, and any other wrapper built over the same inner
    /// specification sees it as well.
    /// </summary>
    public override Type DtoType {
        get => InnerSpecification.DtoType;
        set => InnerSpecification.DtoType = value;
    }

    /// <summary>
    /// Accepts any ISpecification&lt;TEntity&gt;, not only a plain D3Specification&lt;TEntity&gt;.
    /// </summary>
    public D3SpecificationWithParams(ISpecification<TEntity> Specification)
    {
        // The argument is cast to D3BaseSpecification, asked for GetSelf, and that result is cast
        // to D3Specification<TEntity>. This class's own GetSelf returns its inner specification,
        // so wrapping an existing wrapper reaches the same underlying specification rather than
        // nesting wrappers. Both casts use "as" and the call uses "?.", so a null argument or a
        // specification of another kind leaves the field null without an exception here. The
        // failure shows up at the first member access.
        innerSpecification = (Specification as D3BaseSpecification)?.GetSelf() as D3Specification<TEntity>;
    }

    /// <summary>
    /// Read-only view of the inner specification's flag; this wrapper offers no setter for it.
    /// </summary>
    public bool PreBuilt { get => InnerSpecification.PreBuilt; }

    /// <summary>
    /// Get-only; it reports the entity type of the inner specification.
    /// </summary>
    public override Type EntityType { get => InnerSpecification.EntityType; }

    /// <summary>
    /// This property and those below it are stored only on the inner specification. The wrapper
    /// keeps no copy, so a read returns the inner value at the moment of the call.
    /// </summary>
    public override int InnerContextId { get => InnerSpecification.InnerContextId; set => InnerSpecification.InnerContextId = value; }

    /// <summary>
    /// The internal setter means only code in this assembly can attach a context through the
    /// wrapper. The value is stored on the inner specification.
    /// </summary>
    public override D3BaseContext D3Context { get => InnerSpecification.D3Context; internal set => InnerSpecification.D3Context = value; }

    /// <summary>
    /// Changing the flag here changes it on the same inner object that BuildSqlAdapter later builds
    /// from.
    /// </summary>
    public override bool CountRowsOnly { get => InnerSpecification.CountRowsOnly; set => InnerSpecification.CountRowsOnly = value; }

    /// <summary>
    /// The PropertyInfo is passed through unchanged, null included, and held by the inner
    /// specification.
    /// </summary>
    public override PropertyInfo ParentPropToIncludeOnly { 
        get => InnerSpecification.ParentPropToIncludeOnly;
        set => InnerSpecification.ParentPropToIncludeOnly = value;
    }

    public override PropertyInfo SelectIdPropOnly { 
        get => InnerSpecification.SelectIdPropOnly; 
        set => InnerSpecification.SelectIdPropOnly = value;
    }

    public override bool ThrowExceptionIfEmptyFilter {
        get => InnerSpecification.ThrowExceptionIfEmptyFilter;
        set => InnerSpecification.ThrowExceptionIfEmptyFilter = value;
    }

    /// <summary>
    /// Returns the inner specification, not this object. The constructor relies on this when it
    /// unwraps its argument. A caller that uses the returned object directly leaves this wrapper,
    /// so this class's fallback to Parameters in BuildSqlAdapter no longer applies.
    /// </summary>
    public override D3CoreSpecification GetSelf()
    {
        return InnerSpecification;
    }

    /// <summary>
    /// Builder methods from here on forward their arguments unchanged and return what the inner
    /// specification returns, not this wrapper. A chain continued on the returned object no longer
    /// passes through this class's BuildSQL or BuildSqlAdapter.
    /// </summary>
    public ISpecification<TEntity> And(ISpecification specification)
    {
        return InnerSpecification.And(specification);
    }

    /// <summary>
    /// The result is typed on TDTO. Each tuple pairs an entity member with a DTO member, and the
    /// whole params array goes across in one call.
    /// </summary>
    public ISpecification<TDTO> AsDTO<TDTO>(params Tuple<Expression<Func<TEntity, object>>, Expression<Func<TDTO, object>>>[] props) where TDTO : class
    {
        return InnerSpecification.AsDTO<TDTO>(props);
    }

    /// <summary>
    /// The params array may be empty; the inner specification's handling of zero properties applies
    /// unchanged.
    /// </summary>
    public ISpecification<TEntity> Avg(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties)
    {
        return InnerSpecification.Avg(propertySortOrder, includeAllPropsByDefault, properties);
    }

    /// <summary>
    /// The two child overloads differ only in whether parentProp selects a single TChild or an
    /// IEnumerable&lt;TChild&gt;. Overload resolution picks one from the lambda's return type, and
    /// each forwards to the matching inner overload.
    /// </summary>
    public ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.AvgChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.AvgChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    /// <summary>
    /// Optional parameter defaults are bound at the call site from the type the caller uses. A call
    /// made through this class therefore gets LogicalOp.NONE and -1 from these declarations, and a
    /// changed default on the inner method does not affect such calls.
    /// </summary>
    public ISpecification<TEntity> Compare<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, ComparisonOp op, TProp value, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1) where TChild : class
    {
        return InnerSpecification.Compare(directParentNavigationProp, prop, op, value, appendWithOp, innerContextId);
    }

    public ISpecification<TEntity> Compare<TProp>(Expression<Func<TEntity, TProp>> prop, ComparisonOp op, TProp value, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1)
    {
        return InnerSpecification.Compare(prop, op, value, appendWithOp, innerContextId);
    }

    /// <summary>
    /// The Format variants take a placeholder index in place of a value, so this call itself
    /// carries no comparison value.
    /// </summary>
    public ISpecification<TEntity> CompareFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, ComparisonOp op, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE) where TChild : class
    {
        return InnerSpecification.CompareFormat(directParentNavigationProp, prop, op, placeholderIdx, appendWithOp);
    }

    public ISpecification<TEntity> CompareFormat(Expression<Func<TEntity, IComparable>> prop, ComparisonOp op, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE)
    {
        return InnerSpecification.CompareFormat(prop, op, placeholderIdx, appendWithOp);
    }

    public ISpecification<TEntity> Count(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties)
    {
        return InnerSpecification.Count(propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.CountChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.CountChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> CountRows()
    {
        return InnerSpecification.CountRows();
    }

    /// <summary>
    /// All eighteen arguments are forwarded positionally in declaration order. Several neighbouring
    /// parameters share a type, so reordering either this signature or the inner one alone would
    /// swap values silently instead of failing to compile.
    /// </summary>
    public ISpecification<TEntity> CustomAggFunc(string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false)
    {
        return InnerSpecification.CustomAggFunc(operationCustomName, computedResultProjection, prop1, op1, prop2, caseWhen1or2ThenResult, caseWhen1or2ElseResult, op2, placeParentheses, prop3, op3, prop4, caseWhen3or4ThenResult, caseWhen3or4ElseResult, constantOp, constantOrPlaceholder, propertySortOrder, includeAllPropsByDefault);
    }

    /// <summary>
    /// The property expressions in both child overloads are typed on TEntity, and only parentProp
    /// refers to the child type. All of them are passed on unchanged.
    /// </summary>
    public ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false) where TParent : class where TChild : class
    {
        return InnerSpecification.CustomChildAggFunc(parentProp, operationCustomName, computedResultProjection, prop1, op1, prop2, caseWhen1or2ThenResult, caseWhen1or2ElseResult, op2, placeParentheses, prop3, op3, prop4, caseWhen3or4ThenResult, caseWhen3or4ElseResult, constantOp, constantOrPlaceholder, propertySortOrder, includeAllPropsByDefault);
    }

    public ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, string operationCustomName, ComputeType computedResultProjection, Expression<Func<TEntity, IComparable>> prop1, CrossColumnOp? op1 = null, Expression<Func<TEntity, IComparable>> prop2 = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null, CrossColumnOp op2 = CrossColumnOp.DiffOrNone, bool placeParentheses = false, Expression<Func<TEntity, IComparable>> prop3 = null, CrossColumnOp op3 = CrossColumnOp.DiffOrNone, Expression<Func<TEntity, IComparable>> prop4 = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null, Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null, CrossColumnOp constantOp = CrossColumnOp.DiffOrNone, IComparable constantOrPlaceholder = null, int? propertySortOrder = null, bool includeAllPropsByDefault = false) where TParent : class where TChild : class
    {
        return InnerSpecification.CustomChildAggFunc(parentProp, operationCustomName, computedResultProjection, prop1, op1, prop2, caseWhen1or2ThenResult, caseWhen1or2ElseResult, op2, placeParentheses, prop3, op3, prop4, caseWhen3or4ThenResult, caseWhen3or4ElseResult, constantOp, constantOrPlaceholder, propertySortOrder, includeAllPropsByDefault);
    }

    /// <summary>
    /// Patterns are plain strings rather than expressions, so a misspelled pattern is not caught at
    /// compile time.
    /// </summary>
    public ISpecification<TEntity> ExcludeSelectPropMasks(params string[] excludePropNamePatterns)
    {
        return InnerSpecification.ExcludeSelectPropMasks(excludePropNamePatterns);
    }

    /// <summary>
    /// The given specification is passed through as-is, together with the optional append operator
    /// and context id.
    /// </summary>
    public ISpecification<TEntity> In(Expression<Func<TEntity, IComparable>> directIdefProp, ISpecification specification, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1)
    {
        return InnerSpecification.In(directIdefProp, specification, appendWithOp, innerContextId);
    }

    public ISpecification<TEntity> In(ISpecification specification, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1)
    {
        return InnerSpecification.In(specification, appendWithOp, innerContextId);
    }

    public ISpecification<TEntity> In<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.NONE) where TChild : class
    {
        return InnerSpecification.In(directParentNavigationProp, prop, array, appendWithOp);
    }

    /// <summary>
    /// Unlike the navigation overload above, this overload gives appendWithOp no default, so
    /// callers must pass it explicitly.
    /// </summary>
    public ISpecification<TEntity> In<TProp>(Expression<Func<TEntity, TProp>> prop, TProp[] array, LogicalOp appendWithOp)
    {
        return InnerSpecification.In(prop, array, appendWithOp);
    }

    /// <summary>
    /// TAgg is given by the caller or inferred from the lambdas and is not tied to TEntity.
    /// </summary>
    public ISpecification<TEntity> IncludeSelectProps<TAgg>(params Expression<Func<TAgg, object>>[] includeProps) where TAgg : class
    {
        return InnerSpecification.IncludeSelectProps(includeProps);
    }

    public ISpecification<TEntity> InFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE) where TChild : class
    {
        return InnerSpecification.InFormat(directParentNavigationProp, prop, placeholderIdx, appendWithOp);
    }

    public ISpecification<TEntity> InFormat(Expression<Func<TEntity, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE)
    {
        return InnerSpecification.InFormat(prop, placeholderIdx, appendWithOp);
    }

    public ISpecification<TEntity> Max(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties)
    {
        return InnerSpecification.Max(propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> MaxChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.MaxChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> MaxChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.MaxChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> Min(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties)
    {
        return InnerSpecification.Min(propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.MinChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.MinChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    /// <summary>
    /// Takes no arguments and acts on the inner specification's current state; the wrapper records
    /// nothing about it.
    /// </summary>
    public ISpecification<TEntity> Not()
    {
        return InnerSpecification.Not();
    }

    public ISpecification<TEntity> NotIn(Expression<Func<TEntity, IComparable>> directIdefProp, ISpecification specification, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1)
    {
        return InnerSpecification.NotIn(directIdefProp, specification, appendWithOp, innerContextId);
    }

    public ISpecification<TEntity> NotIn(ISpecification specification, LogicalOp appendWithOp = LogicalOp.NONE, int innerContextId = -1)
    {
        return InnerSpecification.NotIn(specification, appendWithOp, innerContextId);
    }

    public ISpecification<TEntity> NotIn<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, TProp>> prop, TProp[] array, LogicalOp appendWithOp = LogicalOp.NONE) where TChild : class
    {
        return InnerSpecification.NotIn(directParentNavigationProp, prop, array, appendWithOp);
    }

    public ISpecification<TEntity> NotIn<TProp>(Expression<Func<TEntity, TProp>> prop, TProp[] array, LogicalOp appendWithOp)
    {
        return InnerSpecification.NotIn(prop, array, appendWithOp);
    }

    public ISpecification<TEntity> NotInFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE) where TChild : class
    {
        return InnerSpecification.NotInFormat(directParentNavigationProp, prop, placeholderIdx, appendWithOp);
    }

    public ISpecification<TEntity> NotInFormat(Expression<Func<TEntity, IComparable>> prop, int placeholderIdx, LogicalOp appendWithOp = LogicalOp.NONE)
    {
        return InnerSpecification.NotInFormat(prop, placeholderIdx, appendWithOp);
    }

    /// <summary>
    /// And and Or accept the untyped ISpecification, so a specification of another entity type
    /// compiles here. Any check on it happens inside the inner specification.
    /// </summary>
    public ISpecification<TEntity> Or(ISpecification specification)
    {
        return InnerSpecification.Or(specification);
    }

    /// <summary>
    /// sortOrder is unsigned, so a negative position cannot be passed. desc, sortOrder and
    /// replaceOldSortOrder are forwarded as given.
    /// </summary>
    public ISpecification<TEntity> OrderBy<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp, Expression<Func<TChild, IComparable>> prop, bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true) where TChild : class
    {
        return InnerSpecification.OrderBy(directParentNavigationProp, prop, desc, sortOrder, replaceOldSortOrder);
    }

    public ISpecification<TEntity> OrderBy(Expression<Func<TEntity, IComparable>> prop, bool desc = false, uint sortOrder = 0, bool replaceOldSortOrder = true)
    {
        return InnerSpecification.OrderBy(prop, desc, sortOrder, replaceOldSortOrder);
    }

    public ISpecification<TEntity> Sum(int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TEntity, IComparable>>[] properties)
    {
        return InnerSpecification.Sum(propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> SumChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.SumChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    public ISpecification<TEntity> SumChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, int? propertySortOrder = null, bool includeAllPropsByDefault = false, params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    {
        return InnerSpecification.SumChild(parentProp, propertySortOrder, includeAllPropsByDefault, properties);
    }

    /// <summary>
    /// distinguishUnion defaults to false for calls made through this class.
    /// </summary>
    public ISpecification<TEntity> Union(ISpecification specification, bool distinguishUnion = false)
    {
        return InnerSpecification.Union(specification, distinguishUnion);
    }

    /// <summary>
    /// The helper overrides forward the caller's d3Context and join flags to the inner
    /// specification. The new specification is therefore created by the inner object, not by this
    /// wrapper.
    /// </summary>
    public override ISpecification<TClass> HelperCreateNew<TClass>(ID3Context d3Context, bool forceInnerJoin = false, bool forceLeftJoin = false)
    {
        return InnerSpecification.HelperCreateNew<TClass>(d3Context, forceInnerJoin, forceLeftJoin);
    }

    public override ISpecification<TClass> HelperCreateNew<TParent, TClass>(ID3Context d3Context, Expression<Func<TParent, TClass>> propToIncludeOnly, bool forceInnerJoin = false, bool forceLeftJoin = false)
    {
        return InnerSpecification.HelperCreateNew(d3Context, propToIncludeOnly, forceInnerJoin, forceLeftJoin);
    }

    /// <summary>
    /// "that" is passed through unchanged and may be a different specification from the inner one.
    /// </summary>
    public override ISpecification<TClass> HelperRemoveFilterItems<TClass, THolder>(ISpecification<TClass> that, Expression<Func<THolder, IComparable>> filterProp)
    {
        return InnerSpecification.HelperRemoveFilterItems(that, filterProp);
    }

    public override ISpecification<TClass> HelperRemoveSortItem<TClass, THolder>(ISpecification<TClass> that, Expression<Func<THolder, IComparable>> sortProp)
    {
        return InnerSpecification.HelperRemoveSortItem(that, sortProp);
    }

    /// <summary>
    /// Internal hook that returns whatever the inner specification returns for the query part. The
    /// result is typed as D3BaseSpecification and is not this wrapper.
    /// </summary>
    internal override D3BaseSpecification WithQueryPart(QueryPart queryPart)
    {
        return InnerSpecification.WithQueryPart(queryPart);
    }

    /// <summary>
    /// Builds from the inner specification using this wrapper's Parameters and returns only the
    /// FullSQL text; the adapter itself is not handed to the caller.
    /// </summary>
    public string BuildSQL(bool useSkipAndTake, bool minimized)
    {
        return InnerSpecification.BuildSqlAdapter(useSkipAndTake, minimized, Parameters).FullSQL;
    }

    /// <summary>
    /// Entry point when SQL is built through the base type. A non-null dictionary replaces
    /// Parameters entirely rather than being merged with it, and only null falls back. For example,
    /// passing an empty dictionary sends that empty dictionary to the inner build, while passing
    /// null sends this wrapper's Parameters.
    /// </summary>
    internal override D3SQLAdapter BuildSqlAdapter(bool useSkipAndTake, bool minimized, IDictionary<int, object> parameters)
    {
        return InnerSpecification.BuildSqlAdapter(useSkipAndTake, minimized, parameters ?? Parameters);
    }

    /// <summary>
    /// Pre-building changes the inner specification's state. PreBuilt and GetSelf read that same
    /// object, so the wrapper reflects the result without copying anything.
    /// </summary>
    public override void PreBuild()
    {
        InnerSpecification.PreBuild();
    }
}
