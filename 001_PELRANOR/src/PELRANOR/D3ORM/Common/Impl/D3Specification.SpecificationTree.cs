/*
 * Builds the filter, ordering and computed-column parts of a specification for TEntity. Filter
 * entries are keyed by tree key in FilterEntries, and ordering items are grouped by ordinal in
 * OrderedGroups. Comparison calls resolve the referenced property against AggregateContexts and
 * pick target specifications through CollectSpecifications by aggIdx. Each condition is then
 * stored as one root entry or as a LogicalNode group of per-context copies. Ordering calls build a
 * ComputedItem and merge it through ApplyAggregateLinks, and computed-column calls turn key
 * selectors into CrossColumnSpec lists for BuildOrdered. AddInnerSpecification fills ChildSpecs
 * and DepthIndexes, which CollectSpecifications later reads for positive indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
#pragma warning disable CS8618 // 属性或字段必须为非 null。请考虑添加 "required" 修饰符，或者声明为可以为 null。

namespace PELRANOR.D3ORM.Common.Impl;
#pragma warning disable S1144
#pragma warning disable S3400
public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification
	where TEntity : class
		{

		/// <summary>
		/// 生成SpecificationItem
		/// 查询相关属性
		/// </summary>
		private AggregateDescriptor BuildSpecificationTree(AggregateDescriptor specificationItem,
										  ref int rootKey,
										  Stack<(LogicalNode original, LogicalNode clone)> customStack,
										  LogicalNode lastKey,
										  LogicalOp? op)
		{
			// Clones specificationItem and gives the clone a fresh tree key. The key goes under
			// the clone of its parent when that parent is on the stack, otherwise under lastKey,
			// otherwise it is the next root key. The stack holds pairs of original and cloned
			// LogicalNodes, so a child is placed by matching its original parent key and reading
			// the key from the paired clone. This fast path checks only the top of the stack,
			// which matches when an item arrives right after its parent.
			if (customStack.Count > 0
				&& specificationItem.ParentTreeKey is not null
				&& specificationItem.ParentTreeKey == customStack.Peek().original.TreeKey)
			{
				AggregateDescriptor original = specificationItem;

				specificationItem = D3Specification<TEntity>.CloneTreeNode(specificationItem);
				specificationItem.TreeKey = NextChildKey(customStack.Peek().clone);

				PushTreeEntry(customStack, original, specificationItem);
			}
			else
			{
				// The top was not the parent, so it is dropped before the walk. Each ancestor
				// below it is then tried and popped if it does not match, so the stack ends either
				// at the matched parent or empty.
				if (customStack.Count > 0)
					customStack.Pop();

				bool found = false;

				while (0 < customStack.Count)
				{
					if (specificationItem.ParentTreeKey is not null
						&& specificationItem.ParentTreeKey == customStack.Peek().original.TreeKey)
					{
						AggregateDescriptor original = specificationItem;

						specificationItem = D3Specification<TEntity>.CloneTreeNode(specificationItem);
						specificationItem.TreeKey = NextChildKey(customStack.Peek().clone);

						PushTreeEntry(customStack, original, specificationItem);

						found = true;
						break;
					}

					customStack.Pop();
				}

				// No ancestor matched and the stack is now empty, so the item is placed under
				// lastKey or as a new root.
				if (found is false)
				{
					AggregateDescriptor original = specificationItem;

					if (lastKey is not null)
					{
						specificationItem = D3Specification<TEntity>.CloneTreeNode(specificationItem);
						specificationItem.TreeKey = NextChildKey(lastKey);
						PushTreeEntry(customStack, original, specificationItem);
					}
					else
					{
						specificationItem = D3Specification<TEntity>.CloneTreeNode(specificationItem);
						// A new root takes the current rootKey as its suffix. For example, rootKey
						// 0 gives FormatTreeKeySuffix(0, null) and leaves rootKey at 1 for the
						// next root, which is why rootKey is passed by ref.
						specificationItem.TreeKey = D3CoreSpecification.FormatTreeKeySuffix(rootKey, null);

						rootKey++;

						PushTreeEntry(customStack, original, specificationItem);
					}
				}
			}

			// A null op keeps whatever LogicalOp the clone carried over from the original.
			if (op.HasValue)
				specificationItem.LogicalOp = op.Value;

			return specificationItem;
		}

		private void PushTreeEntry(Stack<(LogicalNode original, LogicalNode clone)> stack, AggregateDescriptor original, AggregateDescriptor clone)
		{
			// Only LogicalNode pairs are pushed, so leaf descriptors get a key but never become
			// parents on the stack.
			if (original is LogicalNode originalNode && clone is LogicalNode cloneNode)
			{
				stack.Push((originalNode, cloneNode));
			}
		}

		internal static D3Specification<TEntity> AddComparisonSpecification(D3Specification<TEntity> specification,
														LambdaExpression reference,
														PropertyInfo? property,
														ComparisonOp comparisonOp,
														object? value,
														LogicalOp op,
														int aggIdx,
														bool valueIsIndex,
														AggregateContext? aggCtx = null,
														PropertyInfo? referenceProperty = null)
		{
			// Callers that already resolved the reference, such as AddPropertySpecification, pass
			// referenceProperty and aggCtx. Otherwise both are read from the reference lambda
			// here.
			switch (referenceProperty)
			{
				case null:
					referenceProperty = specification.ResolveAggregateContext(reference, out aggCtx);
					break;
			}

			switch (valueIsIndex)
			{
				case false:
				{
					string? s = value?.ToString();
					switch (s)
					{
						// A value written as "-N." (e.g. "-3.") is read as an index: valueIsIndex becomes
						// true and value becomes the int 3. Other values are left as given.
						case not null when s.StartsWith('-') && s.EndsWith('.'):
						{
							if (int.TryParse(s.Trim('-', '.'), out int number))
							{
								valueIsIndex = true;
								value = number;
							}
							break;
						}
					}
				}
					break;
			}

			// NONE is treated as AND before normalization.
			switch (op)
			{
				case LogicalOp.NONE:
					op = LogicalOp.AND;
					break;
			}

			op = D3Specification<TEntity>.NormalizeFlag(op);

			foreach (D3CoreSpecification item in D3Specification<TEntity>.CollectSpecifications(specification, aggIdx))
			{

				// The count of root entries, those with no parent key, becomes the suffix of the
				// new root key. For example, a specification with two root entries gives the new
				// entry suffix 2.
				int cnt = item.FilterEntries.Count(IsRootEntry);
				List<AggregateDescriptor> conditions = new();

				// A negative aggIdx, which targets the root and all children, is stored as
				// position 0.
				OperatorCondition condition = new OperatorCondition { Position = Math.Max(0, aggIdx) };

				condition.Index = valueIsIndex ? (int?)value : null;
				condition.Op = (Operator)comparisonOp;
				condition.RelatedAggTreeKey = aggCtx?.TreeKey ?? String.Empty;
				condition.Property = property;
				// When valueIsIndex is true the value is wrapped in single quotes and also stored as Index;
				// this cast needs value to be an int or null by this point.
				condition.Value = valueIsIndex ? $"'{value}'" : value;
				condition.Logic = op;

				// A resolved reference keeps one condition tied to its own context key, which is
				// empty when no context matched.
				if (referenceProperty is not null)
				{
					conditions.Add(condition);
				}
				else
				{
					// Each matching context gets its own copy of the condition.
					foreach (KeyValuePair<string, AggregateContext> k in item.AggregateContexts)
					{
						if (D3Specification<TEntity>.HasMatchingType(k.Value, condition)
							&& D3Specification<TEntity>.CloneTreeNode(condition) is OperatorCondition related)
						{
							related.RelatedAggTreeKey = k.Value.TreeKey;
							conditions.Add(related);
						}
					}
				}

				switch (conditions.Count)
				{
					case > 1:
					{
						// Several copies are placed under a new LogicalNode at the next root key.
						// For example, with cnt 2 and three copies, each child key is suffix 2, a
						// separator char from ConstantData, then suffix 0, 1 or 2.
						LogicalNode group = new()
						{
							Operation = op,
							TreeKey = D3CoreSpecification.FormatTreeKeySuffix(cnt, null)
						};
						item.FilterEntries.TryAdd(group.TreeKey, group);

						for (int i = 0; i < conditions.Count; i++)
						{
							AggregateDescriptor entry = conditions[i];

							entry.TreeKey = string.Concat(group.TreeKey,
																		   (char)ConstantData.GetInt(37),
																		   D3CoreSpecification.FormatTreeKeySuffix(i, null));

							// Only the first child gets op set here; the others keep the LogicalOp
							// they were cloned with.
							if (i is 0) //first
								entry.LogicalOp = op;
							item.FilterEntries.TryAdd(entry.TreeKey, entry);
						}

						break;
					}
					case 1:
					{
						var entry = conditions[0];

						// A single condition becomes a root entry itself with op set, and no group
						// node is made.
						entry.TreeKey = D3CoreSpecification.FormatTreeKeySuffix(cnt, null);
						entry.LogicalOp = op;

						item.FilterEntries.TryAdd(entry.TreeKey, entry);
						break;
					}
					// No condition was produced because no context matched the condition's type,
					// so a name-type exception is raised.
					default:
						throw ExceptionFactory.CreateNameTypeException(condition.ToString()!, property!.DeclaringType!);
				}


			}

			return specification;
		}
		internal static D3Specification<TEntity> AddPropertySpecification(D3Specification<TEntity> specification,
														LambdaExpression reference,
														LambdaExpression others,
														ComparisonOp comparisonOp,
														object? value,
														LogicalOp op,
														int aggIdx,
														bool valueIsIndex)
		{
			// The compared property comes from others, while reference only selects the aggregate
			// context. A lambda that is not a property access throws.
			PropertyInfo? comparedProperty = CollectionExtensions2.GetPropertyFromLambda(others);

			if (comparedProperty is null)
				throw ExceptionFactory.CreateExpressionException(others, "");

			PropertyInfo? property = specification.ResolveAggregateContext(reference, out AggregateContext? aggCtx);
			// The resolved context is applied to the specification before delegating. The resolved
			// property and context are passed on so they are not looked up again.
			specification = D3Specification<TEntity>.WithAggregateSpecification(specification, aggCtx);
			return D3Specification<TEntity>.AddComparisonSpecification(specification: specification,
										reference: reference,
										property: comparedProperty,
										comparisonOp: comparisonOp,
										value: value,
										op: op,
										aggIdx: aggIdx,
										valueIsIndex: valueIsIndex,
										aggCtx: aggCtx,
										referenceProperty: property
			);
		}

		internal static List<D3CoreSpecification> CollectSpecifications(D3CoreSpecification specification, int aggIdx)
		{
			// aggIdx 0 selects only this specification, and a negative one selects it and every
			// child. A positive one selects the children whose indexes DepthIndexes lists under
			// that id, as filled by AddInnerSpecification. For example, DepthIndexes[2] = [0, 3]
			// gives ChildSpecs[0] and ChildSpecs[3], and an index past the end is skipped. An
			// empty result throws an index exception.
			List<D3CoreSpecification> array = new(1);


			switch (aggIdx)
			{
				case 0:
					array.Add(specification);
					break;
				case < 0:
					array.Add(specification);
					foreach (var item in specification.ChildSpecs)
						array.Add(item);
					break;
				default:

					switch (specification.DepthIndexes.TryGetValue(aggIdx, out var itemArray))
					{
						case true:
							foreach (int idx in itemArray)
							{
								var t = specification.ChildSpecs.ElementAtOrDefault(idx);
								if (t is not null) array.Add(t);
							}
							break;
					}
					break;
			}

			switch (array.Count)
			{
				case 0:
					throw ExceptionFactory.CreateIndexException(aggIdx);
			}
			return array;

		}

		private ISpecification<TEntity> AddAggregateSpecification(D3Specification<TEntity> specification, LambdaExpression reference, LambdaExpression others,
												   bool desc = false,
												   uint sortOrder = 0,
												   bool replaceOldSortOrder = true
												   )
		{
			// Builds one ordering item from others and attaches it directly when reference names a
			// property, or once per aggregate context whose type matches. A sortOrder of 0 appends
			// after existing groups, so with two groups the ordinal becomes 3. The desc flag is
			// stored in IsRequired.
			PropertyInfo? sortProperty = CollectionExtensions2.GetPropertyFromLambda(others);

			if (sortProperty is null)
				throw ExceptionFactory.CreateExpressionException(others!, @"");

			PropertyInfo? property = specification.ResolveAggregateContext(reference, out AggregateContext? aggCtx);

			ComputedItem orderingItem = new()
			{
				IsRequired = desc,
				Property = sortProperty,
				Ordinal = sortOrder is 0 ? (uint)(specification.OrderedGroups.Count + 1) : sortOrder,
				RelatedAggTreeKey = aggCtx?.TreeKey ?? String.Empty
			};
			specification = D3Specification<TEntity>.WithAggregate(specification, aggCtx);

			if (property is not null)
			{
				specification.AddOrderingItem(orderingItem, null);
				return specification;
			}
			foreach (var k in specification.AggregateContexts)
			{
				switch (D3Specification<TEntity>.HasMatchingType(k.Value, orderingItem))
				{ case true:
						orderingItem = D3Specification<TEntity>.CloneAggregateNode(orderingItem);
						orderingItem.RelatedAggTreeKey = k.Value.TreeKey;
						specification.ApplyAggregateLinks(orderingItem, replaceOldSortOrder);
						break;
				}
			}
			return specification;
		}

		/// <summary>
		/// An existing item with the same type, context key and property name is replaced when replace is
		/// true, when it has a higher ordinal, or when it has the same ordinal but a different
		/// IsRequired flag. Otherwise the existing item is kept. An item with no match is added.
		/// </summary>
		private void ApplyAggregateLinks(ComputedItem orderingItem, bool replace)
		{
			bool found = false;

			for (int i = 0; i < OrderedGroups.Count; i++)
			{
				List<ComputedItem> group = OrderedGroups.ElementAt(i).Value;

				for (int j = 0; j < group.Count; j++)
				{
					ComputedItem existing = group[j];

					if (existing.PropertyClrType == orderingItem.PropertyClrType
						&& existing.RelatedAggTreeKey == orderingItem.RelatedAggTreeKey
						&& existing.Property.Name == orderingItem.Property.Name)
					{
						if (replace
							|| existing.Ordinal > orderingItem.Ordinal
							|| existing.Ordinal == orderingItem.Ordinal && existing.IsRequired != orderingItem.IsRequired)
						{
							// The existing item is removed from the group keyed by its own
							// ordinal, then the new item is added.
							OrderedGroups[existing.Ordinal].RemoveAt(j);
							AddOrderingItem(orderingItem, null);
						}

						// A match ends the scan of that group whether or not it was replaced, and
						// it prevents the fallback add below.
						found = true;
						break;
					}
				}
			}

			if (!found)
				AddOrderingItem(orderingItem, null);
		}

		private PropertyInfo? ResolveAggregateContext(LambdaExpression? expression, out AggregateContext? aggCtx)
		{
			// Returns the property named by the lambda, or null when there is none. aggCtx is set
			// to the first context whose property has the same name and declaring type. The
			// property is still returned when no context matches, leaving aggCtx null.
			PropertyInfo? property = expression is not null ? CollectionExtensions2.GetPropertyFromLambda(expression) : null;
			aggCtx = null;

			if (property is null)
				return null;

			foreach (KeyValuePair<string, AggregateContext> item in AggregateContexts)
			{
				if (item.Value.Property.Name == property.Name
					&& item.Value.Property.DeclaringType == property.DeclaringType)
				{
					aggCtx = item.Value;
					break;
				}
			}

			return property;
		}

		protected void AddInnerSpecification(D3CoreSpecification specification)
		{
			// The child's index is recorded under its InnerContextId in DepthIndexes, which
			// CollectSpecifications reads for a positive aggIdx. The index is Count - 1 because it
			// is taken after the add.
			ChildSpecs.Add(specification);
			CollectionExtensions2.AddToListDictionary<int, int>(DepthIndexes, specification.InnerContextId, ChildSpecs.Count - 1, false);
		}

		internal static ISpecification<TEntity> AddCollectionSpecification<T0, T1>(D3Specification<TEntity> specification,
																				   Expression<Func<T0, IEnumerable<T1>>> selector,
																				   int? position,
																				   bool flag,
																				   Expression<Func<T1, IComparable>>[] keySelectors,
																				   ComputeType computeType)
		{
			// A null selector gives a null parent property, so the columns attach to the root
			// entity.
			return D3Specification<TEntity>.AddComputedSpecification<T1>(specification,
																		 selector is not null ? CollectionExtensions2.GetPropertyInfo<T0, IEnumerable<T1>>(selector) : null,
																		 position,
																		 flag,
																		 keySelectors,
																		 computeType);
		}

		/// <summary>
		/// True for an entry at the root of the filter tree, one with no parent key.
		/// </summary>
		private static bool IsRootEntry(KeyValuePair<string, AggregateDescriptor> entry)
		{
			return string.IsNullOrWhiteSpace(entry.Value.ParentTreeKey);
		}

		/// <summary>
		/// Adds one computed column of computeType for each selected property, under the given
		/// parent navigation property, or under the root entity when it is null.
		/// </summary>
		internal static ISpecification<TEntity> AddComputedSpecification<T1>(D3Specification<TEntity> specification,
																			  PropertyInfo? parentProperty,
																			  int? position,
																			  bool flag,
																			  Expression<Func<T1, IComparable>>[] keySelectors,
																			  ComputeType computeType)
		{
			List<CrossColumnSpec> computations = new();

			// Every selector must name a property. The first that does not throws before anything
			// reaches BuildOrdered, and an empty array passes an empty list on.
			foreach (Expression<Func<T1, IComparable>> keySelector in keySelectors)
			{
				PropertyInfo? property = CollectionExtensions2.GetPropertyInfo(keySelector);

				if (property is null)
					throw ExceptionFactory.CreateExpressionException(keySelector, "");

				computations.Add(new CrossColumnSpec(property, computeType, true, false));
			}

			return D3Specification<TEntity>.BuildOrdered<T1>(specification, parentProperty, position, flag, computations);
		}

		internal static ISpecification<TEntity> AddSelectorSpecification<T0, T1>(D3Specification<TEntity> specification,
																				 Expression<Func<T0, T1>> selector,
																				 int? position,
																				 bool flag,
																				 Expression<Func<T1, IComparable>>[] keySelectors,
																				 ComputeType computeType)
		{
			// Resolves a single navigation property as the parent, where
			// AddCollectionSpecification resolves a collection, then delegates the same way.
			return D3Specification<TEntity>.AddComputedSpecification<T1>(specification,
																		 selector is not null ? CollectionExtensions2.GetPropertyInfo<T0, T1>(selector) : null,
																		 position,
																		 flag,
																		 keySelectors,
																		 computeType);
		}
		}
#pragma warning restore S3400
#pragma warning restore S1144
