/*
 * Runs database work for one entity type over an IDbConnection, with an ID3Context supplying SQL
 * scripts, mappings, parameter names and value conversions. Reads go from a specification through
 * D3Specification.BuildSQL to the AggSelect or AggCompute extensions, while single-row writes go
 * through EntityPersistence or scripts produced by the context. The parent/child helpers change
 * the parent's navigation property in memory by reflection first, then insert or delete the child
 * row. Bulk updates and deletes run on a worker task over a cloned connection, and every other
 * call uses the shared Connection given to the constructor. SaveChanges has an empty body here, so
 * the write methods shown execute their statements immediately.
 */
using PELRANOR.D3ORM.Common.Abstract;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using PELRANOR.D3ORM.Common.Models;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Extensions;

namespace PELRANOR.D3ORM.Common.Impl
{
    /// <summary>
    /// This class allows Database manipulation on a given Entity.
    /// </summary>
    public partial class D3CommonRepository<TEntity> : ICommonRepository<TEntity> where TEntity : class, new()
    {
        /// <summary>
        /// Source of every script, mapping lookup, parameter name and value conversion used below;
        /// it has a public setter, so replacing it changes how all later calls build their SQL.
        /// </summary>
        public ID3Context D3Context { get; set; }

        /// <summary>
        /// Shared by all non-bulk operations; the bulk methods only read its runtime type and
        /// connection string to build a separate connection.
        /// </summary>
        protected IDbConnection Connection { get; set; }

        /// <summary>
        /// Neither argument is checked here, so a null only shows up when a method first uses it.
        /// </summary>
        public D3CommonRepository(IDbConnection Connection, ID3Context D3Context)
        {
            this.D3Context = D3Context;
            this.Connection = Connection;
        }

        /// <summary>
        /// It allows to add a new entity as child of an existing parent that has the right Navigation property (single or multi).
        /// If one of the linked entities needs to be updated first, make sure to call `UpdateEntity` before, and use `SaveChanges` after.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="prop">The Navigation property</param>
        /// <param name="entity"></param>
        public void AddAsChild<TParent>(TParent parent, Expression<Func<TParent, IEnumerable<TEntity>>> prop, TEntity entity) where TParent : class
        {
            // The lambda body must be a plain member access such as p => p.Children; any other
            // body shape makes this cast throw InvalidCastException.
            var propName = ((MemberExpression)prop.Body).Member.Name;
            // The name is looked up as a public property of TParent; if none is found, the method
            // returns without changing the parent or inserting anything.
            var propOnParent = typeof(TParent).GetProperty(propName);
            if (propOnParent is null)
                return;
            // Add is looked up by name on the declared property type. For example, a List<Child>
            // property has an Add method, but a property declared as IEnumerable<Child> has none,
            // so nothing is added or inserted.
            var methodAdd = propOnParent.PropertyType.GetMethod(nameof(ICollection<TEntity>.Add));
            if (methodAdd is null)
                return;
            // A null collection returns early, and so does a collection that already holds this
            // entity, so adding the same child twice inserts it only once.
            var toAddOn = propOnParent.GetValue(parent) as IEnumerable<TEntity>;
            if (toAddOn is null || toAddOn.Contains(entity))
                return;
            // The in-memory add happens before the insert, so if the insert throws, the entity
            // stays in the parent's collection.
            methodAdd.Invoke(toAddOn, new object[] { entity });

            // The returned id is discarded here, unlike in the single-navigation overload, so no
            // id property on the parent is set.
            EntityPersistence.InsertAndGetId(D3Context, Connection, entity, true);
        }

