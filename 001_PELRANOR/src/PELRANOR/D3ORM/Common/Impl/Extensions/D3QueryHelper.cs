/*
 * Builds SQL statement text (select by id, insert, update, delete and specification-based bulk
 * update and delete) from the entity mappings held by an ID3Context. Each public method looks up
 * the EntityMapping for the entity type and writes the statement into a StringBuilder. Column
 * lists go through AppendPropertyValues or the assignment builder, which call AppendPropertyValue
 * and BuildFieldListPropertyMapping for each column. Commas come from NeedsSeparator or, for
 * assignments, are inserted after the fact. Values are rendered as literals by
 * D3CommonHelpers.ToSqlValueString, except in the parameterized insert, which writes parameter
 * names the caller must bind.
 */
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PELRANOR.D3ORM.Common.Impl.Extensions
{
    /// <summary>
    /// Object relational mapping utilities
    /// </summary>
    public static class D3QueryHelper
    {
        #region IDataContext extensions

        /// <summary>
        /// Builds a SELECT of every simple mapped column, with no entity and no alias, filtered on
        /// the id column. The id column name is EntityIdPropFormat formatted with the entity name
        /// and then quoted, and the id is written inline as a literal.
        /// </summary>
        public static string FindByIdQuery<TId>(this ID3Context d3Context, EntityMapping entityMap, TId id)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT ");
            // The Default flag matches no case in AppendPropertyValue, so only bare column names
            // are written. Passing false keeps the key column and puts commas before every index
            // from 1 on.
            AppendPropertyValues<object>(d3Context, sb, null, entityMap, BuildFieldListFlags.Default, false);
            sb
                .AppendFormat(" FROM {0}", entityMap.Table)
                .AppendLine()
                .AppendFormat(" WHERE {0} = {1}", d3Context.GetDbNameQuoted(string.Format(d3Context.EntityIdPropFormat, entityMap.Entity)), D3CommonHelpers.ToSqlValueString(d3Context, id))
                ;
            return sb.ToString();
        }

        /// <summary>
        /// Writes an INSERT with literal values. Returns null when the type has no mapping.
        /// </summary>
        public static string GetInsertScript<TEntity>(this ID3Context d3Context, TEntity entity)
        {
            EntityMapping entityMap;
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out entityMap))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("INSERT INTO {0} (", entityMap.Table);
                // The same UseAutoIncrement value is passed to both lists, so the key column and
                // its value are either both left out or both written, keeping the columns and
                // values aligned.
                AppendPropertyValues(d3Context, sb, entity, entityMap, BuildFieldListFlags.IncludeDbTablePrefix, d3Context.UseAutoIncrement);
                sb.AppendLine(") VALUES (");
                AppendParameterValues(d3Context, sb, entity, entityMap, d3Context.UseAutoIncrement, BuildFieldListFlags.Data);
                sb.AppendLine(")");
                return sb.ToString();
            }
            return null;
        }
        /// <summary>
        /// Writes an INSERT whose VALUES list holds parameter names from GetParameterName, so the
        /// caller must bind a value to each name.
        /// </summary>
        public static string GetParameterizedInsert<TEntity>(this ID3Context d3Context, TEntity entity, bool? includeId) where TEntity : class, new()
        {
            EntityMapping entityMap;
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out entityMap))
            {
                StringBuilder sb = new StringBuilder();
                // When includeId is null it follows UseAutoIncrement. For example,
                // UseAutoIncrement true gives includeId false, which leaves the key out of both
                // lists.
                if(!includeId.HasValue)
                {
                    includeId = !d3Context.UseAutoIncrement;
                }
                sb.AppendFormat("INSERT INTO {0} (", entityMap.Table);
                AppendPropertyValues(d3Context, sb, entity, entityMap, BuildFieldListFlags.IncludeDbTablePrefix, !includeId.Value);
                sb.AppendLine(") VALUES (");
                AppendParameterValues(d3Context, sb, entity, entityMap, !includeId.Value, BuildFieldListFlags.Parameterized);
                sb.AppendLine(")");
                return sb.ToString();
            }
            return null;
        }
        /// <summary>
        /// Deletes the rows the specification selects. Null when TEntity has no mapping.
        /// </summary>
        public static string GetBulkDeleteScript<TEntity>(this ID3Context d3Context, ISpecification<TEntity> spec) where TEntity : class, new()
        {
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out var entityMap))
            {
                StringBuilder sb = new StringBuilder();
                // This writes "DELETE <table>", and AppendFromAndWhereClause then adds " FROM
                // <table> WHERE ...".
                sb.AppendFormat("DELETE {0}", entityMap.Table);
                AppendFromAndWhereClause(sb, spec, entityMap);
                return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Sets the given property values on the rows the specification selects. Null when TEntity
        /// has no mapping or no property produced an assignment.
        /// </summary>
        public static string GetBulkUpdateScript<TEntity>(this ID3Context d3Context, ISpecification<TEntity> spec, Tuple<System.Linq.Expressions.LambdaExpression, object>[] propValues) where TEntity : class, new()
        {
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out var entityMap))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"UPDATE {entityMap.Table} SET");
                // There is no entity: every value is given, and setValues false leaves none to set.
                if (BuildFieldListPropertyMappingsWithValuesFromEntityMapping<TEntity>(sb, d3Context, null, entityMap, false, propValues))
                {
                    AppendFromAndWhereClause(sb, spec, entityMap);
                    return sb.ToString();
                }
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Writes an UPDATE that sets every simple mapped column from the entity and filters on its
        /// id. Returns null when the entity's id property is missing or null.
        /// </summary>
        public static string GetUpdateScript<TEntity>(this ID3Context d3Context, TEntity entity)
        {
            EntityMapping entityMap;
            string idFieldDb;
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out entityMap))
            {
                StringBuilder script = new StringBuilder();
                // The id property name comes from EntityIdPropFormat, not from PrimaryKeyPropName
                // as in the other overload.
                var entityIdName = string.Format(d3Context.EntityIdPropFormat, entityMap.Entity);
                idFieldDb = d3Context.GetDbNameQuoted(entityIdName);
                script.Append($"UPDATE {entityMap.Table} SET ");
                var idFieldVal = typeof(TEntity).GetProperty(entityIdName)?.GetValue(entity);
                if (idFieldVal is null)
                {
                    return null;
                }
                // Passing false means the key column is not skipped, so it also appears in the SET
                // list. The Values flag appends each assignment followed by a line break.
                AppendPropertyValues(d3Context, script, entity, entityMap, BuildFieldListFlags.Values, false);
                script
                    .AppendLine()
                    .AppendFormat(" WHERE {0} = {1}", idFieldDb, D3CommonHelpers.ToSqlValueString(d3Context, idFieldVal));
                return script.ToString();
            }
            else
            {
                // For an unmapped type, the exception's message text is returned as the script
                // instead of being thrown.
                return ExceptionFactory.CreateTypeNotFoundException(typeof(TEntity)).Message;
            }
        }
        /// <summary>
        /// Writes an UPDATE limited to the properties picked by the lambdas in propValues and
        /// filtered on the primary key. Returns null when the key value is null or no assignment
        /// was written, and returns the exception message for an unmapped type.
        /// </summary>
        public static string GetUpdateScript<TEntity>(this ID3Context d3Context, TEntity entity, bool setValues, Tuple<System.Linq.Expressions.LambdaExpression, object>[] propValues)
        {
            EntityMapping entityMap;
            StringBuilder sb;
            string idFieldDb;
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out entityMap))
            {
                idFieldDb = d3Context.GetDbNameQuoted(entityMap.PrimaryKeyPropName);
                var idFieldVal = typeof(TEntity).GetProperty(entityMap.PrimaryKeyPropName)?.GetValue(entity);
                if (idFieldVal is null)
                {
                    return null;
                }

                sb = new StringBuilder();
                sb.AppendLine($"UPDATE {entityMap.Table} SET");
                // With setValues true, the builder also writes each given value into the entity's
                // property.
                if (BuildFieldListPropertyMappingsWithValuesFromEntityMapping(sb, d3Context, entity, entityMap, setValues, propValues))
                {
                    sb.AppendFormat(" WHERE {0} = {1}", idFieldDb, D3CommonHelpers.ToSqlValueString(d3Context, idFieldVal));
                    return sb.ToString();
                }
                
            }
            else
            {
                return ExceptionFactory.CreateTypeNotFoundException(typeof(TEntity)).Message;
            }
            return null;
        }
        /// <summary>
        /// Writes a DELETE of one row by its primary key value. Returns null when the key value is
        /// null, and returns the type-not-found message when there is no mapping.
        /// </summary>
        public static string GetDeleteScript<TEntity>(this ID3Context d3Context, TEntity entity)
        {
            EntityMapping entityMap;
            if (d3Context.EntityMappings.TryGetValue(typeof(TEntity), out entityMap))
            {
                string idFieldDb = d3Context.GetDbNameQuoted(entityMap.PrimaryKeyPropName);
                object idFieldVal = typeof(TEntity).GetProperty(entityMap.PrimaryKeyPropName)?.GetValue(entity);
                if (idFieldVal is null)
                {
                    return null;
                }

                StringBuilder sb = new StringBuilder();
                sb
                    .AppendFormat("DELETE FROM {0} ", entityMap.Table)
                    .AppendFormat("WHERE {0} = {1}", idFieldDb, D3CommonHelpers.ToSqlValueString(d3Context, idFieldVal));
                return sb.ToString();
            }
            return ExceptionFactory.CreateTypeNotFoundException(typeof(TEntity)).Message;
        }
        #region Helper fx's


        /// <summary>
        /// Appends " FROM &lt;table&gt; " and a WHERE clause taken from the specification.
        /// Specifications that are not D3BaseSpecification raise a not-supported exception.
        /// </summary>
        private static void AppendFromAndWhereClause<TEntity>(StringBuilder sb, ISpecification<TEntity> spec, EntityMapping eMap)
            where TEntity : class, new()
        {
            // Parameter values are collected into this dictionary while the WHERE text is built. A
            // specification without parameters gets an empty dictionary.
            var parms = (spec as D3SpecificationWithParams)?.Parameters;
            if (parms is null)
            {
                parms = new Dictionary<int, object>();
            }

            var specCore = (spec as D3BaseSpecification)?.GetSelf();
            string whereClause;
            if (specCore is null)
            {
                throw ExceptionFactory.CreateNotSupportedException(spec.GetType());
            }
            else
            {
                if (!specCore.HasAggregates)
                {
                    // The root alias prefix "alias." is removed so the filter applies to the bare
                    // table named after FROM.
                    whereClause = specCore.BuildWhereClause(parms).Replace(specCore.GetAliasName(specCore.RootAggregate) + '.', string.Empty);
                }
                else
                {
                    // For contexts whose type name contains "Oracle", a filter that uses
                    // aggregates raises an unsupported exception.
                    if (specCore.D3Context.GetType().Name.Contains("Oracle"))
                    {
                        throw ExceptionFactory.CreateUnsupportedException;
                    }

                    // With aggregates, the filter becomes "WHERE <quoted key> IN <subquery>",
                    // where the subquery is the specification's own SQL.
                    var selfIdQuoted = specCore.D3Context.GetDbNameQuoted(eMap.PrimaryKeyPropName);
                    // This sets state on the specification so that its SQL selects only the key
                    // property for the IN subquery.
                    specCore.SelectIdPropOnly = eMap.Props.FirstOrDefault(x => x.Key == eMap.PrimaryKeyPropName).Value?.PropertyInfo;
                    whereClause = string.Format("WHERE {0} IN {1}", selfIdQuoted, D3Specification.BuildSQL(specCore, false, true, parms).FullSQL);
                }
                
            }
            // The table follows FROM, as the filter text starts at its WHERE.
            sb
                .Append(" FROM ")
                .Append(eMap.Table)
                .Append(' ')
                .Append(whereClause)
                ;
        }

        /// <summary>
        /// Writes one "column = value" assignment per lambda/value pair and returns true once at
        /// least one has been written. Any lambda that does not resolve to a mapped property raises
        /// an exception.
        /// </summary>
        private static bool BuildFieldListPropertyMappingsWithValuesFromEntityMapping<TEntity>(StringBuilder sb, ID3Context d3Context, TEntity entity, EntityMapping entityMap, bool setValues, params Tuple<System.Linq.Expressions.LambdaExpression, object>[] propValues)
        {
            bool rv = false;
            // When there are several assignments, each one goes on its own line.
            if (propValues.Length > 1)
            {
                sb.AppendLine().Append(' ');
            }
            for (int i = 0; i < propValues.Length; i++)
            {
                var item = propValues[i];
                var member = CollectionExtensions2.GetPropertyFromLambda(item.Item1);
                if (member is null || !entityMap.Props.TryGetValue(member.Name, out var prop))
                {
                    throw ExceptionFactory.CreateTypeExpressionException(typeof(TEntity), item.Item1);
                }
                if (setValues)
                {
                    member.SetValue(entity, item.Item2);
                }
                var length = sb.Length;
                // Null values become the literal NULL, and all other values become
                // ToSqlValueString output. Index 0 with set mode means NeedsSeparator adds no
                // comma. Key and complex properties return false and are skipped.
                if (AppendPropertyValue(d3Context, sb, entity, prop, 0, BuildFieldListFlags.Assignment, true, item.Item2 == null ? "NULL" : D3CommonHelpers.ToSqlValueString(d3Context, item.Item2)))
                {
                    if (rv)
                    {
                        // The comma goes in only after an assignment was written, so a skipped
                        // first entry leaves no leading comma.
                        sb.Insert(length, ", ");
                    }
                    if (propValues.Length > 1)
                    {
                        sb.AppendLine();
                    }
                    rv = true;
                }
            }
            return rv;
        }

        /// <summary>
        /// Appends a space, an optional comma, an optional prefix and the column name. Returns
        /// false without writing anything for complex types, and also for the primary key when in
        /// set mode.
        /// </summary>
        private static bool BuildFieldListPropertyMapping(ID3Context d3Context, StringBuilder sb, string tablePrefix, PropertyMapping propertyMapping, int ithIndex, bool asFieldSetValue = false)
        {
            if (propertyMapping.IsComplexType || (asFieldSetValue && propertyMapping.IsPrimaryKey))
            {
                return false;
            }

            sb.Append(' ');
            // The separating comma is decided only from the position and mode, not from whether
            // the property is the key, as in AppendParameterValues.
            if (NeedsSeparator(ithIndex, asFieldSetValue))
            {
                sb.Append(", ");
            }
            // A non-empty prefix is run through PrefixColumns and followed by a dot.
            // AppendPropertyValue always passes an empty prefix.
            if (tablePrefix != string.Empty)
            {
                sb
                    .Append(StringExtensions.PrefixColumns(tablePrefix, d3Context))
                    .Append('.');
            }
            sb
                .Append(propertyMapping.DbColumn);
            return true;
        }

        /// <summary>
        /// In list mode, a comma goes before every index above 0. In set mode, it goes before every
        /// index above 1, because the key is assumed to be at index 0. For example, (1, false)
        /// gives true, while (1, true) gives false.
        /// </summary>
        private static bool NeedsSeparator(int ithIndex, bool asFieldSetValue)
        {
            if (!asFieldSetValue && ithIndex > 0)
            {
                return true;
            }
            if (asFieldSetValue)
            {
                return ithIndex > 1;
            }
            return false;
        }

        /// <summary>
        /// Walks the entity's properties in the order of Props and sends each one to
        /// AppendPropertyValue with its position as the separator index.
        /// </summary>
        internal static void AppendPropertyValues<TEntity>(ID3Context d3Context, StringBuilder sb, TEntity entity, EntityMapping entityMap,
            BuildFieldListFlags flags, bool asFieldSetValue = true)
        {
            
            for (int i = 0; i < entityMap.Props.Count(); i++)
            {
                // With IncludeDbTablePrefix, a line break comes before each column, including
                // columns that are later skipped.
                if ((flags & BuildFieldListFlags.IncludeDbTablePrefix) == BuildFieldListFlags.IncludeDbTablePrefix)
                {
                    sb.AppendLine();
                }
                var item = entityMap.Props.ElementAt(i);
                // The IncludeDbTablePrefix bit is removed with XOR before the flags are passed on,
                // so the exact-match switch in AppendPropertyValue still sees the remaining flags.
                AppendPropertyValue(d3Context, sb, entity, item.Value, i, 
                    (flags & BuildFieldListFlags.IncludeDbTablePrefix) == BuildFieldListFlags.IncludeDbTablePrefix ? flags ^ BuildFieldListFlags.IncludeDbTablePrefix : flags, asFieldSetValue, null);
            }
        }

        /// <summary>
        /// Writes the column through BuildFieldListPropertyMapping, then any suffix the flags
        /// select. Returns false when the column was skipped, so callers can tell whether anything
        /// was written.
        /// </summary>
        internal static bool AppendPropertyValue<TEntity>(ID3Context d3Context, StringBuilder sb, TEntity entity, PropertyMapping propertyMapping, int ithIndex, BuildFieldListFlags flags, bool asFieldSetValue = true, string? valueOverride = null)
        {
            if (!BuildFieldListPropertyMapping(d3Context, sb, string.Empty, propertyMapping, ithIndex, asFieldSetValue))
            {
                return false;
            }

            // The switch matches only single flag values. Data, Parameterized, Default and any
            // combined flags write the bare column.
            switch (flags)
            {
                case BuildFieldListFlags.Assignment:
                case BuildFieldListFlags.Values:
                    {
                        // The value is valueOverride when it is given. Otherwise it is the
                        // entity's property value rendered as a SQL literal.
                        sb
                            .Append(" = ")
                            .Append(valueOverride ?? D3CommonHelpers.ToSqlValueString(d3Context, propertyMapping.PropertyInfo?.GetValue(entity)));
                        if (flags == BuildFieldListFlags.Values)
                        {
                            sb.AppendLine();
                        }
                        break;
                    }
                // Alias writes "AS <property name>", so the selected column can be read back under
                // the property's name.
                case BuildFieldListFlags.Alias:
                    {
                        sb.AppendFormat(" AS {0}", propertyMapping.Property).AppendLine();
                        break;
                    }
                case BuildFieldListFlags.LineBreak:
                    {
                        sb.AppendLine();
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Writes the VALUES list in the same Props order as the column list, skipping complex
        /// properties and, when excludePrimaryKey is set, the key.
        /// </summary>
        internal static void AppendParameterValues<TEntity>(ID3Context d3Context, StringBuilder sb, TEntity entity, EntityMapping entityMap, bool excludePrimaryKey = true, BuildFieldListFlags flags = BuildFieldListFlags.Data)
        {
            for (int i = 0; i < entityMap.Props.Count(); i++)
            {
                var item = entityMap.Props.ElementAt(i);
                if (item.Value.IsComplexType) { continue; }
                else if (excludePrimaryKey && item.Value.IsPrimaryKey) { continue; }
                // Properties that have no matching CLR property on TEntity are skipped.
                var member = typeof(TEntity).GetProperty(item.Value.Property);
                if (member is null) { continue; }

                sb.Append(' ');
                // NeedsSeparator is reused here to decide on the separator. With excludePrimaryKey
                // true, no comma comes before index 1, on the assumption that index 0 is the
                // skipped key.
                if (NeedsSeparator(i, excludePrimaryKey))
                {
                    sb.Append(", ");
                }
                // Parameterized mode writes the parameter name for the property. Any other flag
                // writes the entity's current value as a literal.
                if (flags == BuildFieldListFlags.Parameterized)
                {
                    sb.AppendLine(d3Context.GetParameterName(member.Name));
                    continue;
                }
                sb.AppendLine(D3CommonHelpers.ToSqlValueString(d3Context, member.GetValue(entity)));
            }
        }
        #endregion
    }
}
