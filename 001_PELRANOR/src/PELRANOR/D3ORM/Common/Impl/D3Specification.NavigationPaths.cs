/*
 * Links the entity type of another specification to the aggregate contexts already in this one,
 * and grows the context tree that holds these links. TryGetNavPropsRecursively walks each existing
 * context and uses the foreign keys of the entity mappings to find a navigation property between
 * that context's type and the included type. It then reuses a matching context or describes a new
 * child context. Child tree keys come from per-prefix sorted lists of used indexes and per-context
 * counters that live in a SessionState. A joined specification's branch can be copied under a
 * context, and navigation overrides are written into PropertyMap. The small nested filter classes
 * hold loop values for LINQ predicates. They chain to each other through their Owner fields, so an
 * inner predicate can read the outer loop's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl
{
    public partial class D3Specification<TEntity> :
        D3CoreSpecification
        , ISpecification<TEntity>
        , ISpecification
        where TEntity : class
    {

        /// <summary>
        /// Returns true once some foreign key has produced a navigation property. The contexts it
        /// found to reuse come back in joinedContexts, and the unregistered contexts still to be
        /// added come back in newContexts. Both lists are replaced on every call. In the
        /// one-to-many case the keys belong to the included entity and point back at a context's
        /// type. In the other case the keys belong to the context's type and point at the included
        /// entity.
        /// </summary>
        private bool TryGetNavPropsRecursively(
          ref D3CoreSpecification specification,
          bool isOneToManyRecursiveIncludeSpec,
          out List<AggregateContext> joinedContexts,
          out List<AggregateContext> newContexts)
        {
            EntityMapping? entityMapping;
            string idPropPrefix, originalIdPropPrefix;
            // The filter objects exist so that the Where and FirstOrDefault predicates further
            // down can read this call's arguments and the current loop entry.
            var entityTypeFilter = new EntityTypeFilter();
            entityTypeFilter.IsOneToMany = isOneToManyRecursiveIncludeSpec;
            entityTypeFilter.Specification = this;
            entityTypeFilter.EntityType = specification.EntityType;
            newContexts = new();
            joinedContexts = new();
            // When the other specification is for this specification's own entity type and has the
            // same parent-property restriction, no search is made. The context stored under the
            // fixed resource key is joined directly.
            if (EntityType == entityTypeFilter.EntityType
                && ParentPropToIncludeOnly == specification.ParentPropToIncludeOnly)
            {
                joinedContexts.Add(AggregateContexts[StringResources.GetString(12677)]);
                return true;
            }
            EntityMapping? mapping = null;
            D3Context.EntityMappings.TryGetValue(entityTypeFilter.EntityType, out entityMapping);
            bool found = false;
            // In the one-to-many case the foreign keys always come from the included entity's
            // mapping, so mapping is set once here. In the other case it is reloaded for each
            // context inside the loop.
            if (entityTypeFilter.IsOneToMany)
            {
                mapping = entityMapping;
            }
            // The included type must be mapped in both cases, because a new context is built from
            // its mapping.
            if (entityMapping == null)
            {
                throw ExceptionFactory.CreateTypeNotFoundException(entityTypeFilter.EntityType);
            }
            foreach (var entry in AggregateContexts)
            {
                var contextFilter = new ContextKeyFilter();
                contextFilter.Owner = entityTypeFilter;
                contextFilter.Entry = entry;
                if (!contextFilter.Owner.IsOneToMany)
                {
                    D3Context.EntityMappings.TryGetValue(contextFilter.Entry.Value.Property.UnderlyingType, out mapping);
                }
                if (mapping == null)
                {
                    throw ExceptionFactory.CreateTypeNotFoundException(contextFilter.Owner.IsOneToMany
                        ? contextFilter.Owner.EntityType
                        : contextFilter.Entry.Value.Property.UnderlyingType);
                }
                // Only keys whose target name matches what ContextKeyFilter expects are kept. A
                // context with no such key cannot reach the included entity and is skipped.
                var foreignKeys = mapping.ForeignKeys
                    .Where(contextFilter.IsContextKeyMatch)
                    .ToList();
                if (foreignKeys.Count == 0)
                {
                    continue;
                }
                // Once results exist, they are tied to one declaring type. A context whose
                // property type differs from the declaring type of the first collected result adds
                // nothing.
                if (joinedContexts.Count > 0 &&
                    joinedContexts[0].Property.DeclaringType !=
                        contextFilter.Entry.Value.Property.PropertyType)
                {
                    continue;
                }
                if (newContexts.Count > 0 &&
                    newContexts[0].Property.DeclaringType !=
                        contextFilter.Entry.Value.Property.PropertyType)
                {
                    continue;
                }

                for (int i = 0; i < foreignKeys.Count; i += 1)
                {
                    var nameFilter = new EntityNameFilter();
                    nameFilter.Owner = contextFilter;
                    nameFilter.ForeignKey = foreignKeys[i];
                    // Both prefixes wrap the included entity's name in constant characters. They
                    // are appended to the navigation property name to form the token that
                    // MatchesEntityPath compares and that SetAllLocalPaths stores.
                    idPropPrefix = $"{(char)ConstantData.GetInt(12)}{nameFilter.Owner.Owner.EntityType.Name}{(char)ConstantData.GetInt(13)}";
                    originalIdPropPrefix = $"{(char)ConstantData.GetInt(3)}{nameFilter.Owner.Owner.EntityType.Name}{(char)ConstantData.GetInt(4)}";

                    PropertyInfo? navProp;
                    string idPropChainToken;
                    if (nameFilter.Owner.Owner.IsOneToMany)
                    {
                        // The entity name taken from the foreign key property is tried first, in
                        // its plural pattern, against the properties of the context's type.
                        var entityName = D3Context.TryGetEntityNameFromIdProp(nameFilter.ForeignKey.Key);
                        if (entityName != null)
                        {
                            var wildcardFilter = new WildcardPatternFilter();
                            wildcardFilter.Pattern = new Regex(D3CommonHelpers.GetPluralEntityNamePattern(
                                entityName, nameFilter.Owner.Owner.EntityType.Name));
                            navProp = nameFilter.Owner.Entry.Value.Property.UnderlyingType
                                .GetProperties()
                                .FirstOrDefault(wildcardFilter.MatchesWildcardPattern);
                        }
                        else
                        {
                            navProp = null;
                        }
                        if (navProp == null)
                        {
                            // As a fallback, the plural pattern built from the included type's own
                            // name is tried. If that also finds nothing, the collected results are
                            // dropped and the rest of this context's keys are skipped.
                            var secondaryFilter = new WildcardPatternFilter();
                            secondaryFilter.Pattern = new Regex(D3CommonHelpers.GetPluralEntityNamePattern(
                                nameFilter.Owner.Owner.EntityType.Name, nameFilter.Owner.Owner.EntityType.Name));
                            navProp = nameFilter.Owner.Entry.Value.Property.UnderlyingType
                                .GetProperties()
                                .FirstOrDefault(secondaryFilter.MatchesWildcardPattern);
                            if (navProp == null)
                            {
                                // Both lists are emptied, including entries collected for earlier
                                // contexts. The break only leaves the key loop, so the search goes
                                // on with the next context.
                                newContexts.Clear();
                                joinedContexts.Clear();
                                break;
                            }
                        }
                        idPropChainToken = navProp.Name + originalIdPropPrefix;
                    }
                    else
                    {
                        navProp = nameFilter.Owner.Entry.Value.Property.UnderlyingType
                            .GetProperties()
                            .FirstOrDefault(nameFilter.IsEntityNameMatch);
                        // With a parent-property restriction, a navigation property under any
                        // other name is passed over, and the next key is tried.
                        if (specification.ParentPropToIncludeOnly != null
                            && navProp != null
                            && navProp.Name != specification.ParentPropToIncludeOnly.Name)
                        {
                            continue;
                        }
                        if (navProp == null)
                        {
                            newContexts.Clear();
                            joinedContexts.Clear();
                            break;
                        }
                        // Example: for an entity type named Order, a property named Order gives
                        // the token Order. A property named ShipOrder gives ShipOrder followed by
                        // the prefix.
                        idPropChainToken = navProp.Name == nameFilter.Owner.Owner.EntityType.Name
                            ? navProp.Name
                            : navProp.Name + idPropPrefix;
                    }
                    // found is not reset when a later key clears the lists. The method can
                    // therefore return true with both lists empty.
                    found = true;

                    // Every existing context of the included type is a candidate.
                    // MatchesEntityPath with the token decides whether it is the one reached
                    // through this navigation property.
                    var candidates = AggregateContexts
                        .Where(nameFilter.Owner.Owner.IsEntityTypeMatch)
                        .ToList();
                    bool alreadyJoined = false;
                    foreach (var candidate in candidates)
                    {
                        if (joinedContexts.Contains(candidate.Value))
                        {
                            alreadyJoined = true;
                        }
                        else if (MatchesEntityPath(candidate.Value, nameFilter.Owner.Owner.EntityType, idPropChainToken))
                        {
                            joinedContexts.Add(candidate.Value);
                            alreadyJoined = true;
                            // The root aggregate's join flags are merged in with OR. A flag
                            // already set on the reused context stays set.
                            candidate.Value.SQLForceInnerJoin |= specification.RootAggregate.SQLForceInnerJoin;
                            candidate.Value.SQLForceLeftJoin |= specification.RootAggregate.SQLForceLeftJoin;
                            candidate.Value.PushDownInJoinContextUnsafe |= specification.RootAggregate.PushDownInJoinContextUnsafe;
                        }
                    }

                    if (alreadyJoined == false)
                    {
                        // The new context is now the result for this key, so contexts joined
                        // earlier through other keys are dropped from joinedContexts.
                        joinedContexts.Clear();
                        // The new context hangs under the current context's tree key. It takes its
                        // command index and table alias from that context, and it uses the
                        // included type's mapping. It is only returned here, not added to
                        // AggregateContexts.
                        var newAg = new AggregateContext()
                        {
                            CommandIndex = nameFilter.Owner.Entry.Value.CommandIndex,
                            EntityMapping = entityMapping,
                            TableAlias = nameFilter.Owner.Entry.Value.JoinAlias ?? string.Empty,
                            TreeKey = NextChildKeyFor(nameFilter.Owner.Entry.Value, nameFilter.Owner.Owner.IsOneToMany),
                            Property = new MyPropertyInfo
                            {
                                DeclaringType = navProp.DeclaringType ?? nameFilter.Owner.Owner.EntityType,
                                Name = navProp.Name,
                                Property = navProp,
                                PropertyType = navProp.PropertyType,
                            },
                            SQLForceInnerJoin = specification.RootAggregate.SQLForceInnerJoin,
                            SQLForceLeftJoin = specification.RootAggregate.SQLForceLeftJoin,
                            PushDownInJoinContextUnsafe = specification.RootAggregate.PushDownInJoinContextUnsafe,
                            OneToManyReverseFkProp = nameFilter.Owner.Owner.IsOneToMany
                                ? nameFilter.ForeignKey.Key
                                : string.Empty,
                        };
                        // The chain token becomes the new context's local paths, which
                        // MatchesEntityPath can compare against on later calls.
                        newAg.SetAllLocalPaths(idPropChainToken, null);
                        newContexts.Add(newAg);

                        // A parent-property restriction allows one new context per existing
                        // context, so the remaining keys are not tried.
                        if (specification.ParentPropToIncludeOnly != null)
                        {
                            break;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Picks the lowest free child index inside the block that the marker selects. The marker
        /// must be a digit character, or int.Parse throws. The index is recorded in the sorted list
        /// for the prefix, and the result is the prefix and separator followed by the suffix for
        /// the offset within the block.
        /// </summary>
        private string NextFreeChildKey(
            SessionState state, string prefix,
            AggregateContext context,
            AggregateContext referenceContext, char marker)
        {
            // Unless the reference context is one-to-many, certain trailing characters are trimmed
            // from the prefix. Keys that differ only by those characters therefore share one index
            // list.
            if (referenceContext.OneToMany == false)
            {
                prefix = CollectionExtensions2.TrimEndChars(prefix, ConstantData.GetInt(8)) ?? string.Empty;
            }

            // The list for a prefix is created the first time that prefix is seen and is shared
            // through the state by every later call.
            if (state.IndexMap.TryGetValue(
                prefix, out List<int>? usedIndexes) == false)
            {
                usedIndexes = new();
                state.IndexMap.Add(prefix, usedIndexes);
            }

            // Except for one marker, the scans ignore used indexes below the constant threshold,
            // so lower indexes never block the marker's block.
            var upperRangeOnly = marker != ConstantData.GetInt(35);

            int blockStart = int.Parse(marker.ToString()) * ConstantData.GetInt(44);
            int nextIndex = blockStart;
            int position = 0;
            int pushDown = (int)context.PushDownInJoinContextUnsafe;
            // The list stays sorted because each index is inserted at the position where the scan
            // stops. This first scan walks the unbroken run from blockStart. For example, with a
            // blockStart of 0, no skipping and a used list of 0, 1, 2, 5, it stops at 5 with
            // nextIndex 3 and position 3.
            for (; position < usedIndexes.Count; position += 1)
            {
                var usedIndex = usedIndexes.ElementAt(position);
                if (upperRangeOnly
                    &&
                    usedIndex < ConstantData.GetInt(44))
                {
                    continue;
                }

                if (usedIndex != nextIndex)
                {
                    break;
                }
                nextIndex += 1;
            }

            // The counter is read under the reference context's key but written under the new
            // context's key. Each context's stored index therefore raises the start for children
            // placed later with it as the reference.
            if (state.Counters.TryGetValue(
                    referenceContext.TreeKey, out int storedIndex) == false)
            {
                storedIndex = 0;
            }

            // A stored index above the gap, or a nonzero push-down, moves the candidate up. The
            // list is then rescanned from the start to find the insert position. Continuing the
            // example with a stored index of 4 and no push-down: max(3, 5) gives 5. The rescan
            // bumps it to 6 at the used 5, and 6 is inserted at the end.
            if (storedIndex > nextIndex || pushDown != 0)
            {
                nextIndex = Math.Max(nextIndex + pushDown, storedIndex + Math.Max(1, pushDown));
                position = 0;
                for (; position < usedIndexes.Count; position += 1)
                {
                    var usedIndex = usedIndexes.ElementAt(position);
                    if (upperRangeOnly
                        &&
                        usedIndex < ConstantData.GetInt(44))
                    {
                        continue;
                    }
                    // Used indexes below the candidate are passed over, one equal to it moves it
                    // on, and the first used index above it proves the candidate free.
                    if (nextIndex > usedIndex)
                    {
                        continue;
                    }
                    else if (nextIndex == usedIndex)
                    {
                        nextIndex += 1;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // The insert keeps the list sorted, so the next call's scans stay correct.
            usedIndexes.Insert(position, nextIndex);
            // A one-to-many context stores 0, so children placed with it as the reference are not
            // pushed up by this index.
            CollectionExtensions2.AddOrUpdate<string, int>(state.Counters, context.TreeKey,
                context.OneToMany ? 0 : nextIndex, true);
            var suffix = FormatTreeKeySuffix(nextIndex - blockStart, marker);
            return (prefix.Length > 0 ? prefix + StringResources.GetString(12673) : string.Empty)
                + suffix;
        }

        /// <summary>
        /// When registerContext is set, the context is added to this specification under its tree
        /// key and given an alias before the joined branch is copied under it. The branch is copied
        /// in both cases.
        /// </summary>
        private static void CtorInternalSetShortNNames(
            D3Specification<TEntity> specification,
            D3CoreSpecification parentSpecification,
            AggregateContext context,
            int index,
            bool registerContext,
            bool hasDuplicity)
        {
            if (registerContext)
            {
                context.HasDuplicity = hasDuplicity;
                specification.AggregateContexts.Add(context.TreeKey, context);
                specification.AllocateAlias(context);
            }
            CtorInternalAltBranchCreateAggregate(specification, parentSpecification, context, index, registerContext, hasDuplicity);
        }

        /// <summary>
        /// Records in PropertyMap which property stands for the given property. An override applies
        /// even when the navigation property has already been visited. Without an override, a
        /// navigation property is used only on its first visit. A missing or already visited
        /// property returns false and leaves the map unchanged.
        /// </summary>
        private static bool TryGetNavigationPath(D3CoreSpecification specification,
            Dictionary<PropertyInfo, PropertyInfo>? overrides,
            PropertyInfo property, PropertyInfo? navigationProperty,
            HashSet<PropertyInfo>? visited)
        {
            PropertyInfo? p;
            if (overrides != null
                && overrides.ContainsKey(property) == true)
            {
                // An override value of null falls back to navigationProperty, which may itself be
                // null. In that case the property is mapped to null.
                p = overrides[property] ?? navigationProperty;
                if (navigationProperty != null
                    && visited != null)
                {
                    visited.Add(navigationProperty);
                }
            }
            else if (navigationProperty != null
                && (visited == null
                || visited.Contains(navigationProperty) == false))
            {
                // Marking the property as visited means a second call with the same visited set
                // returns false. This stops a cycle of navigation properties from being followed
                // forever.
                p = navigationProperty;
                visited?.Add(navigationProperty);
            }
            else
            {
                return false;
            }

            // The entry is updated in place or added, so a later call for the same property
            // overwrites the earlier choice.
            if (specification.PropertyMap.ContainsKey(property) == true)
            {
                specification.PropertyMap[property] = p;
            }
            else
            {
                specification.PropertyMap.Add(property, p);
            }
            return true;
        }

        /// <summary>
        /// Copies the contexts below the joined specification's root under the given context, so
        /// the whole joined branch exists in this specification. A child already present under the
        /// same parent through the same property is reused instead of added again.
        /// </summary>
        private static void CtorInternalAltBranchCreateAggregate(
            D3Specification<TEntity> specification,
            D3CoreSpecification parentSpecification,
            AggregateContext context,
            int index,
            bool registerContext,
            bool hasDuplicity)
        {
            // Maps the joined specification's tree keys to the contexts they became here. It is
            // seeded so that children of the joined root attach under the given context.
            var branchContexts = new Dictionary<string, AggregateContext>();
            branchContexts.Add(parentSpecification.RootAggregate.TreeKey, context);
            foreach (var entry in parentSpecification.AggregateContexts)
            {
                // A child is copied only if its parent was met earlier in the enumeration.
                // AggregateContexts must therefore list each parent before its children, or that
                // part of the branch is left out.
                if (entry.Value.ParentTreeKey == null
                    || !branchContexts.TryGetValue(entry.Value.ParentTreeKey, out var parent))
                {
                    continue;
                }

                // An existing child is looked for only when the context was not just registered
                // and the source has a property. A freshly registered context has no children yet
                // to reuse.
                var existing = registerContext || entry.Value.Property.Property == null
                    ? null
                    : specification.AggregateContexts.Values.FirstOrDefault(x =>
                        x.ParentTreeKey == parent.TreeKey && MatchesPropertyInfo(x, entry.Value.Property.Property));
                // A reused child still goes into the map, so the source's grandchildren attach
                // under it rather than under a copy.
                if (existing != null)
                {
                    branchContexts.Add(entry.Key, existing);
                    continue;
                }

                // The copy keeps the source's property, mapping and join flags. It takes its
                // command index and table alias from its new parent, and it gets a fresh tree key
                // under that parent.
                var branchContext = new AggregateContext()
                {
                    CommandIndex = parent.CommandIndex,
                    EntityMapping = entry.Value.EntityMapping,
                    TableAlias = parent.JoinAlias ?? string.Empty,
                    TreeKey = specification.NextChildKeyFor(parent, entry.Value.OneToMany),
                    Property = entry.Value.Property,
                    HasDuplicity = hasDuplicity,
                    SQLForceInnerJoin = entry.Value.SQLForceInnerJoin,
                    SQLForceLeftJoin = entry.Value.SQLForceLeftJoin,
                    PushDownInJoinContextUnsafe = entry.Value.PushDownInJoinContextUnsafe,
                    OneToManyReverseFkProp = entry.Value.OneToManyReverseFkProp,
                };
                branchContext.SetAllLocalPaths(entry.Value.EntityLocalPath, null);
                branchContexts.Add(entry.Key, branchContext);
                // Registering the copy before the next entry is read lets the later reuse lookup
                // find it as a parent's child.
                specification.AggregateContexts.Add(branchContext.TreeKey, branchContext);
                specification.AllocateAlias(branchContext);
                specification.BuildLocalPath(branchContext, true);
            }
        }

        /// <summary>
        /// The included entity type, and whether it is included one-to-many.
        /// </summary>
        private class EntityTypeFilter
        {
            /// <summary>
            /// The flag and type of the specification being included. IsOneToMany decides which
            /// side of a foreign key is matched.
            /// </summary>
            public bool IsOneToMany;
            public D3Specification<TEntity> Specification;
            public Type EntityType;

            /// <summary>
            /// Compares the context's underlying type, so a context over a collection of the type
            /// also counts as a match.
            /// </summary>
            public bool IsEntityTypeMatch(KeyValuePair<string, AggregateContext> entry)
            {
                return entry.Value.Property.UnderlyingType == EntityType;
            }
        }

        /// <summary>
        /// One existing context; matches the foreign keys that link it with the included entity.
        /// </summary>
        private class ContextKeyFilter
        {
            public EntityTypeFilter Owner;
            public KeyValuePair<string, AggregateContext> Entry;

            public bool IsContextKeyMatch(KeyValuePair<string, string> foreignKey)
            {
                // One-to-many keys belong to the included entity and point at the context's type;
                // other keys belong to the context's type and point at the included entity.
                return foreignKey.Value == (Owner.IsOneToMany
                    ? Entry.Value.Property.UnderlyingType.Name
                    : Owner.EntityType.Name);
            }
        }

        /// <summary>
        /// One foreign key; matches the navigation property named by it.
        /// </summary>
        private class EntityNameFilter
        {
            public ContextKeyFilter Owner;
            public KeyValuePair<string, string> ForeignKey;

            /// <summary>
            /// Both the exact property type and the name must match. If no entity name can be
            /// derived from the key, the derived name is null, which no property name equals, so
            /// nothing matches.
            /// </summary>
            public bool IsEntityNameMatch(PropertyInfo property)
            {
                return property.PropertyType == Owner.Owner.EntityType
                    && property.Name == Owner.Owner.Specification.D3Context.TryGetEntityNameFromIdProp(ForeignKey.Key);
            }
        }

        /// <summary>
        /// Wraps a compiled pattern so that it can be passed as the FirstOrDefault predicate over a
        /// type's properties.
        /// </summary>
        private class WildcardPatternFilter
        {
            public Regex Pattern;

            public bool MatchesWildcardPattern(PropertyInfo property)
            {
                // IsMatch succeeds on a match anywhere in the name unless the pattern anchors
                // itself. The first matching property in GetProperties order wins.
                return Pattern.IsMatch(property.Name);
            }
        }

    }
}