        /// <summary>
        /// It allows to add a new entity as child of an existing parent that has the right Navigation property (single or multi).
        /// If one of the linked entities needs to be updated first, make sure to call `UpdateEntity` before, and use `SaveChanges` after.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="prop">The Navigation property</param>
        /// <param name="entity"></param>
        public void AddAsChild<TParent>(TParent parent, Expression<Func<TParent, TEntity>> prop, TEntity entity) where TParent : class
        {
            // Same rule as the collection overload: only a plain member-access body can be cast.
            var propName = ((MemberExpression)prop.Body).Member.Name;
            var propOnParent = typeof(TParent).GetProperty(propName);
            if (propOnParent is null)
                return;
            // The navigation is assigned before the insert, and there is no check for an entity
            // already in place, so calling this again inserts another row.
            propOnParent.SetValue(parent, entity);
            var newId = EntityPersistence.InsertAndGetId(D3Context, Connection, entity, true);
            if(newId is not null)
            {
                // The foreign-key property name is built by formatting EntityIdPropFormat with the
                // navigation name; with a format of "{0}Id" and a navigation named Owner, it would
                // look for OwnerId. If no such property exists, only the navigation is set.
                var propId = typeof(TParent).GetProperty(string.Format(D3Context.EntityIdPropFormat, propName));
                if (propId is not null)
                {
                    Type propIdType = propId.PropertyType;
                    // A Nullable id property is unwrapped, so an int? target converts the database
                    // value to int. The boxed int can still be assigned to the int? property.
                    var underlyingType = Nullable.GetUnderlyingType(propIdType);
                    if (underlyingType is not null)
                        propIdType = underlyingType;
                    propId.SetValue(parent, D3Context.ConvertsDbValue(newId, propIdType));
                }
            }
        }

        /// <summary>
        /// Runs an aggregate query over the entity itself; with object as the result type, the
        /// specification is not re-projected.
        /// </summary>
        public List<object> CountAvgMinMaxSum(ISpecificationWithParams<TEntity> specification, int? commandTimeout = null)
            => AvgMinMaxSumInternal<TEntity, object>(specification, commandTimeout);

        /// <summary>
        /// Runs the same aggregate path, but maps each result row onto TResultDto.
        /// </summary>
        public List<TResultDto> CountAvgMinMaxSum<TResultDto>(ISpecificationWithParams<TResultDto> specification, int? commandTimeout = null) where TResultDto : class, new()
            => AvgMinMaxSumInternal<TResultDto, TResultDto>(specification, commandTimeout);

        List<TResult> AvgMinMaxSumInternal<TEntityOrDTO, TResult>(ISpecificationWithParams<TEntityOrDTO> specification, int? commandTimeout = null)
            where TEntityOrDTO : class, new()
            where TResult : class, new()
        {
            var self = (specification as D3BaseSpecification)?.GetSelf();
            // When a DTO type other than the entity's own resolved type is requested, the
            // specification is re-projected onto that DTO. When TResult is object, the entity's own
            // specification is used as is.
            if (typeof(TResult) != typeof(object) && typeof(TResult) != self.ResolveType(true))
                self = specification.AsDTO<TResult>() as D3CoreSpecification;
            var statement = self?.GetSelf();

            // A missing statement or one of type NoStatement sends nothing to the database and
            // gives an empty list.
            if (statement != null && statement.StatementType != SQL.D3SQLStatementType.NoStatement)
            {
                // The script takes its parameters from the caller's specification even when self
                // was re-projected onto a DTO.
                var script = D3Specification.BuildSQL(self, useSkipAndTakeFormat: true, debugMode: true, specification.Parameters);
                return Connection.AggCompute<TResult>(D3Context, script, commandTimeout: commandTimeout);
            }
            return new List<TResult>();
        }

        /// <summary>
        /// Starts BulkDeleteAsync on the thread pool without awaiting it, so the caller gets no
        /// completion signal or exception from the delete. The sleep only delays the return by
        /// delayAfterTaskStart milliseconds (300 by default) and does not wait for the delete to
        /// finish. A value of zero or less skips the sleep.
        /// </summary>
        public void BulkDelete(ISpecification<TEntity> specification, int delayAfterTaskStart = 300, int? commandTimeout = null)
        {
            Task.Run(() => BulkDeleteAsync(specification, commandTimeout));
            if (delayAfterTaskStart > 0)
                Thread.Sleep(delayAfterTaskStart);
        }

