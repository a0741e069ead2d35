/*
 * Extends the common repository contract for one entity type with four add, delete and update
 * operations on roots.
 */
using System.Linq.Expressions;

namespace PELRANOR.D3ORM.Common.Abstract;

public interface IAggRootRepository<TEntity> : ICommonRepository<TEntity> where TEntity : class
{
    void AddForSQLOnly(TEntity entity);

    void AddRoot(TEntity entity);

    void DeleteRoot(TEntity entity);

    void UpdateRootForSQLOnly(TEntity entity, bool subItemsChanged);
}
