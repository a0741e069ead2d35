namespace PELRANOR.D3ORM.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Reflection;
    using Impl.Models;
    using Extensions;
    using PELRANOR.D3ORM.Common.Abstract;
    using PELRANOR.D3ORM.Common.Models;
    using Impl;

    /// <summary>
    /// Non-generic base that lets the static D3Specification entry points work with a specification
    /// without knowing its entity type. One instance is kept as D3Specification.Helper and creates
    /// every new specification.
    /// </summary>
    public abstract class D3BaseSpecification : ISpecification
    {
        /// <summary>
        /// Internal usage only!
        /// </summary>
        internal PropertyInfo CollectionProperty
            { get; set; }

        /// <summary>
        /// Internal usage only!
        /// </summary>
        internal PropertyInfo IdProperty
            { get; set; }

        /// <summary>
        /// Internal usage only!
        /// </summary>
        internal string RelationPath
            { get; set; }

        /// <summary>
        /// Gets or sets the type of the d3 data transfer object.
        /// </summary>
        /// <value>
        /// The type of the dto.
        /// </value>
        public abstract Type DtoType
            { get; set; }

        /// <summary>
        /// Gets the type of the entity for which this instance is created.
        /// </summary>
        /// <value>
        /// The type of the entity.
        /// </value>
        public virtual Type EntityType
            { get; internal set; }

        /// <summary>
        /// Gets or sets the inner context identifier.
        /// </summary>
        /// <value>
        /// The inner context identifier.
        /// </value>
        public virtual int InnerContextId
            { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [count rows only].
        /// </summary>
        /// <value>
        /// <c>true</c> if [count rows only]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool CountRowsOnly
            { get; set; }

        /// <summary>
        /// Gets or sets the property to include only.
        /// </summary>
        /// <value>
        /// The property to include only.
        /// </value>
        public virtual PropertyInfo ParentPropToIncludeOnly
            { get; set; }

        /// <summary>
        /// Gets the inner context of this instance.
        /// This is set internally.
        /// </summary>
        /// <value>
        /// The d3 context.
        /// </value>
        public virtual D3BaseContext D3Context
            { get; internal set; }

        /// <summary>
        /// Gets or sets the select identifier property only
        /// property.
        /// </summary>
        /// <value>
        /// The select identifier prop only.
        /// </value>
        public virtual PropertyInfo SelectIdPropOnly
            { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to throw exception if filter was empty.
        /// 
        /// Default (i.e. when not explicitly set) is true.
        /// </summary>
        /// <value>
        /// <c>true</c> if potential exception should be thrown upon empty filtering; otherwise, <c>false</c>.
        /// </value>
        public virtual bool ThrowExceptionIfEmptyFilter
            { get; set; } = true;

        /// <summary>
        /// Returns a new specification holding only the parts of this one selected by clonedFrom.
        /// </summary>
        internal abstract D3BaseSpecification WithQueryPart(QueryPart clonedFrom);

        internal abstract D3SQLAdapter BuildSqlAdapter(bool useSkipAndTakeFormat,
            bool debugMode, IDictionary<int, object> parameters);

        public abstract void PreBuild();

        public abstract D3CoreSpecification GetSelf();

        public abstract ISpecification<TEntity> HelperCreateNew<TEntity>(ID3Context d3Context,
            bool forceInnerJoin = false, bool forceLeftJoin = false) where TEntity : class;

        public abstract ISpecification<TEntity> HelperCreateNew<TParent, TEntity>(ID3Context d3Context,
            Expression<Func<TParent, TEntity>> propToIncludeOnly,
            bool forceInnerJoin = false, bool forceLeftJoin = false) where TEntity : class;

        public abstract ISpecification<TEntity> HelperRemoveSortItem<TEntity, THolder>(ISpecification<TEntity> that,
            Expression<Func<THolder, IComparable>> sortProp) where TEntity : class;

        public abstract ISpecification<TEntity> HelperRemoveFilterItems<TEntity, THolder>(ISpecification<TEntity> that,
            Expression<Func<THolder, IComparable>> filterProp) where TEntity : class;

        /// <summary>
        /// Passing QueryPart.All copies every query part at once.
        /// </summary>
        public D3BaseSpecification CloneUnsafe()
        {
            return WithQueryPart(QueryPart.All);
        }
    }

    /// <summary>
    /// Static entry point. Creating specifications and removing filter or sort items all go through
    /// Helper, so each of those calls throws while Helper is unset.
    /// </summary>
    public static class D3Specification
    {
        /// <summary>
        /// Gets or sets a value indicating whether [throw when expected join not successful].
        /// This property is true by default.
        /// </summary>
        public static bool ThrowWhenExpectedJoinNotSuccessful
            { get; set; } = true;

        /// <summary>
        /// Gets a value indicating whether [is helper initialized].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is helper initialized]; otherwise, <c>false</c>.
        /// </value>
        public static bool HelperInitialized
            { get => Helper != null; }

        /// <summary>
        /// Gets or sets the helper.
        /// </summary>
        /// <value>
        /// The helper.
        /// </value>
        internal static D3BaseSpecification Helper
            { get; set; }

        public static ISpecification<TEntity> Create<TEntity>(ID3Context d3Context,
            bool forceInnerJoin = false, bool forceLeftJoin = false)
            where TEntity : class
        {
            // With Helper unset, the null-conditional call yields null, which is then reported by
            // the same exception as a null result from the helper.
            ISpecification<TEntity> result = Helper?
                .HelperCreateNew<TEntity>(d3Context, forceInnerJoin, forceLeftJoin);

            if(result == null)
            {
                throw ExceptionFactory.EmptyFilterException;
            }

            return result;
        }

        public static ISpecification<TEntity> Create<TEntity, TParent>(ID3Context d3Context,
            Expression<Func<TParent, TEntity>> propToIncludeOnly,
            bool forceInnerJoin = false, bool forceLeftJoin = false)
            where TEntity : class
            where TParent : class
        {
            ISpecification<TEntity> result = Helper?.HelperCreateNew<TParent, TEntity>(d3Context, propToIncludeOnly,
                forceInnerJoin, forceLeftJoin);

            if(result == null)
            {
                throw ExceptionFactory.EmptyFilterException;
            }

            return result;
        }

        /// <summary>
        /// Builds a specification typed on TResult but reached through TInverseRoot. The inverse
        /// root gets its own aggregate under a fixed key. TResult is joined to it through an id
        /// property found on TInverseRoot, or through the collection property when no such property
        /// exists.
        /// </summary>
        public static ISpecification<TResult> Create<TInverseRoot, TResult>(ID3Context d3Context,
            Expression<Func<TResult, IEnumerable<TInverseRoot>>> inverseRootCollection,
            Expression<Func<TInverseRoot, IComparable>> inverseRootForeignKey,
            bool forceInnerJoin = false, bool forceLeftJoin = false)
            where TInverseRoot : class
            where TResult : class
        {
            // Everything below dereferences this cast, so Helper must create
            // D3Specification<TResult> instances.
            D3Specification<TResult> result = Create<TResult>(d3Context, forceInnerJoin,
                forceLeftJoin) as D3Specification<TResult>;

            PropertyInfo inverseRootFKeyHolder = CollectionExtensions2.GetPropertyInfo(inverseRootForeignKey);

            result.CollectionProperty = CollectionExtensions2.GetPropertyInfo(inverseRootCollection);

            // This aggregate gets no property and no child key, so it is registered under a fixed
            // key instead of one from NextChildKeyFor.
            AggregateContext inverseRootContext = result
                .CreateAggregate<TInverseRoot>(null, null, false, false);

            result.AggregateContexts[StringResources.GetString(14640)] = inverseRootContext;

            // Looks up the id property on TInverseRoot by entity name, first directly and then
            // through the DTO name mapping. If neither lookup finds one, IdProperty stays null and
            // the collection branch below applies.
            string inverseEntityName = d3Context.TryGetEntityNameFromIdProp(inverseRootFKeyHolder.Name);

            if(inverseEntityName != null)
            {
                result.IdProperty = typeof(TInverseRoot).GetProperty(inverseEntityName);

                if(result.IdProperty == null)
                {
                    string entityName = d3Context.GetEntityNameFromDTO(inverseEntityName);

                    if(entityName != null)
                    {
                        result.IdProperty = typeof(TInverseRoot).GetProperty(entityName);
                    }
                }
            }

            // The key is taken from the root aggregate before the TResult aggregate is added, and
            // the same key is then stored as RelationPath.
            string childKey = result
                .NextChildKeyFor(result.RootAggregate, false);

            // IdProperty takes precedence over CollectionProperty as the joining property.
            AggregateContext resultContext = result
                .CreateAggregate<TResult>(result.IdProperty ?? result.CollectionProperty, childKey,
                    forceInnerJoin, forceLeftJoin);

            resultContext.SetOneToManyOverride(false);

            result.AggregateContexts.Add(childKey, resultContext);

            result.RelationPath = childKey;
            // EntityType is set to the inverse root, not to TResult.
            result.EntityType = typeof(TInverseRoot);

            inverseRootContext.OneToManyReverseFkProp = inverseRootFKeyHolder.Name;

            // Without an id property, the alias is the collection name followed by its element
            // type name, each closed by a configured separator character. For example, collection
            // Orders of Order gives Orders, separator, Order, separator. The same path becomes the
            // inverse root's local path, and the join target is forced to TResult.
            if(result.IdProperty == null)
            {
                string localPath = string.Concat(result.CollectionProperty.Name,
                    (char)ConstantData.GetInt(3),
                    D3CommonHelpers.GetEntityType(result.CollectionProperty).Name,
                    (char)ConstantData.GetInt(4));

                resultContext.JoinAlias = localPath;
                resultContext.Property.SetUnderlyingType(typeof(TResult));
                inverseRootContext.SetEntityLocalPath(localPath);

                return result;
            }

            string idEntityName = D3CommonHelpers.GetEntityType(result.IdProperty).Name;

            // When the id property is named like its type (for example, Customer of type
            // Customer), both names are wrapped with another pair of separator characters.
            // Otherwise the type name alone is the alias.
            if(idEntityName == result.IdProperty.Name)
            {
                resultContext.JoinAlias = string.Concat(result.IdProperty.Name,
                    (char)ConstantData.GetInt(12),
                    idEntityName,
                    (char)ConstantData.GetInt(13));

                return result;
            }

            resultContext.JoinAlias = idEntityName;

            return result;
        }

        public static D3SQLAdapter BuildSQL(ISpecification that, bool useSkipAndTakeFormat,
            bool debugMode, IDictionary<int, object> parameters)
        {
            // Only specifications that derive from D3BaseSpecification and whose GetSelf returns
            // non-null can be built. Any other ISpecification raises NotSupportedException naming
            // its runtime type.
            D3CoreSpecification self = (that as D3BaseSpecification)?.GetSelf();

            if(self != null)
            {
                return self.BuildSqlAdapter(useSkipAndTakeFormat,
                    debugMode == false, parameters);
            }

            throw ExceptionFactory.CreateNotSupportedException(that.GetType());
        }

        /// <summary>
        /// Does nothing for specifications that do not derive from D3BaseSpecification.
        /// </summary>
        public static void PreBuild<TEntity>(ISpecification<TEntity> that) where TEntity : class
        {
            (that as D3BaseSpecification)?.PreBuild();
        }

        public static ISpecification<TEntity> RemoveFilterItems<TEntity, THolder>(ISpecification<TEntity> that,
            Expression<Func<THolder, IComparable>> filterProp) where TEntity : class
            where THolder : class
        {
            // Same null handling as Create: an unset Helper or a null result both throw.
            var result = Helper
                ?.HelperRemoveFilterItems<TEntity, THolder>(that, filterProp);

            if(result == null)
            {
                throw ExceptionFactory.EmptyFilterException;
            }

            return result;
        }

        public static ISpecification<TEntity> RemoveSortItem<TEntity, THolder>(ISpecification<TEntity> that,
            Expression<Func<THolder, IComparable>> sortProp) where TEntity : class
            where THolder : class
        {
            // Same null handling as Create: an unset Helper or a null result both throw.
            var result = Helper
                ?.HelperRemoveSortItem<TEntity, THolder>(that, sortProp);

            if(result == null)
            {
                throw ExceptionFactory.EmptyFilterException;
            }

            return result;
        }
    }
}