        public async Task BulkDeleteAsync(ISpecification<TEntity> specification, int? commandTimeout = null)
        {
            // When the context produces no script, no connection is cloned and the task completes
            // at once.
            var bulkDeleteScript = D3Context.GetBulkDeleteScript(specification);
            if (bulkDeleteScript != null)
            {
                await Task.Run(() =>
                {
                    // Bulk work runs on its own connection (a new session) of the same type, built
                    // from a cloned connection string, so it does not share the caller's
                    // IDbConnection with other threads. The clone is disposed in the finally block
                    // even when the statement throws.
                    var cloned = D3Context.CreateAnonymousConnection(Connection.GetType(), Connection.ClonedConnectionString());
                    try
                    {
                        EntityPersistence.ExecuteNonQuery(cloned, bulkDeleteScript, typeof(TEntity).Name, commandTimeout);
                    }
                    finally
                    {
                        cloned?.Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// Each overload pairs a property lambda with its value through AsTuple and keeps the
        /// argument order; the versions with up to five properties differ only in arity.
        /// </summary>
        public Task BulkUpdateAsync<TProperty>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProperty>> prop, TProperty value, int? commandTimeout = null)
            => BulkUpdateAsyncInternal(specification, commandTimeout, prop.AsTuple(value));

        public Task BulkUpdateAsync<TProp1, TProp2>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, int? commandTimeout = null)
            => BulkUpdateAsyncInternal(specification, commandTimeout,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2));

        public Task BulkUpdateAsync<TProp1, TProp2, TProp3>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, int? commandTimeout = null)
            => BulkUpdateAsyncInternal(specification, commandTimeout,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3));

