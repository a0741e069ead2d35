/*
 * Builds new specifications from existing ones: sort groups tied to aggregate contexts,
 * projections of a specification onto another DTO type, empty specifications, and specifications
 * with chosen filter values cleared. A projection runs in a fixed order. CollectRelatedProperties
 * walks both DTO graphs to pair properties, and ApplyPropertyMappings then gives aggregate
 * contexts their DTO paths. Only after that are the primary key, collection property and id
 * property checked and remapped through PropertyMap.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>
    where TEntity : class
{
    /// <summary>
    /// Registers each column of byStatement in the cross-column map, under the tree key of the
    /// aggregate context that holds modProperty. When level has a value, it also queues each column
    /// as a sort item and merges these items into OrderedGroups.
    /// </summary>
    private static ISpecification<TEntity> BuildOrdered<T0>(D3Specification<TEntity> builder,
        PropertyInfo modProperty, int? level,
        bool isInitialized, List<CrossColumnSpec> byStatement)
    {
        var newBuilder = builder.WithQueryPart(QueryPart.Sort, false);
        // Keyed by sort order, and each key holds every item with that order, so several columns
        // can sort at the same level.
        var localOrdered = new SortedList<uint, List<ComputedItem>>();
        string? relatedTreekey = null;
        // The scan starts at the first context declared on modProperty's declaring type and moves
        // forward. It stops at a context whose parent is that first context, or records the key of
        // a context whose property has modProperty's name. The inner loop advances the shared
        // index, so the outer loop resumes past the entries already scanned.
        if (modProperty != null)
            for (var i = 0; i < builder.AggregateContexts.Count; i++)
            {
                var one = builder.AggregateContexts.ElementAt(i);
                if (one.Value.Property.DeclaringType == modProperty.DeclaringType)
                    for (; i < builder.AggregateContexts.Count; i++)
                    {
                        var iin = builder.AggregateContexts.ElementAt(i);
                        // The length test is a cheap check before the full string comparison.
                        if (iin.Value.ParentTreeKey != null &&
                            iin.Value.ParentTreeKey.Length == one.Key.Length)
                            if (iin.Value.ParentTreeKey == one.Key)
                                break;

                        if (iin.Value.Property.Name == modProperty.Name)
                        {
                            relatedTreekey = iin.Key;
                            break;
                        }
                    }

                if (relatedTreekey != null) break;
            }

        // With no match, including when modProperty is null, the columns go under a fixed key from
        // the string resources.
        if (relatedTreekey == null) relatedTreekey = StringResources.GetString(12303);

        foreach (var one in byStatement)
        {
            var property = one.Property;
            if (level.HasValue)
            {
                // OrderedGroups does not change until the merge below, so for level 0 every item
                // in one call gets the same key.
                var key = GetSortOrderKey(newBuilder, level);
                // Negative levels sort at their absolute value but are not marked required, and
                // level 0 is not required either.
                var item = new ComputedItem
                {
                    Ordinal = key,
                    RelatedAggTreeKey = relatedTreekey,
                    Property = property,
                    Category = one,
                    IsRequired = level > 0
                };
                CollectionExtensions2.AddToListDictionary(localOrdered, key, item, false);
            }

            // Every column enters the cross-column map, whether or not it takes part in sorting.
            CollectionExtensions2.AddNestedEntry(newBuilder.CrossColumnMap, relatedTreekey, property, one, true,
                false);
        }

        if (isInitialized) newBuilder.HasCrossColumnOps = true;

        // Items exist only when level had a value and byStatement was not empty.
        if (localOrdered.Count > 0)
            newBuilder.MergeOrderingGroups(newBuilder.OrderedGroups, localOrdered);

        return newBuilder;
    }

    /// <summary>
    /// Null gives 0, 0 appends after the existing groups, and any other level uses its magnitude.
    /// Example: levels -3 and 3 both give key 3, and level 0 with two groups present gives the
    /// configured base plus 2.
    /// </summary>
    private static uint GetSortOrderKey(D3CoreSpecification self, int? level)
    {
        if (!level.HasValue)
            return 0;
        if (level == 0)
            return (uint)(ConstantData.GetInt(36) + self.OrderedGroups.Count);
        return (uint)Math.Abs(level.Value);
    }

    /// <summary>
    /// Projects a specification over TEntity onto T0 and rewrites aggregate paths, the primary key,
    /// the collection property and the id property to the T0 side.
    /// </summary>
    private static ISpecification<T0> CreateMappedSpecification<T0>(
        ISpecification<TEntity> builder,
        params Tuple<Expression<Func<TEntity, object?>>, Expression<Func<T0, object?>>>[]
            projectionBetweenMainandDependentEntities)
        where T0 : class
    {
        var self = builder is D3BaseSpecification baseSpecification ? baseSpecification.GetSelf() : null;
        var clr = self as D3Specification<TEntity>;
        // Only specifications whose GetSelf result is a D3Specification of the same entity can be
        // projected, and anything else throws.
        if (clr == null) throw ExceptionFactory.CreateNotSupportedException(builder.GetType());

        clr = clr.WithQueryPart(QueryPart.Filter, false);
        var newBuilder = new D3Specification<T0>(clr, typeof(T0));
        var keymapping = new Dictionary<PropertyInfo, PropertyInfo?>();
        // Explicit pairs seed keymapping. A pair is skipped when GetPropertyInfo returns null for
        // its source, or when PropertyMap already maps that source to a non-null property.
        if (projectionBetweenMainandDependentEntities.Length > 0)
            foreach (var item in projectionBetweenMainandDependentEntities)
            {
                var mainprop = CollectionExtensions2.GetPropertyInfo(item.Item1);
                if (mainprop == null) continue;
                if (newBuilder.PropertyMap.TryGetValue(mainprop, out var sourceprop) && sourceprop != null) continue;
                var pn = CollectionExtensions2.GetPropertyInfo(item.Item2);
                if (pn != null) keymapping[mainprop] = pn;
            }

        // When the projection is reached through a collection and has no id property, the walk
        // starts from the aggregate at RelationPath and the resolved navigation type instead of
        // from the two DTO types.
        if (newBuilder.IdProperty == null && newBuilder.CollectionProperty != null &&
            newBuilder.RelationPath != null)
        {
            var navigationType = D3CommonHelpers.ResolveNavigationType(clr.D3Context,
                newBuilder.CollectionProperty.DeclaringType!, newBuilder.EntityType, newBuilder.DtoType,
                out var message);
            if (navigationType == null)
                throw ExceptionFactory.CreateTypeNameException(typeof(T0), message);
            CollectRelatedProperties(newBuilder, keymapping,
                newBuilder.AggregateContexts[newBuilder.RelationPath].Property.UnderlyingType,
                navigationType, new HashSet<Type>());
        }
        else
        {
            CollectRelatedProperties(newBuilder, keymapping, builder.DtoType, newBuilder.DtoType,
                new HashSet<Type>());
        }

        // This runs after the walk, with no overrides, so each context takes its DTO path from
        // PropertyMap alone.
        ApplyPropertyMappings(newBuilder, null);
        var primaryKeyPropName = newBuilder.D3Context.GetIdPropName(newBuilder.DtoType.Name);
        // The check applies only when the root primary key is mapped to null. The DTO must then
        // still expose a property named as its id property or as the entity key, otherwise the
        // types are reported as mismatched. A key absent from the map is not checked.
        if (newBuilder.PropertyMap.TryGetValue(clr.RootAggregate.EntityMapping.PrimaryKeyProp, out var innerpk)
            && innerpk == null)
            if (!newBuilder.DtoType.GetProperties().Any(p =>
                    p.Name == primaryKeyPropName || p.Name == clr.RootAggregate.EntityMapping.PrimaryKeyProp.Name))
                throw ExceptionFactory.CreateTypePairMismatchException(newBuilder.DtoType, newBuilder.EntityType);

        // The collection property must map to a non-null DTO property or the projection throws.
        // The id property is replaced whenever the map has an entry for it.
        if (newBuilder.CollectionProperty != null)
        {
            if (newBuilder.PropertyMap.TryGetValue(newBuilder.CollectionProperty, out var mappedParent) && mappedParent != null)
                newBuilder.CollectionProperty = mappedParent;
            else
                throw ExceptionFactory.CreateFourTypeException(newBuilder.CollectionProperty.Name,
                    newBuilder.CollectionProperty.DeclaringType!, newBuilder.EntityType, newBuilder.DtoType);

            if (newBuilder.IdProperty != null &&
                newBuilder.PropertyMap.TryGetValue(newBuilder.IdProperty, out var mappedNavigation))
                newBuilder.IdProperty = mappedNavigation;
        }

        return newBuilder;
    }

    /// <summary>
    /// Gives each aggregate context the DTO path that its navigation property maps to, so that
    /// column aliases can be rewritten from entity paths to DTO paths. An override takes precedence
    /// over the property map; a context whose property maps to nothing keeps no DTO path.
    /// </summary>
    private static void ApplyPropertyMappings(D3CoreSpecification newBuilder,
        Dictionary<PropertyInfo, PropertyInfo>? overrides)
    {
        foreach (var context in newBuilder.AggregateContexts.Values)
        {
            // The root has no navigation property; its path is the DTO type itself.
            if (context.ParentTreeKey == null)
            {
                context.SetAllLocalPaths(null, newBuilder.DtoType?.Name);
                continue;
            }

            var property = context.Property?.Property;
            if (property == null) continue;
            PropertyInfo? mapped = null;
            if (overrides == null || !overrides.TryGetValue(property, out mapped))
                newBuilder.PropertyMap.TryGetValue(property, out mapped);
            context.SetAllLocalPaths(null, mapped?.Name);
        }
    }

    /// <summary>
    /// Walks the source and target DTO types side by side, pairing properties and recursing into
    /// navigation properties. Unmatched navigation properties are recorded in dictCol as null.
    /// usedTypes stops revisits, so a cyclic graph, such as a customer listing orders that each
    /// reference the customer, still ends.
    /// </summary>
    internal static void CollectRelatedProperties(D3CoreSpecification newBuilder,
        Dictionary<PropertyInfo, PropertyInfo?> dictCol,
        Type mainDtoType, Type dtoType, HashSet<Type> usedTypes)
    {
        // For collections, the walk moves to the first generic argument of each side, and a side
        // without one ends the walk.
        if (mainDtoType.IsEnumerable())
        {
            var mainelment = mainDtoType.GetGenericArguments().FirstOrDefault();
            if (mainelment == null) return;
            var subelment = dtoType.GetGenericArguments().FirstOrDefault();
            if (subelment == null) return;
            if (usedTypes.Contains(mainelment))
                return;
            usedTypes.Add(mainelment);
            CollectRelatedProperties(newBuilder, dictCol, mainelment, subelment, usedTypes);
            return;
        }

        usedTypes.Add(mainDtoType);
        var props = mainDtoType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var props2 = dtoType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var usedpropssecondary = new HashSet<PropertyInfo>();
        for (var pc = 0; pc < props.Length; pc++)
        {
            var mainp = props[pc];
            var isCellType = D3CommonHelpers.CanBeDatabaseCellType(mainp.PropertyType);
            var np = dtoType.GetProperty(mainp.Name);
            // A non-null mapping already in dictCol wins over a same-name match.
            if (dictCol.Count > 0 && dictCol.TryGetValue(mainp, out var mapped) && mapped != null)
            {
                np = mapped;
            }
            else if (np == null)
            {
                // A cell-type property with no same-name match is read as an id property, and the
                // entity it names decides the target. If that entity has the same name as
                // mainDtoType, the property is the DTO's own key and pairs with the target DTO's
                // id property.
                string? expectedName = null;
                if (!isCellType)
                {
                    expectedName = mainp.Name;
                }
                else
                {
                    var entityName = newBuilder.D3Context.TryGetEntityNameFromIdProp(mainp.Name);
                    if (entityName != null)
                    {
                        expectedName = entityName;
                        if (expectedName == mainDtoType.Name)
                        {
                            var idPropName = newBuilder.D3Context.GetIdPropName(dtoType.Name);
                            np = dtoType.GetProperty(idPropName);
                        }
                    }
                }

                // Otherwise the target is searched for the named entity's id property name for
                // cell types, or for the plain name for the rest.
                if (expectedName != null && np == null)
                    np = props2.FirstOrDefault(p => isCellType
                        ? p.Name == newBuilder.D3Context.GetIdPropName(expectedName)
                        : p.Name == expectedName);
            }

            // usedpropssecondary is passed here so the final loop can tell which target properties
            // this pass reached.
            TryGetNavigationPath(newBuilder, dictCol, mainp, np, usedpropssecondary);
            if (!isCellType)
            {
                if (np == null)
                {
                    // An existing entry, explicit or not, is never overwritten with null.
                    if (!dictCol.ContainsKey(mainp)) dictCol[mainp] = null;
                }
                else if (!usedTypes.Contains(mainp.PropertyType))
                {
                    CollectRelatedProperties(newBuilder, dictCol, mainp.PropertyType, np.PropertyType, usedTypes);
                }
            }
        }

        // Target properties this pass did not reach are paired with themselves and passed without
        // a tracking set.
        foreach (var item in props2)
            if (!usedpropssecondary.Contains(item))
                TryGetNavigationPath(newBuilder, dictCol, item, item, null);
    }

    /// <summary>
    /// Creates an empty specification for T on the given context, passing the join flags through.
    /// </summary>
    public override ISpecification<T> HelperCreateNew<T>(ID3Context d3Context, bool forceInnerJoin = false,
        bool forceLeftJoin = false)
    {
        return new D3Specification<T>(d3Context, forceInnerJoin, forceLeftJoin);
    }

    /// <summary>
    /// Also records the single parent property to include, read from the expression.
    /// </summary>
    public override ISpecification<T> HelperCreateNew<TParent, T>(ID3Context d3Context,
        Expression<Func<TParent, T>> propToIncludeOnly, bool forceInnerJoin = false, bool forceLeftJoin = false)
    {
        return new D3Specification<T>(d3Context, forceInnerJoin, forceLeftJoin)
        {
            ParentPropToIncludeOnly = CollectionExtensions2.GetPropertyInfo(propToIncludeOnly)
        };
    }

    /// <summary>
    /// Returns the input unchanged if it is not a D3Specification of T or the expression yields no
    /// property. Otherwise it clears the value of each operator condition on that property.
    /// </summary>
    public override ISpecification<T> HelperRemoveFilterItems<T, THolder>(ISpecification<T> that,
        Expression<Func<THolder, IComparable>> filterProp)
    {
        var self = that is D3BaseSpecification baseSpecification ? baseSpecification.GetSelf() : null;
        var newBuilder = self as D3Specification<T>;
        if (newBuilder == null) return that;

        var filterProperty = CollectionExtensions2.GetPropertyInfo(filterProp);
        if (filterProperty == null) return that;

        // The aggregate context resolved from the expression is applied first, and the filter
        // entries are then read from the resulting builder.
        newBuilder.ResolveAggregateContext(filterProp, out var aggregateContext);
        newBuilder = D3Specification<T>.WithAggregateSpecification(newBuilder, aggregateContext);
        // Conditions match by declaring type and name, since PropertyInfo objects for one property
        // obtained through different types need not be equal. A matching condition stays in
        // FilterEntries with a null value.
        foreach (var entry in newBuilder.FilterEntries)
            if (entry.Value is OperatorCondition condition
                && condition.Property.DeclaringType == filterProperty.DeclaringType
                && condition.Property.Name == filterProperty.Name)
                condition.Value = null;

        return newBuilder;
    }
}
