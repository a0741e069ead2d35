/*
 * Adds, deletes and updates aggregate roots on top of the common repository, handing inserts and
 * deletes to EntityPersistence with the shared context and connection. Updates write the root,
 * then optionally each mapped child reached through its navigation properties.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using System.Collections;
using System.Data;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl;

public class D3AggRootRepository<TEntity> : D3CommonRepository<TEntity>, IAggRootRepository<TEntity> where TEntity : class, new()
{
    public D3AggRootRepository(IDbConnection Connection, ID3Context D3Context) : base(Connection, D3Context)
    {
    }

    /// <summary>
    /// Same insert as AddRoot, but passes false for its third argument.
    /// </summary>
    public void AddForSQLOnly(TEntity entity) => EntityPersistence.InsertAndGetId<TEntity>(D3Context, Connection, entity, false);

    public void AddRoot(TEntity entity) => EntityPersistence.InsertAndGetId<TEntity>(D3Context, Connection, entity);

    public void DeleteRoot(TEntity entity) => EntityPersistence.DeleteEntity<TEntity>(D3Context, Connection, entity);

    public void UpdateRootForSQLOnly(TEntity entity, bool subItemsChanged)
    {
        // The root row is always written first; children are only written when subItemsChanged is
        // true.
        UpdateEntity(entity);
        if (!subItemsChanged)
            return;
        // The child records are the objects of the navigations whose type, or item type, is a
        // mapped entity; each is written under its own runtime type. Arrays, such as byte[]
        // columns, are no navigations.
        var updateRecord = typeof(D3CommonRepository<TEntity>).GetMethod(nameof(UpdateRecord), BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var prop in typeof(TEntity).GetProperties())
        {
            if (prop.PropertyType.IsArray)
                continue;
            var childType = prop.PropertyType.GetEntityUnderlyingType(out var isCollection);
            // Navigations holding null are skipped, as are types without a mapping.
            if (childType is null || !D3Context.EntityMappings.ContainsKey(childType) || prop.GetValue(entity) is not object value)
                continue;
            // A single reference is wrapped in a one-element array so both shapes share this loop;
            // DoNotWrapExceptions lets UpdateRecord's exceptions surface unwrapped.
            foreach (var child in isCollection ? (IEnumerable)value : new[] { value })
                if (child is not null)
                    updateRecord.MakeGenericMethod(child.GetType()).Invoke(this, BindingFlags.DoNotWrapExceptions, null, new[] { child }, null);
        }
    }
}
