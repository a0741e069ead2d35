/*
 * Builds the SQL join clauses for a specification's tree of pattern clauses into a StringBuilder.
 * AppendJoinTree walks each clause recursively. A relation that is not one-to-many becomes one
 * flat join with an ON condition. A one-to-many relation with children becomes a nested block:
 * AppendNestedJoins and AppendJoinCondition write its select list, and the child joins follow with
 * a longer prefix. Child clauses are found by filtering the session's records with a
 * ReferenceFilter, and the shared processed set records visited patterns and keys. The other
 * helpers register tree-key aliases, add column aliases, resolve related aggregates, sort
 * properties into plain and computed sets, and rename descriptor path segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity>, ISpecification where TEntity : class
{
    /// <summary>
    /// The id is written before each join. It is empty at the top level, and each nested block
    /// extends it by one character. The parent is passed on unchanged, except inside a nested
    /// block, where it becomes parent ?? context.
    /// </summary>
    private void AppendJoinTree(SessionState session, StringBuilder sb, PatternClause clause, string id,
        AggregateContext? parent, HashSet<string> processed)
    {
        // The tree-key alias is registered for every session except RootAliasInfo itself.
        if (!ReferenceEquals(session, RootAliasInfo))
            RegisterTreeKeyAlias(session, clause.JoinContext, parent);

        // A non-empty id means the clause sits inside a nested block, so both aliases take the
        // quoted, join-prefixed form.
        var inNestedBlock = id.Length > 0;
        var context = clause.JoinContext;
        var alias = GetQuotedAlias(clause, false, inNestedBlock);
        var ownerContext = GetOwnerContext(clause);
        var parentAlias = GetQuotedAlias(clause, true, inNestedBlock);
        // The first join keyword is used only when the context doesn't force an inner join and the
        // clause's Owner is non-default.
        var joinType = !context.SQLForceInnerJoin && clause.Owner != default
            ? StringResources.GetString(15955)
            : StringResources.GetString(15950);
        var childItems = GetChildItems(session, clause);

        // The pattern is marked before any SQL is written, so every recursive call sees it already
        // processed.
        processed.Add(clause.Pattern);

        // This branch matches the child table's primary key against a column on the parent alias.
        if (!context.OneToMany)
        {
            string parentCondition;

            // When the tree key equals RelationPath, the parent column comes from the owner's
            // reverse foreign key property. Otherwise it comes from a foreign key name built from
            // EntityIdPropFormat and this property's name.
            if (context.TreeKey == RelationPath)
            {
                parentCondition = parentAlias + (char)ConstantData.GetInt(33) +
                                  ResolveDbColumn(ownerContext.TreeKey, clause, true, ownerContext.OneToManyReverseFkProp, false);
            }
            else
            {
                var fkProp = string.Format(D3Context.EntityIdPropFormat, context.Property.Name);
                parentCondition = parentAlias + (char)ConstantData.GetInt(33) +
                                  ResolveDbColumn(ownerContext.TreeKey, clause, true, fkProp, false);
            }

            var ownCondition = alias + (char)ConstantData.GetInt(33) +
                               ResolveDbColumn(context.TreeKey, clause, false, context.EntityMapping.PrimaryKeyPropName, false);

            sb.Append($"{id}{joinType}{StringResources.GetString(15940)}{context.EntityMapping.Table}{StringResources.GetString(15997)}{alias}{StringResources.GetString(15992)}{parentCondition}{StringResources.GetString(15991)}{ownCondition}");

            // Children are joined flat after this join, with the same id and parent.
            if (childItems.Count <= 0) return;

            foreach (var childItem in childItems)
                AppendJoinTree(session, sb, childItem, id, parent, processed);

            return;
        }

        // For one-to-many the direction is reversed: the child's reverse foreign key is matched
        // against the owner's primary key.
        var ownColumn = alias + (char)ConstantData.GetInt(33) +
                        ResolveDbColumn(context.TreeKey, clause, true, context.OneToManyReverseFkProp, false);
        var parentColumn = parentAlias + (char)ConstantData.GetInt(33) +
                           ResolveDbColumn(ownerContext.TreeKey, clause, false, ownerContext.EntityMapping.PrimaryKeyPropName, false);
        // A join in a nested block targets the quoted alias that is already in use; otherwise the table is
        // aliased by its plain context alias name.
        var tableAlias = inNestedBlock ? alias : GetQuotedAlias(clause, false, false);

        // The block is written in a fixed order: header, select list, table, child joins, then the
        // closing condition on the outer alias.
        if (childItems.Count > 0)
        {
            var stack = new Stack<PatternClause>();
            // Every join inside the block is prefixed by joinId, which is one character longer
            // than id, so it is nested one level deeper.
            var joinId = id + (char)ConstantData.GetInt(31);

            sb.Append($"{id}{joinType}{StringResources.GetString(15987)}");
            sb.Append(joinId).Append(StringResources.GetString(15979));

            var aliases = GetColumnAliasesByKey(context);
            var fkColumn = QuoteDbName(context.OneToManyReverseFkProp);

            // The closing condition reads the reverse foreign key through the block alias, so that
            // column is added to the select list when it is not already there.
            if (fkColumn != null && !aliases.ContainsKey(fkColumn))
                _AddColumnAlias(aliases, clause, null, context.OneToManyReverseFkProp, null, parent, 0);

            // Passing isNested as true keeps a separator from being written before the first
            // column of the list.
            AppendNestedJoins(session, parent, sb, clause, clause, childItems, aliases, true, null, stack);

            sb.AppendLine();
            sb.Append(joinId);
            sb.Append($"{StringResources.GetString(15971)}{context.EntityMapping.Table}{StringResources.GetString(15997)}{tableAlias}");

            foreach (var childItem in childItems)
                AppendJoinTree(session, sb, childItem, joinId, parent ?? context, processed);

            sb.Append(id);
            sb.Append($"{StringResources.GetString(15897)}{alias}{StringResources.GetString(15992)}{parentColumn}{StringResources.GetString(15991)}{ownColumn}");
            return;
        }

        // Without children, the one-to-many relation is a single flat join.
        sb.Append($"{id}{joinType}{StringResources.GetString(15940)}{context.EntityMapping.Table}{StringResources.GetString(15997)}{alias}{StringResources.GetString(15992)}{parentColumn}{StringResources.GetString(15991)}{ownColumn}");
    }

    /// <summary>
    /// Columns are written only when the session has entries. A separator goes before the first
    /// column of every clause below the root, so all columns from successive clauses form one
    /// continuous list.
    /// </summary>
    private void AppendNestedJoins(SessionState session, AggregateContext? context, StringBuilder sb, PatternClause root,
        PatternClause current, List<PatternClause>? children, Dictionary<string, string> aliases, bool isNested,
        string? ownerAlias, Stack<PatternClause> stack)
    {
        var alias = GetQuotedAlias(current, false, true);

        if (session.Entries.Count != 0)
        {
            if (!isNested)
                sb.Append(StringResources.GetString(15879));

            AppendJoinCondition(sb, alias, root, current, aliases, 0, stack);

            // Index 0 is written above. With three aliases the output is column 0, separator,
            // column 1, separator, column 2.
            for (var i = 1; i < aliases.Count; i++)
            {
                sb.Append(StringResources.GetString(15879));
                AppendJoinCondition(sb, alias, root, current, aliases, i, stack);
            }
        }

        // Children are passed in only on the first call; recursive calls pass null and look them
        // up here.
        if (children == null)
            children = GetChildItems(session, current);

        if (children.Count == 0) return;

        // The alias is handed down only when Owner equals ConstantData.GetInt(7). An ownerAlias
        // already received takes precedence, so the first such ancestor's alias reaches all of its
        // descendants.
        var childOwnerAlias = (int)current.Owner == ConstantData.GetInt(7) ? alias : null;

        foreach (var child in children)
        {
            // Each child writes the column aliases of its own join context.
            AppendNestedJoins(session, context, sb, root, child, null, GetColumnAliasesByKey(child.JoinContext), false,
                ownerAlias ?? childOwnerAlias, stack);
        }
    }

    private void AppendJoinCondition(StringBuilder sb, string alias, PatternClause root, PatternClause current,
        Dictionary<string, string> aliases, int index, Stack<PatternClause> stack)
    {
        // Writes the column at index of the nested block's select list, read through the clause's
        // alias. A column whose resolved name differs from its quoted name is labelled with it.
        var column = aliases.ElementAt(index);

        sb.Append(alias).Append((char)ConstantData.GetInt(33)).Append(column.Key);

        if (column.Value != null && column.Value != column.Key)
            sb.Append(StringResources.GetString(15997)).Append(column.Value);
    }

    /// <summary>
    /// The quoted form is the join prefix character plus the pattern, with one substring removed,
    /// quoted by D3Context. When the source clause (or its parent) is null, the root aggregate's
    /// alias name stands in. The unquoted form is the alias name of the clause's own context, or of
    /// its owner's.
    /// </summary>
    private string GetQuotedAlias(PatternClause clause, bool fromParent, bool quoted)
    {
        if (quoted)
        {
            var source = fromParent ? clause.Parent : clause;
            var pattern = source?.Pattern ?? GetAliasName(RootAggregate);

            return D3Context.GetDbNameQuoted(
                $"{D3Context.JoinPrefixChar}{pattern.Replace(StringResources.GetString(16093), string.Empty)}");
        }

        var context = fromParent ? GetOwnerContext(clause) : clause.JoinContext;
        return GetAliasName(context);
    }

    /// <summary>
    /// Returns a new list of every session record that the ReferenceFilter matches against the
    /// clause.
    /// </summary>
    private List<PatternClause> GetChildItems(SessionState session, PatternClause clause)
    {
        var filter = new ReferenceFilter();
        filter.Reference = clause;

        return session.Records.Values.Where(filter.MatchesReference).ToList();
    }

    /// <summary>
    /// The column reference is built from the parent, or from the context itself when there is no
    /// parent. With child specs, the option is set only if AliasToId knows that reference, and it
    /// stores the id plus one as text (id 4 is stored as "5"). Without child specs, it stores the
    /// reference itself.
    /// </summary>
    private void RegisterTreeKeyAlias(SessionState session, AggregateContext context, AggregateContext? parent)
    {
        var owner = parent ?? context;
        var columnRef = BuildDbColumnRef(owner, context.TreeKey, context.EntityMapping.PrimaryKeyPropName, false);

        if (AllChildSpecs.Count > 0)
        {
            if (AliasToId.TryGetValue(columnRef, out var aliasId))
            {
                CollectionExtensions2.AddOrUpdate(session.Options, context.TreeKey, (aliasId + 1).ToString(), true);
            }
        }
        else
        {
            CollectionExtensions2.AddOrUpdate(session.Options, context.TreeKey, columnRef, true);
        }
    }

    /// <summary>
    /// A second call with the same key and set returns null, so each tree key is resolved only once
    /// per processed set.
    /// </summary>
    private string? ResolveTreeKeyOnce(AggregateContext context, string treeKey, HashSet<string> processed, bool quoted)
    {
        if (processed.Contains(treeKey))
            return null;

        processed.Add(treeKey);
        return ResolveDbName(context, treeKey, quoted);
    }

    private void AddPropertyPath(PatternClause clause, string propertyPath, HashSet<string> processed, AggregateContext context)
    {
        _AddColumnAliasIfPresent(clause, null, propertyPath, processed, context, 0);
    }

    /// <summary>
    /// After the property's alias is added, the related aggregate's tree key gets its column name.
    /// </summary>
    private void AddRelatedPath(PatternClause clause, ContextBaseItem item, HashSet<string> processed, AggregateContext context)
    {
        _AddColumnAliasIfPresent(clause, null, item.Property.Name, processed, context, 0);
        EnsureColumnName(item.RelatedAggTreeKey, item);
    }

    /// <summary>
    /// Returns early, with found false and isPending unchanged, unless the group key is processed
    /// or the mapping is the primary key. Otherwise it adds a join for each group entry whose
    /// trimmed key equals the context's tree key, replacing any existing item. The alias comes from
    /// the last join added. isPending becomes true even when no entry matched.
    /// </summary>
    private void ResolveRelatedItem(Dictionary<string, PatternClause> items, AggregateContext context,
        SortedList<string, List<CrossColumnSpec>> groups, KeyValuePair<string, List<CrossColumnSpec>> group,
        HashSet<string> processed, PropertyMapping mapping, ref bool isPending, out bool found, out string? alias)
    {
        var treeFilter = new TreeFilter();
        treeFilter.Aggregate = context;

        found = false;
        alias = null;

        if (!processed.Contains(group.Key) && mapping.Property != context.EntityMapping.PrimaryKeyPropName)
            return;

        var related = ChildAliasInfo.Records.Values.FirstOrDefault(treeFilter.MatchesTree);

        foreach (var entry in groups)
        {
            if (CollectionExtensions2.TrimEndDefault(entry.Key) == context.TreeKey)
            {
                var entryContext = AggregateContexts[entry.Key];

                CollectionExtensions2.AddOrUpdate(items, entryContext.TreeKey,
                    _AddJoinClause(ChildAliasInfo, related, entryContext, out alias, false), true);

                found = true;
            }
        }

        isPending = true;
    }

    private void ProcessPropertyGroups(SortedList<string, List<CrossColumnSpec>> groups,
        Dictionary<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> mappings, ContextBaseItem item,
        HashSet<string> processed)
    {
        // Mappings of a related aggregate are collected at most once per tree key, and only when
        // the groups are non-empty and don't already hold that key.
        if (groups.Count > 0 && !groups.ContainsKey(item.RelatedAggTreeKey) && !processed.Contains(item.RelatedAggTreeKey))
        {
            processed.Add(item.RelatedAggTreeKey);

            Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>? existing = null;

            CollectMappings(this, false, mappings, groups, ref existing, AggregateContexts[item.RelatedAggTreeKey]);
        }
    }

    /// <summary>
    /// Only specs with IsNullsFirst and a JoinProperty count. The spec's own Property is included
    /// only when Compute is default.
    /// </summary>
    private void CollectComputedProperties(CrossColumnSpec spec, HashSet<PropertyInfo> plainProperties,
        HashSet<PropertyInfo> computedProperties)
    {
        if (!spec.IsNullsFirst || spec.JoinProperty == null)
            return;

        if (spec.Compute == default)
            CollectComputedProperty(spec, plainProperties, computedProperties, spec.Property);

        CollectComputedProperty(spec, plainProperties, computedProperties, spec.JoinProperty);
        CollectComputedProperty(spec, plainProperties, computedProperties, spec.SecondaryProperty);
        CollectComputedProperty(spec, plainProperties, computedProperties, spec.ConditionProperty);
    }

    private void CollectComputedProperty(CrossColumnSpec spec, HashSet<PropertyInfo> plainProperties,
        HashSet<PropertyInfo> computedProperties, PropertyInfo? property)
    {
        if (property == null)
            return;

        // With a default Compute every property is plain. Otherwise a property is computed only if
        // PropertySet doesn't already contain it.
        if (spec.Compute == default)
        {
            plainProperties.Add(property);
            return;
        }

        if (!PropertySet.Contains(property))
            computedProperties.Add(property);
    }

    /// <summary>
    /// Nothing changes when the index is past Names or the name is already there. Every occurrence
    /// of the old name in Expression is replaced.
    /// </summary>
    private void SetPathSegment(ColumnDescriptor? descriptor, string name, int index)
    {
        if (descriptor == null || descriptor.Names.Count == 0)
            return;

        var current = descriptor.Names.ElementAtOrDefault(index);

        if (current == null || current == name)
            return;

        descriptor.Expression = descriptor.Expression.Replace(current, name);

        if (descriptor.Aliases.Count > index)
        {
            descriptor.Aliases[index] = name;
            return;
        }

        // Aliases is padded with nulls so the name lands at index. With two aliases and index 4,
        // two nulls are added and the name goes at position 4.
        while (descriptor.Aliases.Count < index)
            descriptor.Aliases.Add(null);

        descriptor.Aliases.Add(name);
    }
}
