/*
 * Builds and rewrites the tree of filter entries behind a specification of TEntity, where each
 * entry is stored in FilterEntries under a tree key. NegateSpecification inverts an existing tree
 * in place by flipping its logical connectives, grouping flags and comparison operators. The
 * static matching helpers compare aggregate contexts by underlying type, join alias, entity path
 * or declaring property. The LogicalOp helpers strip, test or add flag bits against
 * DefaultLogicalOp. AppendNode adds conditions, with an optional new group node, and advances the
 * caller's ref cursor and index so that the next call continues from the new position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl
{
    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification
        where TEntity : class
    {
        /// <summary>
        /// Negates the tree of the specification returned by WithAggregateSpecification, mutating
        /// those entries in place rather than building new ones.
        /// </summary>
        private static ISpecification<TEntity> NegateSpecification(D3Specification<TEntity> specification)
        {
            // All later reads and writes act on the returned specification, not on the argument
            // passed in.
            specification = WithAggregateSpecification(specification, null);
            var parentTreeKey = string.Empty;
            var lastNode = specification.FilterEntries.LastOrDefault();
            var criteria = lastNode.Key;
            // When there are no entries or the last key is blank, nothing is changed. The final
            // break makes the body run at most once.
            while (!string.IsNullOrWhiteSpace(criteria))
            {
                lastNode = specification.FilterEntries.FirstOrDefault();

                // parentTreeKey is built only when the first entry is a logical node. Otherwise it
                // stays empty, and every entry longer than one character is a candidate for
                // negation.
                if (lastNode.Value is LogicalNode)
                {
                    // The last entry's key is split on the tree-key separator. One resource
                    // segment is appended for each part that comes before the first part equal to
                    // the stop segment, with a joining segment between them.
                    var mainCriteriaParts =
                        criteria.Split((char)ConstantData.GetInt(37), StringSplitOptions.None);
                    for (var i = 0; i < mainCriteriaParts.Length; i++)
                    {
                        if (mainCriteriaParts[i] == StringResources.GetString(12725))
                        {
                            break;
                        }

                        if (parentTreeKey.Length > 0)
                        {
                            parentTreeKey += StringResources.GetString(12721);
                        }

                        parentTreeKey += StringResources.GetString(12725);
                    }
                }

                for (var i = 0; i < specification.FilterEntries.Count; i++)
                {
                    var node = specification.FilterEntries.ElementAt(i);
                    // Entries whose key is no longer than parentTreeKey, including the prefix
                    // entry itself, are left unchanged.
                    if (node.Key.Length <= parentTreeKey.Length)
                    {
                        continue;
                    }

                    // The remainder starts one character past parentTreeKey, skipping the
                    // separator. Entries whose remainder ends in the separator are left unchanged.
                    if (node.Key.Substring(parentTreeKey.Length + 1).EndsWith((char)ConstantData.GetInt(37)))
                    {
                        continue;
                    }

                    // Each logical operator is replaced by its complement: AND and OR swap, and so
                    // do the AND/OR parts of a combination with DuplicitAnd/DuplicitOr. Any other
                    // value becomes AND.
                    switch (node.Value.LogicalOp)
                    {
                        case LogicalOp.AND:
                            node.Value.LogicalOp = LogicalOp.OR;
                            break;
                        case LogicalOp.OR:
                            node.Value.LogicalOp = LogicalOp.AND;
                            break;
                        case LogicalOp.AND | LogicalOp.DuplicitAnd:
                            node.Value.LogicalOp = LogicalOp.OR | LogicalOp.DuplicitOr;
                            break;
                        case LogicalOp.OR | LogicalOp.DuplicitOr:
                            node.Value.LogicalOp = LogicalOp.AND | LogicalOp.DuplicitAnd;
                            break;
                        case LogicalOp.AND | LogicalOp.DuplicitOr:
                            node.Value.LogicalOp = LogicalOp.OR | LogicalOp.DuplicitAnd;
                            break;
                        case LogicalOp.OR | LogicalOp.DuplicitAnd:
                            node.Value.LogicalOp = LogicalOp.AND | LogicalOp.DuplicitOr;
                            break;
                        default:
                            node.Value.LogicalOp = LogicalOp.AND;
                            break;
                    }

                    // Grouping on logical nodes is toggled, and they skip the operator switch
                    // because they carry no comparison.
                    if (node.Value is LogicalNode binaryNode)
                    {
                        binaryNode.IsGrouped = !binaryNode.IsGrouped;
                        continue;
                    }

                    // Entries that are neither logical nodes nor operator conditions keep only the
                    // flipped LogicalOp from above.
                    if (node.Value is not OperatorCondition baseNode)
                    {
                        continue;
                    }

                    // Comparison operators are replaced by their logical complement, so a strict
                    // bound becomes the opposite inclusive bound: GREATER_THAN becomes
                    // LESS_THAN_OR_EQUAL, not LESS_THAN. Any operator not listed,
                    // Bitwise_AND_INCLUDED included, becomes Bitwise_AND_EXCLUDED.
                    switch (baseNode.Op)
                    {
                        case Operator.IN:
                            baseNode.Op = Operator.NOT_IN;
                            break;
                        case Operator.NOT_IN:
                            baseNode.Op = Operator.IN;
                            break;
                        case Operator.EQUALS:
                            baseNode.Op = Operator.NOT_EQUAL;
                            break;
                        case Operator.NOT_EQUAL:
                            baseNode.Op = Operator.EQUALS;
                            break;
                        case Operator.GREATER_THAN:
                            baseNode.Op = Operator.LESS_THAN_OR_EQUAL;
                            break;
                        case Operator.GREATER_THAN_OR_EQUAL:
                            baseNode.Op = Operator.LESS_THAN;
                            break;
                        case Operator.LESS_THAN:
                            baseNode.Op = Operator.GREATER_THAN_OR_EQUAL;
                            break;
                        case Operator.LESS_THAN_OR_EQUAL:
                            baseNode.Op = Operator.GREATER_THAN;
                            break;
                        case Operator.LIKE:
                            baseNode.Op = Operator.NOT_LIKE;
                            break;
                        case Operator.NOT_LIKE:
                            baseNode.Op = Operator.LIKE;
                            break;
                        case Operator.Bitwise_AND_EXCLUDED:
                            baseNode.Op = Operator.Bitwise_AND_INCLUDED;
                            break;
                        default:
                            baseNode.Op = Operator.Bitwise_AND_EXCLUDED;
                            break;
                    }
                }

                break;
            }

            return specification;
        }

        /// <summary>
        /// Matches when the aggregate's underlying property type is exactly the item's CLR property
        /// type.
        /// </summary>
        private static bool HasMatchingType(AggregateContext aggregate, ContextBaseItem item)
        {
            return aggregate.Property.UnderlyingType == item.PropertyClrType;
        }

        /// <summary>
        /// Returns true when both contexts share an underlying type and either a prefix from paths
        /// plus the other's alias equals this alias, or lastPath is this alias plus the separator.
        /// In the second case that parent path is recorded in paths.
        /// </summary>
        private static bool MatchesAggregatePath(AggregateContext aggregate, AggregateContext aggregateAnother,
            List<string> paths, string lastPath)
        {
            string? parentPath;
            var isSameType = HasSameUnderlyingType(aggregate, aggregateAnother, null);
            if (isSameType)
            {
                var rawLastPath = aggregateAnother.JoinAlias;
                // When the other alias has no separator or is null, the index is -1. Only paths[0]
                // is then tried, and originalLastPath becomes the whole alias because the slice
                // starts at 0.
                var lastPathTokenIndex = rawLastPath == null ? -1 : rawLastPath.IndexOf((char)ConstantData.GetInt(33));
                var numSubPath = lastPathTokenIndex == -1 ? 1 : paths.Count;
                string? originalLastPath = rawLastPath == null
                    ? default
                    : rawLastPath[(lastPathTokenIndex + 1)..];
                // paths must be non-empty here, since paths[0] is read on the first pass. Example:
                // with paths [p0, p1] and another alias "x<sep>y", pass 0 tests p0 + "x<sep>y" and
                // pass 1 tests p1 + "y".
                for (var j = 0; j < numSubPath; j++)
                {
                    // Pass 0 compares against the full other alias. Later passes compare against
                    // the part after the first separator.
                    if (j != 0 || aggregate.JoinAlias != paths[0] + aggregateAnother.JoinAlias)
                    {
                        if (j <= 0)
                        {
                            continue;
                        }

                        if (aggregate.JoinAlias != paths[j] + originalLastPath)
                        {
                            continue;
                        }
                    }

                    return true;
                }
            }

            if (isSameType)
            {
                // Reached only when no prefix matched. It accepts a direct parent link only when
                // the other context's tree key length is 1.
                parentPath = aggregate.JoinAlias + (char)ConstantData.GetInt(33);
                if (aggregateAnother.TreeKeyLength != 1)
                {
                    return false;
                }

                // A successful parent match is added to paths so that later calls can try it as a
                // prefix.
                if (parentPath != null && lastPath == parentPath)
                {
                    CollectionExtensions2.AddIfAbsent(paths, parentPath);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Contexts already in visited never match. With a null set, as MatchesAggregatePath
        /// passes, this is a plain type comparison.
        /// </summary>
        private static bool HasSameUnderlyingType(AggregateContext aggregate, AggregateContext aggregateAnother,
            HashSet<AggregateContext>? visited)
        {
            if (visited == null || !visited.Contains(aggregate))
            {
                return aggregate.Property.UnderlyingType == aggregateAnother.Property.UnderlyingType;
            }

            return false;
        }

        /// <summary>
        /// A match on the type name needs the underlying type to be that same type. Otherwise the
        /// path is compared against EntityLocalPath.
        /// </summary>
        private static bool MatchesEntityPath(AggregateContext aggregate, Type type, string propertyPath)
        {
            if (type.Name != propertyPath || aggregate.Property.UnderlyingType != type)
            {
                return aggregate.EntityLocalPath == propertyPath;
            }

            return true;
        }

        /// <summary>
        /// Both the declaring type and the name must agree, so an inherited property seen through a
        /// different declaring type does not match.
        /// </summary>
        private static bool MatchesPropertyInfo(AggregateContext aggregate, PropertyInfo property)
        {
            if (aggregate.Property.DeclaringType == property.DeclaringType)
            {
                return aggregate.Property.Name == property.Name;
            }

            return false;
        }

        /// <summary>
        /// True when logicalOp has no bits outside DefaultLogicalOp. A zero value also counts as
        /// default-only.
        /// </summary>
        private bool HasOnlyDefaultFlags(LogicalOp logicalOp)
        {
            if ((logicalOp | DefaultLogicalOp) == DefaultLogicalOp)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears every DefaultLogicalOp bit and keeps the rest, so a value made of default bits
        /// plus X yields X, and a default-only value yields zero.
        /// </summary>
        private static LogicalOp RemoveDefaultFlags(LogicalOp logicalOp)
        {
            return (logicalOp | DefaultLogicalOp) ^ DefaultLogicalOp;
        }

        private static LogicalOp NormalizeFlag(LogicalOp logicalOp)
        {
            // Adds OR when it is already fully set, otherwise adds AND; the original bits
            // are always kept.
            return logicalOp | ((logicalOp & LogicalOp.OR) == LogicalOp.OR
                ? LogicalOp.OR
                : LogicalOp.AND);
        }

        private LogicalOp ReduceToAndOr(LogicalOp? logicalOp)
        {
            // Null and the zero value both give AND. Otherwise the result is OR only when all
            // OR bits are present.
            if (logicalOp == null || logicalOp == default)
            {
                return LogicalOp.AND;
            }

            return (logicalOp & LogicalOp.OR) != LogicalOp.OR
                ? LogicalOp.AND
                : LogicalOp.OR;
        }

        /// <summary>
        /// Adds conditions to FilterEntries, either under a new LogicalNode or, when merged, under
        /// their existing tree keys. On return, current points to the new group node or to the last
        /// merged condition. index is adjusted only in the root-level key cases.
        /// </summary>
        private void AppendNode(ref int index, List<KeyValuePair<string, AggregateDescriptor>> entries,
            Stack<(LogicalNode, LogicalNode)> stack, ref AggregateDescriptor? current, LogicalNode? parent,
            List<OperatorCondition> conditions, LogicalOp? parentLogicalOp, LogicalOp logicalOp, bool merge)
        {
            // conditions must be non-empty, because First throws on an empty list.
            var nodeLogicalOp = conditions.First().Logic;
            if (HasOnlyDefaultFlags(nodeLogicalOp))
            {
                // A condition without its own connective inherits the parent's, defaulting to OR,
                // and NormalizeFlag then adds the OR or AND bit.
                nodeLogicalOp = NormalizeFlag(parentLogicalOp ?? LogicalOp.OR);
            }

            (LogicalNode, LogicalNode)? latestNode = stack.Count > 0 ? stack.Peek() : null;

            // Merging skips the new group and needs all of these: merging requested, a parent
            // present, the node's non-default bits equal to logicalOp, the stack top empty, or
            // current null, or a top group with one child, and every entry using logicalOp. An
            // empty entries list satisfies the last test.
            var isMerged = merge
                           && parent != null
                           && RemoveDefaultFlags(nodeLogicalOp) == logicalOp
                           && (!latestNode.HasValue || current == null || latestNode.Value.Item2.ChildrenCount == 1)
                           && entries.Count(entry => entry.Value.LogicalOp == logicalOp) == entries.Count;

            LogicalNode? groupNode = null;
            if (!isMerged)
            {
                string treeKey;
                // For a root-level group, index is rewound by the number of conditions to form the
                // key and then advanced by one. Example: index 5 with 3 conditions gives a key
                // from 2 and leaves index at 3.
                if (stack.Count == 0 && current == null)
                {
                    index -= conditions.Count;
                    treeKey = FormatTreeKeySuffix(index, null);
                    index++;
                }
                else if (stack.Count == 0)
                {
                    // When the cursor is still the parent, the new group becomes the parent's next
                    // child.
                    if (ReferenceEquals(current, parent))
                    {
                        treeKey = NextChildKey(parent!);
                    }
                    else if (string.IsNullOrWhiteSpace(current!.ParentTreeKey))
                    {
                        // A cursor with no parent key is a root entry, so the new group gets a
                        // root key in the same way as the first case.
                        index -= conditions.Count;
                        treeKey = FormatTreeKeySuffix(index, null);
                        index++;
                    }
                    else
                    {
                        // The sibling number is read from the fixed-width numeric suffix of the
                        // cursor's key and incremented by one. int.Parse throws if that suffix is
                        // not numeric.
                        var suffixLength = ConstantData.GetInt(7);
                        var siblingIndex = int.Parse(current.TreeKey.Substring(current.TreeKey.Length - suffixLength,
                            suffixLength)) + 1;
                        treeKey = current.ParentTreeKey + (char)ConstantData.GetInt(37) +
                                  FormatTreeKeySuffix(siblingIndex, null);
                    }
                }
                else
                {
                    // Inside an open group, the new node becomes the next child of the top group
                    // on the stack.
                    treeKey = NextChildKey(stack.Peek().Item2);
                }

                // The group starts with one child, at depth 1 for a root, or at the cursor's Depth
                // otherwise.
                groupNode = new LogicalNode
                {
                    Operation = nodeLogicalOp,
                    ChildrenCount = 1,
                    Level = current == null ? 1 : current.Depth,
                    TreeKey = treeKey
                };
                FilterEntries.Add(groupNode.TreeKey, groupNode);
                // The new group becomes the cursor, so the caller's next append builds relative to
                // it.
                current = groupNode;
            }

            for (var i = 0; i < conditions.Count; i++)
            {
                var condition = conditions[i];
                // Only the first condition carries the group's connective. Each later one is
                // joined by logicalOp.
                condition.Logic = i == 0 ? nodeLogicalOp : logicalOp;

                if (groupNode != null)
                {
                    // Conditions take child keys from the new group in order.
                    condition.TreeKey = NextChildKey(groupNode);
                }
                else if (i == conditions.Count - 1)
                {
                    // When merged, conditions keep their own keys and the last one becomes the
                    // cursor.
                    current = condition;
                }

                FilterEntries.Add(condition.TreeKey, condition);
            }
        }
    }
}
