using PELRANOR.D3ORM.Common.Abstract;
using System.Data;

namespace PELRANOR.D3ORM.Common.Impl;

public class D3AggRootRepository<TEntity> : D3CommonRepository<TEntity>, IAggRootRepository<TEntity> where TEntity : class, new()
{
    public D3AggRootRepository(IDbConnection Connection, ID3Context D3Context) : base(Connection, D3Context)
    {
    }

    /// <summary>
    /// Passes false as the third argument, whereas AddRoot relies on that parameter's default.
    /// </summary>
    public void AddForSQLOnly(TEntity entity) => EntityPersistence.InsertAndGetId<TEntity>(D3Context, Connection, entity, false);

    public void AddRoot(TEntity entity) => EntityPersistence.InsertAndGetId<TEntity>(D3Context, Connection, entity);

    /// <summary>
    /// The whole entity graph is handed to EntityPersistence over the repository's own connection.
    /// </summary>
    public void DeleteRoot(TEntity entity) => EntityPersistence.DeleteEntity<TEntity>(D3Context, Connection, entity);

    public void UpdateRootForSQLOnly(TEntity entity, bool subItemsChanged)
    {

    }
}
