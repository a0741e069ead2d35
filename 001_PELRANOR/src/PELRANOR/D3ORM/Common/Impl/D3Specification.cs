using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;
using System.Linq.Expressions;

namespace PELRANOR.D3ORM.Common.Impl;

/// <summary>
/// Primary flow for building a standard/agregate/DTO projection query.
/// </summary>
public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>
    where TEntity : class
{
    #region Properties, constructors, low-level utilities
    private readonly Random random = new();

    /// <summary>
    /// Default Seek Criteria Op.
    /// </summary>
    private static LogicalOp DefaultLogicalOp => defaultLogicalOp;

    /// <summary>
    /// Creates a specification bound to the given D3-ORM context.
    /// </summary>
    /// <param name="D3Context">D3-ORM Context instance</param>
    public  D3Specification(ID3Context D3Context
                          ) : this(D3Context, 
                                   false, false) {}

    /// <summary>
    /// Creates a specification bound to the given D3-ORM context, with the root aggregate of
    /// <typeparamref name="TEntity"/> registered under the root tree key.
    /// </summary>
    /// <param name="D3Context">D3-ORM Context instance</param>
    /// <param name="forceInnerJoin">Forces an inner join for the root aggregate</param>
    /// <param name="forceLeftJoin">Forces a left join for the root aggregate</param>
    public  D3Specification(ID3Context D3Context,
                            bool forceInnerJoin, bool forceLeftJoin) : base((D3BaseContext)D3Context)
    {
        EntityType = typeof(TEntity);
        AddAggregates(forceInnerJoin, forceLeftJoin);
    }

    /// <summary>
    /// Creates an empty specification of the same kind for <paramref name="EntityType"/>; used by
    /// CreateEmptySpecification before the state of the source specification is copied in.
    /// </summary>
    public  D3Specification(ID3Context D3Context, Type EntityType,
                            bool forceInnerJoin, bool forceLeftJoin) : this(D3Context,
                                   forceInnerJoin, forceLeftJoin)
    {
        this.EntityType = EntityType;
    }



    /// <summary>
    /// Copies the state of <paramref name="D3CoreSpecification"/> and sets <paramref name="DtoType"/>.
    /// </summary>
    private D3Specification(D3CoreSpecification D3CoreSpecification, 
                            Type DtoType) : base(D3CoreSpecification.D3Context)
    {
        #pragma warning disable CS8601 // Possible null reference assignment.

        // The copy-constructor rule. Every setting except QueryPart comes from the source
        // specification, so the new DTO specification keeps its filters, joins, aliases,
        // aggregates and flags. A property added to D3CoreSpecification must be added to this
        // list, or DTO projections will silently lose it.
        D3Context              = D3CoreSpecification.D3Context;
        AggregateContexts      = D3CoreSpecification.AggregateContexts;
        AliasByName            = D3CoreSpecification.AliasByName;
        ChildSpecs             = D3CoreSpecification.ChildSpecs;
        DepthIndexes           = D3CoreSpecification.DepthIndexes;
        // QueryPart is the one member not taken from the source. It starts at its default, so the
        // projected specification rebuilds its own query part instead of reusing the one made for
        // the entity type.
        QueryPart              = default;
        SelectIdPropOnly       = D3CoreSpecification.SelectIdPropOnly;
        ChildAliasInfo         = D3CoreSpecification.ChildAliasInfo;
        ParentPropToIncludeOnly= D3CoreSpecification.ParentPropToIncludeOnly;
        IdToAlias              = D3CoreSpecification.IdToAlias;
        CrossColumnMap         = D3CoreSpecification.CrossColumnMap;
        UsedAliases            = D3CoreSpecification.UsedAliases;
        TreeFilters            = D3CoreSpecification.TreeFilters;
        CollectionProperty     = D3CoreSpecification.CollectionProperty;
        EntityType             = D3CoreSpecification.EntityType;
        HasCrossColumnOps      = D3CoreSpecification.HasCrossColumnOps;
        CountRowsOnly          = D3CoreSpecification.CountRowsOnly;
        IdProperty             = D3CoreSpecification.IdProperty;
        RelationPath           = D3CoreSpecification.RelationPath;
        MarkedPreBuilt         = D3CoreSpecification.MarkedPreBuilt;
        ThrowExceptionIfEmptyFilter   = D3CoreSpecification.ThrowExceptionIfEmptyFilter;
        IsNested               = D3CoreSpecification.IsNested;
        PropertyMap            = D3CoreSpecification.PropertyMap;
        RootAliasInfo          = D3CoreSpecification.RootAliasInfo;
        OrderedGroups          = D3CoreSpecification.OrderedGroups;
        PropertySet            = D3CoreSpecification.PropertySet;
        InnerContextId         = D3CoreSpecification.InnerContextId;
        ParentAlias            = D3CoreSpecification.ParentAlias;
        SortedGroups           = D3CoreSpecification.SortedGroups;
        ColumnNames            = D3CoreSpecification.ColumnNames;
        AliasToId              = D3CoreSpecification.AliasToId;
        SQLCommandsCount       = D3CoreSpecification.SQLCommandsCount;
        AllChildSpecs          = D3CoreSpecification.AllChildSpecs;
        SelectedKeys           = D3CoreSpecification.SelectedKeys;
        FilterEntries          = D3CoreSpecification.FilterEntries;
        // DtoType is the only value taken from the caller rather than from the source
        // specification. It is what makes this instance a projection rather than a plain copy.
        this.DtoType           = DtoType;

        #pragma warning restore CS8601
    }

    #endregion




    #region Ctor methods



    /// <summary>
    /// Joins <paramref name="specification"/> into this specification.
    /// </summary>
    /// <param name="specification"></param>
    /// <returns></returns>
    public ISpecification<TEntity> And(ISpecification specification)
    => ApplyJoin(this, 
                 specification, 
                 Common.Models.Operator.AND, 
                 0, null, null, false);
    


    /// <summary>
    /// Upcast a dto returned from the op into a <typeparamref name="TDTO"/>
    /// </summary>
    /// <typeparam name="TDTO"></typeparam>
    /// <param name="props">
    /// To make this call perform even faster and avoid SQL memory pressure, please specify the expression collection to select from.
    /// </param>
    /// <returns>
    /// <see cref="ISpecification{TDTO}"/>
    /// </returns>
    public ISpecification<TDTO> AsDTO<TDTO>(params Tuple<Expression<Func<TEntity, object>>, Expression<Func<TDTO, object>>>[] props) where TDTO : class
    => CreateMappedSpecification<TDTO>(this, props);

    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> Avg(int? propertySortOrder                             = default, 
                                       bool includeAllPropsByDefault                      = false, 
                                       params Expression<Func<TEntity, IComparable>>[] properties)
    => AddComputedSpecification<TEntity>(this, 
                 null, 
                 propertySortOrder, 
                 includeAllPropsByDefault, 
                 properties, ComputeType.Avg);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp,
                                                             int? propertySortOrder                             = default, 
                                                             bool includeAllPropsByDefault                      = false,
                                                             params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddCollectionSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Avg);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> AvgChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp,
                                                             int? propertySortOrder                             = default, 
                                                             bool includeAllPropsByDefault                      = false,
                                                             params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddSelectorSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Avg);


    /// <summary>
    /// Where <paramref name="directParentNavigationProp"/> <paramref name="op"/> <paramref name="value"/>
    /// </summary>
    /// <returns></returns>
    public ISpecification<TEntity> Compare<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp,
                                                          Expression<Func<TChild, TProp>>   prop,
                                                          ComparisonOp op,
                                                          TProp value, LogicalOp appendWithOp         = LogicalOp.AND, int innerContextId = -1
                                                          ) where TChild : class
    => AddPropertySpecification(this, directParentNavigationProp, prop, op,                    value, appendWithOp, innerContextId, false);


    /// <summary>
    /// Where <paramref name="prop"/> <paramref name="op"/> <paramref name="value"/>
    /// </summary>
    /// <returns></returns>
    public ISpecification<TEntity> Compare<TProp>(Expression<Func<TEntity, TProp>> prop,  
                                                   ComparisonOp op,
                                                   TProp value, LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1)
    => AddPropertySpecification(this, null, prop, op,                    value, appendWithOp, innerContextId, false);



    /// <summary>
    /// Supply a parenthesize-able SQL format (i.e. '{1}') placeholder index in place of a value,
    /// where value will be used for replacing the actual parenthesize-able SQL format.
    /// </summary>
    /// <returns></returns>
    public ISpecification<TEntity> CompareFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp,
                                                          Expression<Func<TChild, IComparable>> prop,
                                                          ComparisonOp op,
                                                          int placeholderIdx,
                                                          LogicalOp appendWithOp = LogicalOp.AND) where TChild : class
    {
        // The placeholder index goes through the value slot as an int, so the SQL format
        // placeholder is stored where a compared value would go. Format variants always pass -1 as
        // the inner context id, so they cannot target a nested context.
        return AddPropertySpecification(this, directParentNavigationProp, prop,
                                        op, placeholderIdx, appendWithOp, -1, false);
    }


    /// <summary>
    /// Supply a parenthesize-able SQL format (i.e. '{1}') placeholder index in place of a value,
    /// where value will be used for replacing the actual parenthesize-able SQL format.
    /// </summary>
    /// <returns></returns>
    public ISpecification<TEntity> CompareFormat(Expression<Func<TEntity, IComparable>> prop,
                                                        ComparisonOp op,
                                                        int placeholderIdx,
                                                        LogicalOp appendWithOp = LogicalOp.AND) 
    => AddPropertySpecification(this, null, prop, op, placeholderIdx, appendWithOp, -1, false);


    /// <summary>
    /// Returns all rows affected by <see cref="ISpecification{TEntity}"/>
    /// </summary>
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> CountRows()
     => WithCountRowsOnly(this);


    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> Count(int? propertySortOrder                              = default, 
                                       bool includeAllPropsByDefault                         = false,
                                       params Expression<Func<TEntity, IComparable>>[] properties)
    => AddComputedSpecification<TEntity>(this, null, 
                          propertySortOrder, 
                          includeAllPropsByDefault, 
                          properties, ComputeType.Count);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp,
                                                                 int? propertySortOrder                             = default, 
                                                                 bool includeAllPropsByDefault                      = false,
                                                                 params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddCollectionSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Count);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> CountChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp,
                                                               int? propertySortOrder                             = default, 
                                                               bool includeAllPropsByDefault                      = false,
                                                               params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddSelectorSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Count);



    /// <summary>
    /// Adds a custom computation built from up to four properties, optional CASE WHEN
    /// results and an optional constant or placeholder.
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="prop1"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="prop1"/> will NOT be included.
    /// </param>
    /// <param name="prop1">required(cannot be Null)</param>
    /// <param name="op1"></param>
    /// <param name="prop2"></param>
    /// <param name="caseWhen1or2ThenResult"></param>
    /// <param name="caseWhen1or2ElseResult"></param>
    /// <param name="op2"></param>
    /// <param name="placeParentheses"></param>
    /// <param name="prop3"></param>
    /// <param name="op3"></param>
    /// <param name="prop4"></param>
    /// <param name="caseWhen3or4ThenResult"></param>
    /// <param name="caseWhen3or4ElseResult"></param>
    /// <param name="constantOp"></param>
    /// <param name="constantOrPlaceholder"></param>
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> CustomAggFunc(string operationCustomName, ComputeType computedResultProjection,
                                                    Expression<Func<TEntity, IComparable>> prop1,
                                                    CrossColumnOp? op1                          = default,
                                                    Expression<Func<TEntity, IComparable>> prop2 = null,
                                                    Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null,
                                                    Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null,
                                                    CrossColumnOp op2                           = default, 
                                                    bool placeParentheses                       = false,
                                                    Expression<Func<TEntity, IComparable>> prop3 = null,
                                                    CrossColumnOp op3                           = default,
                                                    Expression<Func<TEntity, IComparable>> prop4 = null,
                                                    Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null,
                                                    Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null,
                                                    CrossColumnOp constantOp                    = default, 
                                                    IComparable constantOrPlaceholder = null,
                                                    int? propertySortOrder                      = default, 
                                                    bool includeAllPropsByDefault               = false
                                                 )
    {
        // The list holds exactly one cross-column spec per call, but it is passed as a list
        // because BuildOrdered accepts several.
        List<CrossColumnSpec> agg = new List<CrossColumnSpec>();
        // prop1 is the only operand required to resolve to a mapped property. It is checked before
        // anything is built, so a bad first operand fails fast with an expression exception and
        // leaves the specification unchanged.
        var prop1Info = CollectionExtensions2.GetPropertyInfo(prop1);
        if (prop1Info == null)
            throw ExceptionFactory.CreateExpressionException(prop1, "Null or not mapped column in SpecificationBuilder.CustomAggFunc. It is a required field/parameter!");

        // GetPropertyInfo is only called on optional operands and CASE WHEN results that were
        // supplied. A missing one reaches CrossColumnSpec as null, and so do optional operands
        // that fail to resolve, because only prop1 is validated. op1 stays nullable, while op2,
        // op3 and constantOp fall back to their enum defaults when omitted.
        agg.Add(new CrossColumnSpec(operationCustomName, prop1Info, 
                              computedResultProjection, false, 
                              op1, prop2 != null ? CollectionExtensions2.GetPropertyInfo(prop2) : null, 
                              caseWhen1or2ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ThenResult) : null, 
                              caseWhen1or2ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ElseResult) : null,
                              placeParentheses,
                              op2, prop3 != null ? CollectionExtensions2.GetPropertyInfo(prop3) : null,
                              op3, prop4 != null ? CollectionExtensions2.GetPropertyInfo(prop4) : null,
                              caseWhen3or4ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ThenResult) : null,
                              caseWhen3or4ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ElseResult) : null,
                              constantOp, constantOrPlaceholder
            ));

        // A null parent property builds the computation against the root entity itself rather than
        // a navigation property.
        return BuildOrdered<TEntity>(this, null, propertySortOrder, includeAllPropsByDefault, agg);
    }


    /// <summary>
    /// This call is a variant of <see cref="CustomAggFunc"/>, see remarks
    /// for further information.
    /// </summary>
    /// <remarks>
    /// You would use CustomChildAggFunc whenever at least one of the mathematical formula parts involves
    /// directly parent navigable property currently exposed in the entity, from there you call the propper variant of this method overload.
    /// </remarks>
    public ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp, 
                                                  string operationCustomName, ComputeType computedResultProjection,
                                                  Expression<Func<TEntity, IComparable>> prop1,
                                                  CrossColumnOp? op1                          = default,
                                                  Expression<Func<TEntity, IComparable>> prop2 = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null,
                                                  CrossColumnOp op2                           = default, 
                                                  bool placeParentheses                       = false,
                                                  Expression<Func<TEntity, IComparable>> prop3 = null,
                                                  CrossColumnOp op3                           = default,
                                                  Expression<Func<TEntity, IComparable>> prop4 = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null,
                                                  CrossColumnOp constantOp                    = default, 
                                                  IComparable constantOrPlaceholder = null,
                                                  int? propertySortOrder                      = default, 
                                                  bool includeAllPropsByDefault               = false
                                                 ) where TParent : class where TChild : class
    {        
        // The navigation property is validated before prop1. When both are invalid, the reported
        // error names the parent expression.
        var parentPropInfo = CollectionExtensions2.GetPropertyInfo(parentProp);
        if (parentPropInfo == null)
            throw ExceptionFactory.CreateExpressionException(parentProp, "Null or not mapped column in SpecificationBuilder.CustomChildAggFunc (REQUIRED PARAM)!");

        // From here the body matches CustomAggFunc; only the parent resolution before it and the
        // target type after it differ.
        List<CrossColumnSpec> agg = new List<CrossColumnSpec>();
        // prop1 is again the only required operand. A null or unmapped prop1 throws before the
        // spec list receives any entry.
        var prop1Info = CollectionExtensions2.GetPropertyInfo(prop1);
        if (prop1Info == null)
            throw ExceptionFactory.CreateExpressionException(prop1, "Null or not mapped column in SpecificationBuilder.CustomChildAggFunc (REQUIRED PARAM)!");

        agg.Add(new CrossColumnSpec(operationCustomName, prop1Info, 
                              computedResultProjection, false, 
                              op1, prop2 != null ? CollectionExtensions2.GetPropertyInfo(prop2) : null, 
                              caseWhen1or2ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ThenResult) : null, 
                              caseWhen1or2ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ElseResult) : null,
                              placeParentheses,
                              op2, prop3 != null ? CollectionExtensions2.GetPropertyInfo(prop3) : null,
                              op3, prop4 != null ? CollectionExtensions2.GetPropertyInfo(prop4) : null,
                              caseWhen3or4ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ThenResult) : null,
                              caseWhen3or4ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ElseResult) : null,
                              constantOp, constantOrPlaceholder
            ));

        // The computation is built for TChild under the resolved parent property, unlike
        // CustomAggFunc, which targets TEntity with no parent.
        return BuildOrdered<TChild>(this, parentPropInfo, propertySortOrder, includeAllPropsByDefault, agg);
    }


    /// <summary>
    /// This call is a variant of <see cref="CustomAggFunc"/>, see remarks
    /// for further information.
    /// </summary>
    /// <remarks>
    /// You would use CustomChildAggFunc whenever at least one of the mathematical formula parts involves
    /// directly parent navigable property currently exposed in the entity, from there you call the propper variant of this method overload.
    /// </remarks>
    public ISpecification<TEntity> CustomChildAggFunc<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp, 
                                                  string operationCustomName, ComputeType computedResultProjection,
                                                  Expression<Func<TEntity, IComparable>> prop1,
                                                  CrossColumnOp? op1                          = default,
                                                  Expression<Func<TEntity, IComparable>> prop2 = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen1or2ThenResult = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen1or2ElseResult = null,
                                                  CrossColumnOp op2                           = default, 
                                                  bool placeParentheses                       = false,
                                                  Expression<Func<TEntity, IComparable>> prop3 = null,
                                                  CrossColumnOp op3                           = default,
                                                  Expression<Func<TEntity, IComparable>> prop4 = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen3or4ThenResult = null,
                                                  Expression<Func<TEntity, IComparable>> caseWhen3or4ElseResult = null,
                                                  CrossColumnOp constantOp                    = default, 
                                                  IComparable constantOrPlaceholder = null,
                                                  int? propertySortOrder                      = default, 
                                                  bool includeAllPropsByDefault               = false
        ) where TParent : class where TChild : class
    {        
        // This is the collection overload, so the parent expression yields IEnumerable<TChild>. It
        // is resolved and checked the same way as the single-navigation overload.
        var parentPropInfo = CollectionExtensions2.GetPropertyInfo(parentProp);
        if (parentPropInfo == null)
            throw ExceptionFactory.CreateExpressionException(parentProp, "Null or not mapped column in SpecificationBuilder.CustomChildAggFunc (REQUIRED PARAM)!");

        // The single spec is built exactly as in the other overloads, so any change to the
        // CrossColumnSpec argument order must be repeated in all three places.
        List<CrossColumnSpec> agg = new List<CrossColumnSpec>();
        var prop1Info = CollectionExtensions2.GetPropertyInfo(prop1);
        if (prop1Info == null)
            throw ExceptionFactory.CreateExpressionException(prop1, "Null or not mapped column in SpecificationBuilder.CustomChildAggFunc (REQUIRED PARAM)!");

        // The optional operands use the same null-guarded resolution as above. Only prop1 and the
        // parent property can cause an exception here.
        agg.Add(new CrossColumnSpec(operationCustomName, prop1Info, 
                              computedResultProjection, false, 
                              op1, prop2 != null ? CollectionExtensions2.GetPropertyInfo(prop2) : null, 
                              caseWhen1or2ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ThenResult) : null, 
                              caseWhen1or2ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen1or2ElseResult) : null,
                              placeParentheses,
                              op2, prop3 != null ? CollectionExtensions2.GetPropertyInfo(prop3) : null,
                              op3, prop4 != null ? CollectionExtensions2.GetPropertyInfo(prop4) : null,
                              caseWhen3or4ThenResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ThenResult) : null,
                              caseWhen3or4ElseResult != null ? CollectionExtensions2.GetPropertyInfo(caseWhen3or4ElseResult) : null,
                              constantOp, constantOrPlaceholder
            ));

        // The collection parent is passed as a PropertyInfo, so BuildOrdered receives the same
        // shape of input for collection and single navigation parents.
        return BuildOrdered<TChild>(this, parentPropInfo, propertySortOrder, includeAllPropsByDefault, agg);
    }


    /// <summary>
    /// Exclude passed select mask property names in <paramref name="excludePropMasks"/> from being mapped into <see cref="IList{T}"/>
    /// </summary>
    /// <param name="excludePropMasks">
    /// They must equaly match regardless of being only a partial prefix
    /// </param>
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> ExcludeSelectPropMasks(params string[] excludePropMasks)
     => WithIncludeStrings(this, excludePropMasks);

    /// <summary>
    /// Explicitly include selected agrregate columns
    /// </summary>
    /// <param name="includeProps"></param>
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> IncludeSelectProps<TAgg>(params Expression<Func<TAgg, object>>[] includeProps) where TAgg : class
     => WithIncludeProperties<TAgg>(this, includeProps);


    /// <summary>
    /// <paramref name="leftSideFilterProp"/> IN (<paramref name="specification"/>)
    /// </summary>
    /// <param name="specification"></param>
    /// <param name="appendWithOp"></param>
    public ISpecification<TEntity> In(Expression<Func<TEntity, IComparable>> leftSideFilterProp,
                                       ISpecification specification, 
                                       LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1)
    {
        // The left-side property becomes the column tested against the sub-specification's result.
        // The trailing false matches every other call in this class.
        return ApplyJoin(this, specification, Common.Models.Operator.IN, 
                         innerContextId, appendWithOp, 
                         leftSideFilterProp, false);
    }


    /// <summary>
    /// IN (<paramref name="specification"/>)
    /// </summary>
    /// <param name="specification"></param>
    /// <param name="appendWithOp"></param>
    public ISpecification<TEntity> In(ISpecification specification, 
                                      LogicalOp appendWithOp = LogicalOp.AND, int innerContextId = -1)
    {
        // A null left side leaves the filtered column unnamed; what gets compared is left to
        // ApplyJoin.
        return ApplyJoin(this, specification, Common.Models.Operator.IN, 
                         innerContextId, appendWithOp, 
                         null, false);
    }


    /// <summary>
    /// <paramref name="prop"/> IN (<paramref name="array"/>)
    /// </summary>
    /// <param name="array"></param>
    /// <param name="appendWithOp"></param>
    public ISpecification<TEntity> In<TChild, TProp>(Expression<Func<TEntity, TChild>> directParentNavigationProp,
                                                       Expression<Func<TChild, TProp>> prop, TProp[] array,
                                                       LogicalOp appendWithOp = LogicalOp.AND) where TChild : class
    {
        // The array is passed as the compared value with ComparisonOp.IN. The inner context id is
        // fixed at -1, so this overload takes no caller-supplied context.
        return AddPropertySpecification(this, directParentNavigationProp, prop,
                                        ComparisonOp.IN, array, appendWithOp, -1, false);
    }


    /// <summary>
    /// <paramref name="prop"/> IN (<paramref name="array"/>)
    /// </summary>
    /// <param name="array"></param>
    /// <param name="appendWithOp"></param>
    public ISpecification<TEntity> In<TProp>(Expression<Func<TEntity, TProp>> prop, 
                                             TProp[] array,
                                             LogicalOp appendWithOp = LogicalOp.AND)
    {
        // This is the same as the navigation overload but with a null navigation property, so prop
        // is read directly from TEntity.
        return AddPropertySpecification(this, null, prop,
                                        ComparisonOp.IN, array, appendWithOp, -1, false);
    }


    /// <summary>
    /// Supply a parenthesize-able SQL format (i.e. '{1}') placeholder index in place of a value,
    /// where value will be used for replacing the actual parenthesize-able SQL format.
    /// </summary>
    /// <param name="placeholderIdx"></param>
    /// <returns></returns>
    public ISpecification<TEntity> InFormat<TChild>(Expression<Func<TEntity, TChild>> directParentNavigationProp,
                                                    Expression<Func<TChild, IComparable>> prop, int placeholderIdx, 
                                                    LogicalOp appendWithOp           = LogicalOp.AND) where TChild : class
    {
        // The placeholder index replaces the value list, so the IN list is supplied later through
        // the SQL format rather than stored as an array here.
        return AddPropertySpecification(this, directParentNavigationProp, prop,
                                        ComparisonOp.IN, placeholderIdx, appendWithOp, -1, false);
    }

    /// <summary>
    /// Supply a parenthesize-able SQL format (i.e. '{1}') placeholder index in place of a value,
    /// where value will be used for replacing the actual parenthesize-able SQL format.
    /// </summary>
    /// <param name="placeholderIdx"></param>
    /// <returns></returns>
    public ISpecification<TEntity> InFormat(Expression<Func<TEntity, IComparable>> prop, int placeholderIdx,
                                            LogicalOp appendWithOp           = LogicalOp.AND)
    {
        // This is the root-entity form of InFormat; the null navigation property means prop
        // belongs to TEntity.
        return AddPropertySpecification(this, null, prop,
                                        ComparisonOp.IN, placeholderIdx, appendWithOp, -1, false); 
    }
    

    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> Min(int? propertySortOrder                              = default, 
                                       bool includeAllPropsByDefault                         = false,
                                       params Expression<Func<TEntity, IComparable>>[] properties)
    => AddComputedSpecification<TEntity>(this, 
                 null, 
                 propertySortOrder, 
                 includeAllPropsByDefault, 
                 properties, ComputeType.Min);


    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp,
                                                               int? propertySortOrder                             = default, 
                                                               bool includeAllPropsByDefault                      = false,
                                                               params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddCollectionSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Min);

    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> MinChild<TParent, TChild>(Expression<Func<TParent, TChild>> parentProp,
                                                             int? propertySortOrder                             = default, 
                                                             bool includeAllPropsByDefault                      = false,
                                                             params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddSelectorSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Min);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> Max(int? propertySortOrder                              = default, 
                                       bool includeAllPropsByDefault                         = false,
                                       params Expression<Func<TEntity, IComparable>>[] properties)
    => AddComputedSpecification<TEntity>(this, 
                 null, 
                 propertySortOrder, 
                 includeAllPropsByDefault, 
                 properties, ComputeType.Max);



    /// <summary>
    /// Add custom mathematical computation
    /// </summary>
    /// <param name="propertySortOrder">
    /// 0 means <paramref name="properties"/> are NOT persisting in a sorted order.
    /// </param>
    /// <param name="includeAllPropsByDefault">
    /// The default will include any properties not computed inside the query.
    /// A value of <see cref="false"/> means <paramref name="properties"/> will NOT be included.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="ISpecification{TEntity}"/>
    /// </returns>
    public ISpecification<TEntity> MaxChild<TParent, TChild>(Expression<Func<TParent, IEnumerable<TChild>>> parentProp,
                                                               int? propertySortOrder                             = default, 
                                                               bool includeAllPropsByDefault                      = false,
                                                               params Expression<Func<TChild, IComparable>>[] properties) where TParent : class where TChild : class
    => AddCollectionSpecification<TParent, TChild>(this, 
                      parentProp, 
                      propertySortOrder, 
                      includeAllPropsByDefault, 
                      properties, ComputeType.Max);
    #endregion
}
