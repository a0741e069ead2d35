/*
 * Declares the shared repository contract for one entity class: adding and deleting children
 * through parent navigation expressions, bulk and per-entity updates, aggregate and counting
 * queries, raw commands, stored procedures, and specification-based finds. Every overload with a
 * TResultDto requires a class with a parameterless constructor, the same constraint the ToDTO
 * mapper places on its target. Bulk, stored-procedure, aggregate and FindManyBy methods take an
 * optional commandTimeout that defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace PELRANOR.D3ORM.Common.Abstract;

public interface ICommonRepository<TEntity> where TEntity : class
{
    /// <summary>
    /// The two AddAsChild overloads differ only in the navigation expression: one selects a
    /// collection of TEntity on the parent, the other a single TEntity reference.
    /// </summary>
    void AddAsChild<TParent>(TParent parent, Expression<Func<TParent, IEnumerable<TEntity>>> prop, TEntity entity) where TParent : class;

    void AddAsChild<TParent>(TParent parent, Expression<Func<TParent, TEntity>> prop, TEntity entity) where TParent : class;

    /// <summary>
    /// The only synchronous bulk operation, and the only one that takes delayAfterTaskStart, which
    /// defaults to 300.
    /// </summary>
    void BulkDelete(ISpecification<TEntity> specification, int delayAfterTaskStart = 300, int? commandTimeout = null);

    Task BulkDeleteAsync(ISpecification<TEntity> specification, int? commandTimeout = null);

    /// <summary>
    /// Each overload pairs a property selector with a value of the same type, from one up to five
    /// pairs, all filtered by one specification.
    /// </summary>
    Task BulkUpdateAsync<TProperty>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProperty>> prop, TProperty value, int? commandTimeout = null);

    Task BulkUpdateAsync<TProp1, TProp2>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, int? commandTimeout = null);

    Task BulkUpdateAsync<TProp1, TProp2, TProp3>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, int? commandTimeout = null);

    Task BulkUpdateAsync<TProp1, TProp2, TProp3, TProp4>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, int? commandTimeout = null);

    Task BulkUpdateAsync<TProp1, TProp2, TProp3, TProp4, TProp5>(ISpecification<TEntity> specification, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, int? commandTimeout = null);

    /// <summary>
    /// Takes a command to reuse and a factory that creates empty parameters; includeId defaults to
    /// false.
    /// </summary>
    void ParameterizedInsert(TEntity entity, IDbCommand reuseableCommand, Func<IDataParameter> createEmptyParameter, bool includeId = false);

    /// <summary>
    /// Returns untyped values for an entity specification, or a list of TResultDto when the
    /// specification is typed to that DTO.
    /// </summary>
    List<object?> CountAvgMinMaxSum(ISpecificationWithParams<TEntity> specification, int? commandTimeout = null);

    List<TResultDto> CountAvgMinMaxSum<TResultDto>(ISpecificationWithParams<TResultDto> specification, int? commandTimeout = null)
        where TResultDto : class, new();

    /// <summary>
    /// Takes a parameterized specification and no timeout, and returns a plain int.
    /// </summary>
    int CountRows(ISpecificationWithParams<TEntity> specification);

    /// <summary>
    /// Mirrors the AddAsChild pair: one overload takes a collection navigation on the parent, the
    /// other a single reference navigation.
    /// </summary>
    void DeleteFromParent<TParent>(TParent parent, Expression<Func<TParent, IEnumerable<TEntity>>> prop, TEntity entity) where TParent : class;

    void DeleteFromParent<TParent>(TParent parent, Expression<Func<TParent, TEntity>> prop, TEntity entity) where TParent : class;

    /// <summary>
    /// Command text comes with a params array of untyped values rather than DbParameter objects.
    /// </summary>
    void ExecuteNonQueryCommand(string commandText, params object[] parameters);

    /// <summary>
    /// Stored-procedure members take sequences of provider DbParameter objects; the select and
    /// compute variants also accept an optional list of column names, null by default.
    /// </summary>
    void ExecuteNonQueryStoredProcedure(string storedProcedureName,
        IEnumerable<DbParameter> parameters, int? commandTimeout = null);

    List<TResult> ExecuteStoredCompute<TResult>(string storedProcedureName,
        IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null)
        where TResult : class, new();

    /// <summary>
    /// The non-generic variant returns TEntity rows; the generic one returns TResultDto rows.
    /// </summary>
    List<TEntity> ExecuteStoredSelect(string storedProcedureName, IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null);

    List<TResultDto> ExecuteStoredSelect<TResultDto>(string storedProcedureName,
        IEnumerable<DbParameter> parameters, List<string>? columnAsIdentifiers = null, int? commandTimeout = null)
        where TResultDto : class, new();

    /// <summary>
    /// The result type is nullable, so callers must handle null.
    /// </summary>
    TEntity? FindBy(ISpecificationWithParams<TEntity> specification);

    TResultDto? FindBy<TResultDto>(ISpecificationWithParams<TResultDto> specification)
        where TResultDto : class, new();

    /// <summary>
    /// The id type only needs IComparable, so int, long, string or Guid keys all fit.
    /// </summary>
    TEntity? FindByIdSingle<TId>(TId id) where TId : IComparable;

    List<TEntity> FindManyBy(ISpecificationWithParams<TEntity> specification, int? commandTimeout = null);

    /// <summary>
    /// Paging overloads take nullable skip and take plus countAllItems; allItemsCount is an out
    /// int?, so it can come back null.
    /// </summary>
    List<TEntity> FindManyBy(ISpecificationWithParams<TEntity> specification,
       bool countAllItems, out int? allItemsCount, int? skip, int? take, int? commandTimeout = null);

    /// <summary>
    /// Each TResultDto overload mirrors a TEntity overload above, with the specification typed to
    /// the DTO instead.
    /// </summary>
    List<TResultDto> FindManyBy<TResultDto>(ISpecificationWithParams<TResultDto> specification,
        int? commandTimeout = null)
        where TResultDto : class, new();

    List<TResultDto> FindManyBy<TResultDto>(ISpecificationWithParams<TResultDto> specification,
        bool countAllItems, out int? allItemsCount, int? skip, int? take, int? commandTimeout = null)
        where TResultDto : class, new();

    void SaveChanges();

    /// <summary>
    /// Takes the whole entity, unlike UpdateProperties, which names the properties to set.
    /// </summary>
    void UpdateEntity(TEntity entity);

    /// <summary>
    /// Overloads accept from one to nine selector and value pairs for one entity, each value typed
    /// to its selector's property; bulk updates stop at five.
    /// </summary>
    void UpdateProperties<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> prop, TProperty value);

    void UpdateProperties<TProp1, TProp2>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2);

    void UpdateProperties<TProp1, TProp2, TProp3>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7, Expression<Func<TEntity, TProp8>> prop8, TProp8 value8);

    void UpdateProperties<TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8, TProp9>(TEntity entity, Expression<Func<TEntity, TProp1>> prop1, TProp1 value1, Expression<Func<TEntity, TProp2>> prop2, TProp2 value2, Expression<Func<TEntity, TProp3>> prop3, TProp3 value3, Expression<Func<TEntity, TProp4>> prop4, TProp4 value4, Expression<Func<TEntity, TProp5>> prop5, TProp5 value5, Expression<Func<TEntity, TProp6>> prop6, TProp6 value6, Expression<Func<TEntity, TProp7>> prop7, TProp7 value7, Expression<Func<TEntity, TProp8>> prop8, TProp8 value8, Expression<Func<TEntity, TProp9>> prop9, TProp9 value9);
}
