#pragma warning disable CS1591, CS0612, CS3021, CA1716

namespace PELRANOR.D3ORM.Common.Impl;
using System;

using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using D3ORM.Common.Abstract;
using D3ORM.Common.Extensions;
using D3ORM.Common.Impl.Models;
using D3ORM.Common.Models;

public partial class D3Specification<TEntity>
  where TEntity : class
{
  #region Eager Loading

  /// <summary>
  /// Run through the aggregate tree calculating the relationship specifically as it pertains to the graph that we create in this method.
  /// </summary>
  private void ProcessAggregateRows()
  {
    // Wrapped labels and hiding only apply when the cross column map has at least one entry.
    var hasCrossColumns = this.CrossColumnMap.Count() > 0;

    for (var alg_i = 0; alg_i < this.OrderedGroups.Count; alg_i++)
    {
      var agg = this.OrderedGroups.ElementAt(alg_i);

      for (var i = 0; i < agg.Value.Count; i++)
      {
        var prevFi = agg.Value[i];

        AggregateContext parentAggContext;
        // The tree key set by a later pass (NewRelatedAggTreeKey) takes precedence over the
        // original key; when no context is registered under it, the item gets no label or rank
        // here, but its visibility is still set below.
        if (this.AggregateContexts.TryGetValue(prevFi.NewRelatedAggTreeKey ?? prevFi.RelatedAggTreeKey, out parentAggContext))
        {
          var parentAlias = this.GetAliasName(parentAggContext);

          #region Create the Table Alias of The New Aggregates.

          var columnRef = this.BuildColumnRef(parentAlias, prevFi.RelatedAggTreeKey, prevFi);

          var category = prevFi.Category;
          if (category.HasValue)
            BuildWhereClause(this, ref columnRef, parentAggContext, category.Value, parentAlias);

          string label;
          // Without a shortcut, or with an empty cross column map, the bare column reference is
          // the label; otherwise it is wrapped in the category's function, and with no category
          // the wrapper name is empty, giving "(col)".
          if (prevFi.ShortcutText == null || !hasCrossColumns)
          {
            label = columnRef;
          }
          else
          {
            category = prevFi.Category;
            var dbFunctionCall = category.HasValue ? ComputeTypeExt.AsFunction(category.Value.Compute) : null;

            label = $"{dbFunctionCall}({columnRef})";
          }

          prevFi.Label = label;

          // The rank is looked up by the final label, so it must run after the label is chosen;
          // when the label is not a registered alias the rank is left unchanged.
          this.ResolveAggTreeIndex(prevFi, label);
          #endregion // ...Table Alias Of The New Aggregates
        }

        if (hasCrossColumns && this.TreeFilters != null)
        {
          var command = new AliasProbe();
          // The probe key is the item's label wrapped in two fixed resource strings; the item is
          // hidden when any registered alias matches it, or when its tree key is not among the
          // tree filters.
          command.TreeKey = string.Concat(StringResources.GetString(12639), prevFi.Label, StringResources.GetString(12633));

          prevFi.IsHidden = !this.TreeFilters.ContainsKey(prevFi.RelatedAggTreeKey)
            || this.AliasToId.Keys.Any(command.MatchesTreeKey);
        }
        else
        {
          prevFi.IsHidden = false;
        }
      }
    }
  }

  #endregion

  /// <summary>
  /// Assigns the index registered for the given alias to the item.
  /// </summary>
  /// <param name="item"></param>
  private void ResolveAggTreeIndex(ComputedItem item, string alias)
  {
    int index;
    if (this.AliasToId.TryGetValue(alias, out index))
    {
      item.Rank = index;
    }
  }

  private static ISpecification<TEntity> WithIncludeStrings(ISpecification<TEntity> spec, params string[] propertyPaths)
  {
    // Identify the actual D3Specification, because many implementations of the same encapsulated one , can come in
    // we expect any of the D3Spec types to be provided through here. This is the only way to identify them.
    var d3Spec = (spec as D3BaseSpecification)?.GetSelf() as D3Specification<TEntity>;

    if (d3Spec != null)
    {
      // Include paths force the common table expression part on, switching only when the flag is
      // not already set.
      if ((d3Spec.QueryPart & QueryPart.Filter) != QueryPart.Filter)
        d3Spec = d3Spec.WithQueryPart(QueryPart.Filter, false);

      foreach (var d3VirtualField in propertyPaths)
      {
        // Paths are skipped by the entity id part at their start or at their end, depending on
        // which side the context places it.
        if (d3Spec.D3Context.StartsWithEntityIdPermPart)
        {
          if (d3VirtualField.StartsWith(d3Spec.D3Context.EntityIdPropPermPart))
            continue;
        }

        if (!d3Spec.D3Context.StartsWithEntityIdPermPart)
        {
          if (d3VirtualField.EndsWith(d3Spec.D3Context.EntityIdPropPermPart))
            continue;
        }

        d3Spec.SelectedKeys.Add(d3VirtualField);
      }

      return d3Spec;
    }

    return spec;
  }

  #region WithIncludeProperties

  private static ISpecification<TEntity> WithIncludeProperties<T0>(ISpecification<TEntity> spec, params System.Linq.Expressions.Expression<Func<T0, object>>[] propertyPaths)
  {
    // Identify the actual D3Specification, because many implementations of the same encapsulated one , can come in
    // we expect any of the D3Spec types to be provided through here. This is the only way to identify them.
    var d3Spec = (spec as D3BaseSpecification)?.GetSelf() as D3Specification<TEntity>;

    if (d3Spec != null)
    {
      if ((d3Spec.QueryPart & QueryPart.Filter) != QueryPart.Filter)
        d3Spec = d3Spec.WithQueryPart(QueryPart.Filter, false);

      foreach (var d3VirtualLambdaExpression in propertyPaths)
      {
        Type expandedType = null;
        PropertyInfo selectedPropertyExpression = null;

        // Attempt to set the type based on the lambda parameter when the body is the marker constant.
        if (d3VirtualLambdaExpression.Body is ConstantExpression constExp
            && constExp.Value?.ToString() == StringResources.GetString(12635))
        {
          expandedType = d3VirtualLambdaExpression.Parameters.FirstOrDefault()?.Type;
        }

        if (expandedType == null)
        {
          var propertyInfo = CollectionExtensions2.GetPropertyInfo<T0, object>(d3VirtualLambdaExpression);

          if (propertyInfo != null)
          {
            selectedPropertyExpression = propertyInfo;

            // A navigation property expands into its element type for an enumerable (first generic
            // argument) or its own type otherwise; a plain cell-typed property is added alone.
            if (!D3CommonHelpers.CanBeDatabaseCellType(selectedPropertyExpression.PropertyType))
            {
              if (D3CommonHelpers.IsEnumerable(selectedPropertyExpression.PropertyType))
                expandedType = selectedPropertyExpression.PropertyType.GetGenericArguments().FirstOrDefault();
              else
                expandedType = selectedPropertyExpression.PropertyType;
            }
          }
        }

        if (expandedType != null)
        {
          var propsToAdd = expandedType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

          foreach (var propInfo in propsToAdd)
          {
            // This NEEDS to be a CLR Type that is representable in SQL.
            if (D3CommonHelpers.CanBeDatabaseCellType(propInfo.PropertyType))
            {
              d3Spec.PropertySet.Add(propInfo); // push into the select manually typed in the lambda.
            }
          }
        }
        else if (selectedPropertyExpression != null)
        {
          d3Spec.PropertySet.Add(selectedPropertyExpression); // push into the select manually typed in the lambda.
        }
      }

      // The same paths are applied to every child specification, replacing each entry with the
      // result; entries that are null or of another type are left as they are.
      for (var i = 0; i < d3Spec.AllChildSpecs.Count; i++)
      {
        var childSpec = d3Spec.AllChildSpecs[i]?.GetSelf() as D3Specification<TEntity>;

        if (childSpec != null)
        {
          var childResult = D3Specification<TEntity>.WithIncludeProperties<T0>(childSpec, propertyPaths) as D3CoreSpecification;

          if (childResult != null)
            d3Spec.AllChildSpecs[i] = childResult;
        }
      }

      return d3Spec;
    }

    return spec;
  }

  #endregion

  internal void AddAggregates(bool forceInnerJoin = false, bool forceLeftJoin = false)
  {
    // Add throws if the root key is already registered, so this must run once per specification.
    this.AggregateContexts.Add(StringResources.GetString(12627),
      this.CreateAggregate<TEntity>(null, StringResources.GetString(12627), forceInnerJoin, forceLeftJoin)
      );
  }

  private static ISpecification<TEntity> WithCountRowsOnly(D3Specification<TEntity> d3Spec)
  {
    // Already counting rows: the specification is returned unchanged and the query part is not
    // switched again.
    if (!d3Spec.CountRowsOnly)
    {
      d3Spec = d3Spec.WithQueryPart(QueryPart.Filter, false);
      d3Spec.CountRowsOnly = true;
    }

    return d3Spec;
  }

  private static void MergeFrom(D3Specification<TEntity> d3Spec, D3CoreSpecification rightD3Spec)
  {
    // Flags are ORed, so a merge can only turn them on; key and property sets are unioned,
    // dropping duplicates.
    d3Spec.HasCrossColumnOps = d3Spec.HasCrossColumnOps | rightD3Spec.HasCrossColumnOps;

    if (rightD3Spec.SelectedKeys.Count > 0)
      d3Spec.SelectedKeys.UnionWith(rightD3Spec.SelectedKeys);

    if (rightD3Spec.PropertySet.Count > 0)
      d3Spec.PropertySet.UnionWith(rightD3Spec.PropertySet);

    d3Spec.IsNested = d3Spec.IsNested | rightD3Spec.IsNested;
  }

  #region EnsurePreBuiltInner - set how it is going to get built at the end of the build process

  /// <summary>
  /// Sets the state of the Specification to be ready for the build.
  /// </summary>
  private static D3Specification<TEntity> EnsurePreBuiltInner(D3Specification<TEntity> spec)
  {
    // Switches when the inner flag is set or the part differs, then assigns PreBuilt explicitly so
    // the part is exactly PreBuilt.
    if (spec.PreBuiltInner || spec.QueryPart != QueryPart.PrebuildClone)
    {
      spec = spec.WithQueryPart(QueryPart.PrebuildClone, false);
      spec.QueryPart = QueryPart.PrebuildClone;
    }

    // Pending changes are applied only for inner pre-built specifications.
    if (spec.PreBuiltInner)
      spec.ResetAllCaches();

    return spec;
  }

  #endregion // EnsurePreBuiltInner - set how it is going to get built at the end of the build process
}