        public Task BulkUpdateAsync<TProp1, TProp2, TProp3, TProp4>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, int? commandTimeout = null)
            => BulkUpdateAsyncInternal(specification, commandTimeout,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4));

        public Task BulkUpdateAsync<TProp1, TProp2, TProp3, TProp4, TProp5>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, int? commandTimeout = null)
            => BulkUpdateAsyncInternal(specification, commandTimeout,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5));

        /// <summary>
        /// Same pattern as BulkDeleteAsync: the script is built first, and only a non-null script
        /// is run, on a cloned connection that is disposed afterwards.
        /// </summary>
        async Task BulkUpdateAsyncInternal(ISpecification<TEntity> specification, int? commandTimeout = null, params Tuple<LambdaExpression, object?>[] valuesByProp)
        {
            var bulkUpdateScript = D3Context.GetBulkUpdateScript(specification, valuesByProp);
            if (bulkUpdateScript != null)
            {
                await Task.Run(() =>
                {
                    var cloned = D3Context.CreateAnonymousConnection(Connection.GetType(), Connection.ClonedConnectionString());
                    try
                    {
                        EntityPersistence.ExecuteNonQuery(cloned, bulkUpdateScript, typeof(TEntity).Name, commandTimeout);
                    }
                    finally
                    {
                        cloned?.Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// It allows to set parameters on the command and add it to the connection.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="reuseableCommand"></param>
        /// <param name="createEmptyParameter"></param>
        /// <param name="includeId"></param>
        public void ParameterizedInsert(TEntity entity, IDbCommand reuseableCommand, Func<IDataParameter> createEmptyParameter, bool includeId = false)
        {
            // This reflection order drives both the order in which parameters are added and the
            // name lookup used when values are filled.
            var props = typeof(TEntity).GetProperties();
            var entityId = D3Context.GetEntityIdProp<TEntity>();
            // Command text and parameters are built only when the command has no text yet. Later
            // calls with the same command only refill the values, so a command first prepared with
            // includeId false keeps that parameter set even if a later call passes true.
            if (string.IsNullOrEmpty(reuseableCommand.CommandText))
            {
                var insertSql = D3Context.GetParameterizedInsert(entity, includeId);
                if (insertSql != null)
                {
                    reuseableCommand.CommandText = insertSql;
                    reuseableCommand.CommandType = CommandType.Text;
                    // Parameters are added in the order the entity's properties are returned by
                    // reflection, and only for the mapped, non-complex properties GetParameterizedInsert
                    // names in its SQL. The id property is skipped unless includeId is true, so the
                    // parameter set matches what GetParameterizedInsert was asked to produce.
                    var mappedProps = D3Context.EntityMappings[typeof(TEntity)].Props.Values;
                    for (int i = 0; i < props.Length; i++)
                    {
                        var prop = props[i];
                        if (mappedProps.Any(p => p.Property == prop.Name && !p.IsComplexType && (includeId || !p.IsPrimaryKey)))
                        {
                            // Besides the mapping's primary-key flag, the id property returned by
                            // GetEntityIdProp is also skipped by name when includeId is false.
                            if (!includeId && prop.Name.Equals(entityId?.Name))
                                continue;
                            // The factory is called once per parameter, and each result is added
                            // to the command, so it has to return a new parameter every time.
                            var parameter = createEmptyParameter();
                            parameter.ParameterName = D3Context.GetParameterName(prop.Name);
                            reuseableCommand.Parameters.Add(parameter);
                        }
                    }
                }
            }
            // If no insert SQL could be produced, the method returns without executing anything or
            // touching the entity.
            if (string.IsNullOrEmpty(reuseableCommand.CommandText))
                return;

            // Values are matched back to properties by comparing generated parameter names. A null
            // property value becomes DBNull.Value, and a parameter with no matching property keeps
            // whatever value it already had.
            foreach (IDataParameter parameter in reuseableCommand.Parameters)
            {
                var prop = props.FirstOrDefault(p => D3Context.GetParameterName(p.Name).Equals(parameter.ParameterName));
                if (prop != null)
                    parameter.Value = prop.GetValue(entity) ?? DBNull.Value;
            }
            // After the insert, the new id is read by a separate command created on Connection and
            // is converted to the id property's type without the Nullable unwrapping that
            // AddAsChild does.
            reuseableCommand.ExecuteNonQuery();
            var newId = LastRowIdCommandInternal(D3Context, Connection, D3Context.GetEntityName<TEntity>());
            // A null id, or an entity type without an id property, leaves the entity unchanged.
            if (newId is not null && entityId is not null)
            {
                entityId.SetValue(entity, D3Context.ConvertsDbValue(newId, entityId.PropertyType));
            }
        }

        /// <summary>
        /// Retrieves the number of rows that the entity has in database
        /// </summary>
        public int CountRows(ISpecificationWithParams<TEntity> specification) => CountRowsInternal(specification);

        /// <summary>
        /// Rewrites the specification into a counting statement and reads the first scalar as an
        /// int. Since the script is built with the skip-and-take format, its SkipTakeSql text is
        /// the one executed, with no parameter names passed.
        /// </summary>
        int CountRowsInternal<T>(ISpecificationWithParams<T> specification) where T : class
        {
            var statement = (specification as ISpecification<T>).CountRows();
            var script = D3Specification.BuildSQL(statement, useSkipAndTakeFormat: true, debugMode: true, specification.Parameters);

            return EntityPersistence.ExecuteScalarInt(Connection, script.SkipTakeSql, Array.Empty<string>());
        }

        /// <summary>
        /// It allows to remove an element from the right navigation collection on a parent entity, then delete it from DB.
        /// if you're removing the parent from SelfOwned Collection, make sure to call `parent.ToDelete()`.
        /// </summary>
        /// <param name="parent">The entity owning a collection property of the entity that need to delete completely.</param>
        /// <param name="prop">The Navigation property</param>
        /// <param name="entity">The entity that'll be deleted</param>
        public void DeleteFromParent<TParent>(TParent parent, Expression<Func<TParent, IEnumerable<TEntity>>> prop, TEntity entity) where TParent : class
        {
            // Removal from the collection is best effort: a missing property, a missing Remove
            // method or a null collection skips it, but the database delete still runs.
            var propName = ((MemberExpression)prop.Body).Member.Name;
            var propOnParent = typeof(TParent).GetProperty(propName);
            if (propOnParent != null)
            {
                var methodRemove = propOnParent.PropertyType.GetMethod(nameof(ICollection<TEntity>.Remove));
                if (methodRemove != null)
                {
                    var toRemoveOn = propOnParent.GetValue(parent);
                    if (toRemoveOn != null)
                        methodRemove.Invoke(toRemoveOn, new object[] { entity });
                }
            }
            // The row is deleted whether or not the entity was found in, or removed from, the
            // parent's collection.
            EntityPersistence.DeleteEntity(D3Context, Connection, entity);
        }

        /// <summary>
        /// It allows to remove an element from the right navigation collection on a parent entity, then delete it from DB.
        /// if you're removing the parent from SelfOwned Collection, make sure to call `parent.ToDelete()`.
        /// </summary>
        /// <param name="parent">The entity owning a property of the entity that need to delete completely.</param>
        /// <param name="prop">The Navigation property</param>
        /// <param name="entity">The entity that'll be deleted</param>
        public void DeleteFromParent<TParent>(TParent parent, Expression<Func<TParent, TEntity>> prop, TEntity entity) where TParent : class
        {
            var propName = ((MemberExpression)prop.Body).Member.Name;
            var propOnParent = typeof(TParent).GetProperty(propName);
            if (propOnParent != null)
            {
                // Only the navigation is cleared; an id property on the parent that points at this
                // entity is not reset here.
                propOnParent.SetValue(parent, null);
            }
            EntityPersistence.DeleteEntity(D3Context, Connection, entity);
        }

        public TEntity? FindBy(ISpecificationWithParams<TEntity> specification)
            => FindBy<TEntity>(specification);

        /// <summary>
        /// Asks FindManyBy for skip 0 and take 1 without a total count. Because skip has a value,
        /// the paged SQL form is used, and an empty result gives null.
        /// </summary>
        public TResultDto? FindBy<TResultDto>(ISpecificationWithParams<TResultDto> specification) where TResultDto : class, new()
        {
            var results = FindManyBy<TResultDto>(specification, false, out _, 0, 1);
            if (results.Count == 0)
                return default;
            return results.First();
        }

        /// <summary>
        /// Builds the by-id query from the entity's mapping and maps the rows onto TEntity with no
        /// skip or take; when no row matches, the result is null.
        /// </summary>
        public TEntity? FindByIdSingle<TId>(TId id) where TId : IComparable
        {
            var mapping = D3Context.EntityMappings[typeof(TEntity)];
            var script = D3Context.FindByIdQuery(mapping, id);
            return Connection.AggSelect<TEntity, TEntity>(D3Context, null, null, script).FirstOrDefault();
        }

        /// <summary>
        /// Unpaged and uncounted: a null skip makes BuildSQL use the plain SQL form.
        /// </summary>
        public List<TResultDto> FindManyBy<TResultDto>(ISpecificationWithParams<TResultDto> specification, int? commandTimeout = null) where TResultDto : class, new()
        {
            return FindManyBy<TResultDto>(specification, countAllItems: false, out _, null, null, commandTimeout);
        }

        public List<TResultDto> FindManyBy<TResultDto>(ISpecificationWithParams<TResultDto> specification, bool countAllItems, out int? allItemsCount, int? skip, int? take, int? commandTimeout = null) where TResultDto : class, new()
        {
            // The total is counted as CountRows does, over all matching rows, not only the page.
            allItemsCount = countAllItems ? CountRowsInternal(specification) : null;
            // Only a paged query is built with its skip and take statement.
            var script = D3Specification.BuildSQL(specification, useSkipAndTakeFormat: skip.HasValue, debugMode: true, specification.Parameters);
            // Only skip decides the SQL format, but both skip and take are passed on to AggSelect;
            // for example, skip 20 and take 10 builds the paged form, while take alone does not.
            return Connection.AggSelect<TResultDto>(D3Context, script, skip, take, commandTimeout);
        }

        public List<TEntity> FindManyBy(ISpecificationWithParams<TEntity> specification, int? commandTimeout = null)
            => FindManyBy<TEntity>(specification, commandTimeout);

        public List<TEntity> FindManyBy(ISpecificationWithParams<TEntity> specification, bool countAllItems, out int? allItemsCount, int? skip, int? take, int? commandTimeout = null)
            => FindManyBy<TEntity>(specification, countAllItems, out allItemsCount, skip, take, commandTimeout);

        /// <summary>
        /// Writes every column the context's update script covers, not only the changed ones.
        /// </summary>
        public void UpdateEntity(TEntity entity) => UpdateRecord(entity);

        /// <summary>
        /// Writes the whole row of an entity of any mapped type; an aggregate root's child records
        /// are written through here too.
        /// </summary>
        protected void UpdateRecord<T>(T entity)
        {
            // A null script means no statement is sent. The type name passed below comes from T,
            // which can differ from TEntity when child records go through here.
            var updateSql = D3Context.GetUpdateScript(entity);
            if (updateSql != null)
                EntityPersistence.ExecuteNonQuery(Connection, updateSql, typeof(T).Name, null);
        }

        /// <summary>
        /// The overloads with up to nine properties only differ in arity; each turns its lambda and
        /// value pairs into tuples in argument order.
        /// </summary>
        public void UpdateProperties<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> prop, TProperty value)
            => ExecUpdateCommandInternal(entity, prop.AsTuple(value));

        public void UpdateProperties<TProp1, TProp2>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2));

        public void UpdateProperties<TProp1, TProp2, TProp3>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5),
                prop6.AsTuple(value6));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5),
                prop6.AsTuple(value6),
                prop7.AsTuple(value7));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7, Expression<Func<TEntity, TProp8>> prop8, TProp8 value8)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5),
                prop6.AsTuple(value6),
                prop7.AsTuple(value7),
                prop8.AsTuple(value8));

        public void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8, TProp9>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7, Expression<Func<TEntity, TProp8>> prop8, TProp8 value8, Expression<Func<TEntity, TProp9>> prop9, TProp9 value9)
            => ExecUpdateCommandInternal(entity,
                prop1.AsTuple(value1),
                prop2.AsTuple(value2),
                prop3.AsTuple(value3),
                prop4.AsTuple(value4),
                prop5.AsTuple(value5),
                prop6.AsTuple(value6),
                prop7.AsTuple(value7),
                prop8.AsTuple(value8),
                prop9.AsTuple(value9));

        void ExecUpdateCommandInternal(TEntity entity, params Tuple<LambdaExpression, object?>[] valuesByProp)
        {
            // Only the given property values go into the script, and they are set on the entity
            // too. A null script means no statement is sent.
            var updateSql = D3Context.GetUpdateScript(entity, setValues: true, valuesByProp);
            if (updateSql != null)
                EntityPersistence.ExecuteNonQuery(Connection, updateSql, typeof(TEntity).Name, null);
        }

        /// <summary>
        /// Returns the first column of the context's last-inserted-row-id query. A database null,
        /// or any value that does not implement IComparable, comes back as null, and the using
        /// declaration disposes the command when the method returns.
        /// </summary>
        static IComparable? LastRowIdCommandInternal(ID3Context d3Context, IDbConnection connection, string entityName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = d3Context.GetLastInsertedRowIdCommandText(entityName);
            return command.ExecuteScalar() as IComparable;
        }

        /// <summary>
        /// Turns one argument into SQL literal text through the context; ExecuteNonQueryCommand
        /// uses it for each of its values.
        /// </summary>
        private string? ConvertDbValueString(object? dbValue)
        {
            return D3Context.ToSqlValueString(dbValue);
        }

        public void ExecuteNonQueryStoredProcedure(string storedProcedureName, IEnumerable<DbParameter> parameters, int? commandTimeout = null)
        {
            // The parameter sequence is materialized into an array before the stored procedure
            // runs, with no result read back.
            Connection.ExecuteDbStoredCommand(storedProcedureName, parameters.ToArray(), commandTimeout);
        }

        /// <summary>
        /// Every argument is turned into literal text and passed to ExecuteCommand in order, with
        /// null for its second argument; how the values are placed into commandText depends on
        /// ExecuteCommand.
        /// </summary>
        public void ExecuteNonQueryCommand(string commandText, params object[] parameters)
        {
            var valuesStr = parameters.Select(x => ConvertDbValueString(x)).ToArray();
            Connection.ExecuteCommand(commandText, null, valuesStr);
        }

        /// <summary>
        /// Calls the stored procedure through the aggregate path and maps its rows onto TResultDto;
        /// columnAsIdentifiers is passed on unchanged.
        /// </summary>
        public List<TResultDto> ExecuteStoredCompute<TResultDto>(string storedProcedureName, IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null) where TResultDto : class, new()
        {
            return Connection.AggCompute<TEntity, TResultDto>(D3Context, null, null, storedProcedureName, null, null, CommandType.StoredProcedure, parameters, columnAsIdentifiers, commandTimeout);
        }

        /// <summary>
        /// Same call shape as ExecuteStoredCompute, but uses the select mapping path instead of the
        /// aggregate one.
        /// </summary>
        public List<TResultDto> ExecuteStoredSelect<TResultDto>(string storedProcedureName, IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null) where TResultDto : class, new()
        {
            return Connection.AggSelect<TEntity, TResultDto>(D3Context, null, null, storedProcedureName, null, null, CommandType.StoredProcedure, parameters, columnAsIdentifiers, commandTimeout);
        }

        /// <summary>
        /// Maps the procedure's rows straight onto TEntity.
        /// </summary>
        public List<TEntity> ExecuteStoredSelect(string storedProcedureName, IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null)
            => ExecuteStoredSelect<TEntity>(storedProcedureName, parameters, columnAsIdentifiers, commandTimeout);

        /// <summary>
        /// Has an empty body, so callers who follow the AddAsChild and DeleteFromParent advice and
        /// call it afterwards send nothing more to the database.
        /// </summary>
        public void SaveChanges()
        {
            // NOOP
        }
    }
}
