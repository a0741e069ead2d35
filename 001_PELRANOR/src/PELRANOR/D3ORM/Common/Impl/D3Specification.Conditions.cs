/*
 * Builds condition text and column bindings for the table mappings of a specification, all keyed
 * by each mapping's TreeKey. CollectMappings walks a mapping and its ancestors through
 * ParentTreeKey and pushes each level's specs into the sorted dependency list through
 * AppendPropertyBindings; AddBinding adds single specs to the same kind of list. BuildWhereClause
 * turns one CrossColumnSpec into text by calling AppendCondition several times on a shared
 * StringBuilder, threading the insertion point, the last operand and a prefix flag between calls
 * by ref. ResolveDbName numbers repeated names through the shared ChildAliasInfo tables, and
 * ProcessPropertyBinding filters columns before AddColumnEntry.
 */
using System.Linq;

namespace PELRANOR.D3ORM.Common.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;
    using Abstract;
    using PELRANOR.D3ORM.Common.Extensions;
    using Models;

    public partial class D3Specification<TEntity> : D3CoreSpecification, ISpecification<TEntity> where TEntity : class
    {
        /// <summary>
        /// Returns a name that is unique among those seen so far through ChildAliasInfo.Weights. A
        /// null name returns null and records nothing.
        /// </summary>
        private string ResolveDbName(AggregateContext tableMapping, string dbName, bool addPrefix)
        {
            if (dbName == null)
            {
                return null;
            }
            // A failed TryGetValue leaves aliasIndex at 0, so the first time a name is seen it is
            // recorded with weight 0 and returned unchanged.
            if (!ChildAliasInfo.Weights.TryGetValue(dbName, out var aliasIndex))
            {
                ChildAliasInfo.Weights.Add(dbName, aliasIndex);
                return dbName;
            }
            // Without addPrefix a repeated name comes back as is and its weight is not raised, so
            // later calls number from the same count.
            if (!addPrefix)
            {
                return dbName;
            }
            // Example: "Id" is first seen with weight 0; a second call with addPrefix raises it to
            // 1 and builds ConcatDbName("Id", "1", false); a third call gives the suffix "2".
            aliasIndex += 1;
            ChildAliasInfo.Weights[dbName] = aliasIndex;
            // Each table mapping has its own map from original name to alias, created on first
            // use, so aliases can be looked up per TreeKey.
            if (!ChildAliasInfo.Groups.TryGetValue(tableMapping.TreeKey, out var dbNames))
            {
                dbNames = new Dictionary<string, string>();
                ChildAliasInfo.Groups.Add(tableMapping.TreeKey, dbNames);
            }
            var alias = D3Context.ConcatDbName(dbName, aliasIndex != 0 ? aliasIndex.ToString() : string.Empty, false);
            // The last alias made for a name replaces the earlier one in this mapping's group.
            CollectionExtensions2.AddOrUpdate(dbNames, dbName, alias, true);
            return alias;
        }

        /// <summary>
        /// Copies every spec of every property in the temporary map into the list under this
        /// mapping's single TreeKey, marking each with saveIt through ComputeMarker. A null map
        /// adds nothing.
        /// </summary>
        private static void AppendPropertyBindings(SortedList<string, List<CrossColumnSpec>> definedTableDependencies, AggregateContext tableMapping, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>> temporaryTableDependencies, bool saveIt)
        {
            var marker = new ComputeMarker { computeFlag = saveIt };
            if (temporaryTableDependencies == null)
            {
                return;
            }
            foreach (var dependencyPair in temporaryTableDependencies)
            {
                // The first property that creates the list passes its specs through
                // ApplyComputeFlag; every property after that, or every property when the list
                // already exists, goes through ApplyComputeFlagCopy.
                if (!definedTableDependencies.ContainsKey(tableMapping.TreeKey))
                {
                    var wheres = new List<CrossColumnSpec>();
                    wheres.AddRange(dependencyPair.Value.Select(marker.ApplyComputeFlag));
                    definedTableDependencies.Add(tableMapping.TreeKey, wheres);
                }
                else
                {
                    definedTableDependencies[tableMapping.TreeKey].AddRange(dependencyPair.Value.Select(marker.ApplyComputeFlagCopy));
                }
            }
        }

        /// <summary>
        /// Adds one spec to the list under the mapping's TreeKey, creating the list when it is
        /// absent.
        /// </summary>
        private static void AddBinding(SortedList<string, List<CrossColumnSpec>> dependencies, AggregateContext tableMapping, CrossColumnSpec expression)
        {
            if (!dependencies.ContainsKey(tableMapping.TreeKey))
            {
                var wheres = new List<CrossColumnSpec> { expression };
                dependencies.Add(tableMapping.TreeKey, wheres);
            }
            else
            {
                // An equal spec already in the list is skipped, so repeated calls do not duplicate
                // conditions.
                if (!dependencies[tableMapping.TreeKey].Contains(expression))
                {
                    // Reversed specs go to the front, so they come before the specs that are
                    // appended in order.
                    if (expression.IsReversed)
                    {
                        dependencies[tableMapping.TreeKey].Insert(0, expression);
                    }
                    else
                    {
                        dependencies[tableMapping.TreeKey].Add(expression);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the condition text for one dependency. result stays unchanged when tableAlias
        /// or the resolved column is null. When there is no LeftOp or JoinProperty, result is only
        /// "alias.column".
        /// </summary>
        private static void BuildWhereClause(D3Specification<TEntity> _this, ref string result, AggregateContext tableMapping, CrossColumnSpec dependency, string tableAlias)
        {
            // The column is resolved through the mapping's TreeKey with the same arguments
            // AppendCondition uses, so both produce alias.column in one form.
            var columnNameQuoted = _this.D3Context.GetDbNameQuoted(dependency.Property.Name);
            string dbNameQuoted = _this.ResolveDbColumn(tableMapping.TreeKey, null, false, columnNameQuoted, true);
            if (tableAlias == null || dbNameQuoted == null)
            {
                return;
            }

            var previousValue = tableAlias + '.' + dbNameQuoted;
            if (!dependency.LeftOp.HasValue || dependency.JoinProperty == null)
            {
                result = previousValue;
                return;
            }

            // pendingPrefix starts false and AppendCondition can only clear it, so the calls below
            // that pass it never add the resource 16111 prefix.
            var sbDependOn = new StringBuilder(previousValue);
            var pendingPrefix = false;
            var lengthIndex = 0;
            var isOuter = dependency.IsOuter;

            // lengthIndex starts at 0, which is the start of alias.column, so an insert made by
            // this first call lands before the column.
            AppendCondition(_this, tableMapping, tableAlias, sbDependOn, dependency.LeftOp, dependency.JoinProperty, false,
                ref pendingPrefix, ref previousValue, ref lengthIndex, dependency.RightProperty, dependency.ParentProperty, null);

            if (isOuter)
            {
                // Outer specs are wrapped in resources 16089 and 16090, except when LeftOp carries
                // the CaseWhenThenElse bits.
                if ((dependency.LeftOp & CrossColumnOp.CaseWhenThenElse) != CrossColumnOp.CaseWhenThenElse)
                {
                    sbDependOn.Insert(0, StringResources.GetString(16089));
                    sbDependOn.Append(StringResources.GetString(16090));
                }
            }

            // isOuter stays true only when SecondaryOp lacks the CaseWhenThenElse bits; otherwise
            // the closing text below is never appended.
            isOuter &= (dependency.SecondaryOp & CrossColumnOp.CaseWhenThenElse) != CrossColumnOp.CaseWhenThenElse;

            // isOuter is passed as the prefix flag, so an outer spec gets resource 16111 before
            // this operand. A between or Avg op clears it, which also skips the closing 16090
            // below. Non-outer specs are wrapped first.
            AppendCondition(_this, tableMapping, tableAlias, sbDependOn, dependency.RightOp, dependency.SecondaryProperty, !dependency.IsOuter,
                ref isOuter, ref previousValue, ref lengthIndex, null, null, null);
            // The third step uses TargetProperty and SourceProperty as the bounds when SecondaryOp
            // is a between op.
            AppendCondition(_this, tableMapping, tableAlias, sbDependOn, dependency.SecondaryOp, dependency.ConditionProperty, !dependency.IsOuter,
                ref pendingPrefix, ref previousValue, ref lengthIndex, dependency.TargetProperty, dependency.SourceProperty, null);

            if (isOuter)
            {
                sbDependOn.Append(StringResources.GetString(16090));
            }

            // This step compares with dependency.Value instead of a column, so it adds nothing
            // when Value is null. It always wraps what came before.
            AppendCondition(_this, tableMapping, tableAlias, sbDependOn, dependency.SourceOp, null, true,
                ref pendingPrefix, ref previousValue, ref lengthIndex, null, null, dependency.Value);
            result = sbDependOn.ToString();
        }

        /// <summary>
        /// Adds one operator and one operand to sb. lengthIndex marks where the latest operand
        /// starts, so later inserts can land in front of it. previousValue holds the last operand
        /// as the default left bound of a between op.
        /// </summary>
        private static void AppendCondition(D3Specification<TEntity> _this, AggregateContext tableMapping, string tableAlias, StringBuilder sb,
            CrossColumnOp? op, PropertyInfo column, bool wrap, ref bool pendingPrefix, ref string previousValue, ref int lengthIndex,
            PropertyInfo betweenLeft, PropertyInfo betweenRight, IComparable comparableParameterValue)
        {
            // A missing op, or no column and no value, leaves sb and every ref value unchanged.
            if (!op.HasValue || (column == null && comparableParameterValue == null))
            {
                return;
            }
            // Wrapping puts resource 16071 at the front and 16064 at the end, and resets
            // lengthIndex to 0 so any prefix goes before the whole wrapped expression.
            if (wrap)
            {
                sb.Insert(0, StringResources.GetString(16071));
                sb.Append(StringResources.GetString(16064));
                lengthIndex = 0;
            }

            // isBetween is a flag test, while isIn matches Avg exactly; both change how the
            // operand is closed below.
            var isBetween = (op & CrossColumnOp.CaseWhenThenElse) == CrossColumnOp.CaseWhenThenElse;
            var isIn = op == CrossColumnOp.Avg;
            if (isBetween)
            {
                // CaseWhenThenElse is treated as a flag test, so any op value that carries its bits
                // takes this prefix.
                sb.Insert(lengthIndex, StringResources.GetString(16124));
            }

            // Each op that is handled appends its own operator resource. Avg also inserts resource
            // 16111 before the previous operand.
            switch (op)
            {
                case CrossColumnOp.DiffOrNone:
                    sb.Append(StringResources.GetString(16115));
                    break;
                case CrossColumnOp.Avg:
                    sb.Insert(lengthIndex, StringResources.GetString(16111));
                    sb.Append(StringResources.GetString(16107));
                    break;
                case CrossColumnOp.Sum:
                    sb.Append(StringResources.GetString(16107));
                    break;
                case CrossColumnOp.Multiple:
                    sb.Append(StringResources.GetString(16103));
                    break;
                case CrossColumnOp.Divide:
                    sb.Append(StringResources.GetString(16099));
                    break;
                case CrossColumnOp.Modulo:
                    sb.Append(StringResources.GetString(16031));
                    break;
                case CrossColumnOp.CaseWhenThenElseEquals:
                    sb.Append(StringResources.GetString(16021));
                    break;
                case CrossColumnOp.CaseWhenThenElseGreaterThan:
                    sb.Append(StringResources.GetString(16017));
                    break;
                case CrossColumnOp.CaseWhenThenElseGreaterThanOrEquals:
                    sb.Append(StringResources.GetString(16009));
                    break;
                case CrossColumnOp.CaseWhenThenElseLessThan:
                    sb.Append(StringResources.GetString(16013));
                    break;
                case CrossColumnOp.CaseWhenThenElseLessThanOrEquals:
                    sb.Append(StringResources.GetString(16004));
                    break;
                // An op outside these cases throws, even after the between prefix was inserted.
                default:
                    throw ExceptionFactory.CreateCrossColumnException(op);
            }
            // The new operand starts here, after the operator text, so the next call's inserts go
            // before it.
            lengthIndex = sb.Length;

            string value;
            if (comparableParameterValue != null)
            {
                var parameterValue = comparableParameterValue as string;
                // A string value that starts with '&' is used verbatim; every other value is
                // formatted by ToSqlValueString for the context.
                value = parameterValue != null && parameterValue.FirstOrDefault() == '&'
                    ? parameterValue
                    : D3CommonHelpers.ToSqlValueString(_this.D3Context, comparableParameterValue);
            }
            else
            {
                var columnNameQuoted = _this.D3Context.GetDbNameQuoted(column.Name);
                var dbNameQuoted = _this.ResolveDbColumn(tableMapping.TreeKey, null, false, columnNameQuoted, true);
                value = tableAlias + '.' + dbNameQuoted;
            }

            // Only plain ops honour pendingPrefix and move lengthIndex past the prefix. Between
            // and Avg ops clear the flag, which the caller reads back.
            if (!isBetween && !isIn)
            {
                if (pendingPrefix)
                {
                    sb.Append(StringResources.GetString(16111));
                    lengthIndex = sb.Length;
                }
            }
            else
            {
                pendingPrefix = false;
            }

            sb.Append(value);

            // With no bound property, the left bound falls back to the previous operand and the
            // right bound to this operand.
            if (isBetween)
            {
                string dbNameBetweenLeft;
                if (betweenLeft == null)
                {
                    dbNameBetweenLeft = null;
                }
                else
                {
                    var leftQuoted = _this.D3Context.GetDbNameQuoted(betweenLeft.Name);
                    dbNameBetweenLeft = tableAlias + '.' + _this.ResolveDbColumn(tableMapping.TreeKey, null, false, leftQuoted, true);
                }

                string dbNameBetweenRight;
                if (betweenRight == null)
                {
                    dbNameBetweenRight = null;
                }
                else
                {
                    var rightQuoted = _this.D3Context.GetDbNameQuoted(betweenRight.Name);
                    dbNameBetweenRight = tableAlias + '.' + _this.ResolveDbColumn(tableMapping.TreeKey, null, false, rightQuoted, true);
                }

                sb.Append(StringResources.GetString(16003)).Append(dbNameBetweenLeft ?? previousValue)
                    .Append(StringResources.GetString(16056)).Append(dbNameBetweenRight ?? value)
                    .Append(StringResources.GetString(16049));
            }
            else if (isIn)
            {
                sb.Append(StringResources.GetString(16046));
            }

            // Passed back so the next call's between fallback uses this operand.
            previousValue = value;
        }

        /// <summary>
        /// Walks from tableMapping up through ParentTreeKey. It sets dependencies to the specs of
        /// the first level and adds a primary-key binding for each level that has no spec other
        /// than the primary key.
        /// </summary>
        private static void CollectMappings(D3CoreSpecification _this, bool isCondition, Dictionary<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> temporaryTableDependencies, SortedList<string, List<CrossColumnSpec>> definedTableDependencies, ref Dictionary<PropertyInfo, HashSet<CrossColumnSpec>> dependencies, AggregateContext tableMapping)
        {
            var filter = new PrimaryKeyFilter { tableMapping = tableMapping };
            bool first = true;
            while (true)
            {
                // A level that already has a spec other than the primary key adds nothing to
                // definedTableDependencies.
                if (temporaryTableDependencies.TryGetValue(filter.tableMapping.TreeKey, out var tableDependencies) &&
                    tableDependencies.Any(filter.IsNotPrimaryKey))
                {
                    if (first)
                    {
                        dependencies = tableDependencies;
                        first = false;
                    }

                    // In condition mode the walk stops at the first such level; otherwise it goes
                    // on to the parent until the root.
                    if (isCondition || filter.tableMapping.ParentTreeKey == null)
                    {
                        break;
                    }

                    filter.tableMapping = _this.AggregateContexts[filter.tableMapping.ParentTreeKey];
                    continue;
                }

                // Builds a one-entry map that binds only the primary-key property, as a
                // CrossColumnSpec with ComputeType.NONE.
                var primaryKey = filter.tableMapping.EntityMapping.Props[filter.tableMapping.EntityMapping.PrimaryKeyPropName];
                tableDependencies = new Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>
                {
                    { primaryKey.PropertyInfo, new HashSet<CrossColumnSpec> { new CrossColumnSpec(primaryKey.PropertyInfo, ComputeType.NONE, true, true) } }
                };

                if (first)
                {
                    dependencies = tableDependencies;
                    first = false;
                }

                // In condition mode the map is stored in the temporary table unless the key is
                // there already, so a later walk finds it.
                if (isCondition && !temporaryTableDependencies.ContainsKey(filter.tableMapping.TreeKey))
                {
                    temporaryTableDependencies.Add(filter.tableMapping.TreeKey, tableDependencies);
                }

                // isCondition becomes the compute flag on each spec copied into the sorted list.
                AppendPropertyBindings(definedTableDependencies, filter.tableMapping, tableDependencies, isCondition);

                if (filter.tableMapping.ParentTreeKey == null)
                {
                    break;
                }

                filter.tableMapping = _this.AggregateContexts[filter.tableMapping.ParentTreeKey];
            }
        }

        /// <summary>
        /// Joins the compute name, or the shortcut of computeType when the name is null, with the
        /// character from ConstantData.GetInt(17), the join alias, '.' and the property name.
        /// </summary>
        private string FormatComputedColumn(string computeName, ComputeType computeType, AggregateContext tableMapping, PropertyInfo property)
        {
            return string.Concat(computeName ?? ComputeTypeExt.Shortcut(computeType), (char)ConstantData.GetInt(17), tableMapping.JoinAlias, '.', property.Name);
        }

        /// <summary>
        /// Adds a column entry for the property and, when setAlias is not 0, sets the table alias.
        /// The filters below apply only when state is the same object as RootAliasInfo.
        /// </summary>
        private static void ProcessPropertyBinding(D3CoreSpecification _this, SessionState state, string alias, string name, AggregateContext tableMapping, PropertyInfo property, int setAlias, CrossColumnSpec? spec = null)
        {
            var propertyState = new PropertyState { property = property };

            if (ReferenceEquals(state, _this.RootAliasInfo))
            {
                // Root state skips computed specs and the mapping whose TreeKey equals resource
                // 16035.
                if (spec.HasValue && spec.Value.Compute != ComputeType.NONE)
                {
                    return;
                }

                if (tableMapping.TreeKey == StringResources.GetString(16035))
                {
                    return;
                }

                // The primary-key property is skipped when any ordered group matches it through
                // AnyRelatedPropertyMatch.
                if (tableMapping.EntityMapping.PrimaryKeyPropName == propertyState.property.Name &&
                    _this.OrderedGroups.Any(propertyState.AnyRelatedPropertyMatch))
                {
                    return;
                }
            }

            _this.AddColumnEntry(state, alias, name, tableMapping, propertyState.property, spec);
            if (setAlias != 0)
            {
                _this.SetTableAlias(alias);
            }
        }
    }
}
