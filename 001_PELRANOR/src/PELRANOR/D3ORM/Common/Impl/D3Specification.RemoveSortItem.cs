/*
 * Removes the sort entries for one property from a specification. The input is unwrapped to its
 * concrete D3Specification, and the property is read from the selector. The resolved aggregate
 * context is applied through WithAggregate, and matching items are then deleted from every ordered
 * group of the result. Inputs that cannot be unwrapped, or that yield no property, are returned
 * unchanged.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl
{
    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification
        where TEntity : class
    {
        private static readonly LogicalOp defaultLogicalOp = (LogicalOp)ConstantData.GetInt(48);

        public override ISpecification<T> HelperRemoveSortItem<T, THolder>(ISpecification<T> that, Expression<Func<THolder, IComparable>> sortProp)
        {
            if (that is D3BaseSpecification dBase && dBase.GetSelf() is D3Specification<T> d3Spec)
            {
                var sortProperty = CollectionExtensions2.GetPropertyInfo<THolder, IComparable>(sortProp);
                if (sortProperty == null)
                    return that;

                d3Spec.ResolveAggregateContext(sortProp, out AggregateContext rootContext);
                d3Spec = D3Specification<T>.WithAggregate(d3Spec, rootContext);

                foreach (var kvp in d3Spec.OrderedGroups)
                {
                    for (var i = 0; i < kvp.Value.Count; i++)
                    {
                        var item = kvp.Value.ElementAt(i);
                        if (item == null)
                            continue;
                        // Items match by declaring type and name rather than by PropertyInfo
                        // instance.
                        if (item.Property.DeclaringType == sortProperty.DeclaringType && item.Property.Name == sortProperty.Name)
                        {
                            kvp.Value.RemoveAt(i);
                            // Stepping back makes the loop revisit index i, which now holds the
                            // next item; after removing index 2 of five, the old index 3 sits at
                            // 2.
                            i--;
                        }
                    }
                }
                return d3Spec;
            }
            return that;
        }

        private class ContextPropertyBinding
        {
            public AggregateContext Context { get; set; }

            public PropertyInfo Property { get; set; }
        }
    }
}
