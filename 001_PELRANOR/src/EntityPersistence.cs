/*
 * Extension methods that insert, delete and query entities over an IDbConnection, with the
 * ID3Context supplying table names, id property names and SQL scripts. HasIdValue decides whether
 * an item already has a key: inserts skip items that have one, and deletes skip items that don't.
 * Commands are attached to the connection's transaction and disposed in finally blocks.
 */
using System;
using System.Data;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Extensions;
using PELRANOR.D3ORM.Common.Impl.Extensions.D3Reflection;

internal static class EntityPersistence
{
    internal static bool HasIdValue<T>(
        this ID3Context context,
        T item)
    {
        // The id property is found by the name the context gives for the type's table; a type with
        // no such property counts as having no id.
        var prop = typeof(T).GetIdProp(context.GetIdPropName(typeof(T).GetTableName()!));
        if (prop is null)
            return false;

        var id = prop.GetSqlValue(item);
        // Null, int 0, long 0 and the string "0" all mean the id is unset, so a fresh entity with
        // Id == 0 gives false.
        if (id is null or (0 or "0" or 0L))
            return false;

        return true;
    }

    internal static System.IComparable? InsertAndGetId<T>(
        this ID3Context context,
        IDbConnection connection,
        T item,
        bool checkId = true)
        where T : class
    {
        object? insertedId = default;

        var name = typeof(T).GetTableName()!;
        // With checkId on, an item that already carries an id is not inserted and null is
        // returned.
        if (checkId && HasIdValue(context, item))
            return default;

        if (context.GetInsertScript<T>(item) is string insert)
        {
            var idProp = typeof(T).GetIdProp(context.GetIdPropName(typeof(T).GetTableName()!));
            connection.OpenIfNot();
            var cmd = connection.CreateCommand();

            try
            {
                connection.AttachTransaction(cmd);
                {
                    cmd.CommandText = insert.Reformat();
                    cmd.ExecuteNonQuery();
                    // The same command then asks for the last inserted id, so it runs on the same
                    // connection and transaction right after the insert.
                    cmd.CommandText =
                        context.GetLastInsertedRowIdCommandText(name);
                    insertedId = cmd.ExecuteScalar();

                    // The returned id is converted to the property's type and written back onto
                    // the item.
                    if (idProp != null && insertedId != null)
                        idProp.SetSqlValue(item, context.ConvertsDbValue(insertedId, idProp.PropertyType));
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                cmd?.Dispose();
            }

            return insertedId as System.IComparable;
        }

        throw ExceptionFactory.CreateTypeNotFoundException(typeof(T));
    }

    internal static void DeleteEntity<T>(
        this ID3Context context,
        IDbConnection connection,
        T item)
    {
        if (HasIdValue(context, item) is false)
            return;

        if (context.GetDeleteScript<T>(item) is string delete)
            ExecuteNonQuery(connection, delete, typeof(T).GetTableName());
    }

    internal static void ExecuteNonQuery(
        this IDbConnection connection,
        string commandText,
        string? table,
        int? commandTimeout = null)
    {
        if (commandText.IsEmpty())
            throw ExceptionFactory.CreateEmptyException;

        connection.ExecuteCommand(commandText, commandTimeout);
    }

    internal static int ExecuteScalarInt(
        this IDbConnection connection,
        string sqlCommand,
        params string[] formatArgs)
    {
        var cmd = connection.CreateCommand();

        try
        {
            connection.OpenIfNot();

            connection.AttachTransaction(cmd);
            cmd.CommandText = sqlCommand.Fmt(formatArgs);

            using var reader = cmd.ExecuteReader();
            // Only the first column of the first row is read; an empty result throws.
            return reader.Read()
                ? reader.GetInt32(0)
                : throw ExceptionFactory.CreateMissingException;
        }
        finally
        {
            cmd?.Dispose();
        }
    }
}
