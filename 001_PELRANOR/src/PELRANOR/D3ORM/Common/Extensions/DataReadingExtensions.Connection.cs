using PELRANOR.D3ORM.Common.Abstract;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Extensions;

public static partial class DataReadingExtensions
{
    internal static void OpenIfNot(this IDbConnection connection)
    {
        if (connection.State != ConnectionState.Open)
            connection.Open();
    }

    /// <summary>
    /// A command made by CreateCommand carries no transaction; the one the connection has open
    /// (the provider keeps it on its Transaction property, public or not) is put on the command.
    /// </summary>
    internal static void AttachTransaction(this IDbConnection connection, IDbCommand command)
    {
        if (command.Transaction is null
            && connection.GetType().GetProperty(nameof(IDbCommand.Transaction), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(connection) is IDbTransaction transaction)
            command.Transaction = transaction;
    }

    /// <summary>
    /// Runs a text command; formatArgs, when given, fill the command text's format items.
    /// Returns the number of rows affected.
    /// </summary>
    internal static int ExecuteCommand(this IDbConnection connection, string commandText, int? commandTimeout, params string[] formatArgs)
    {
        connection.OpenIfNot();
        using var command = connection.CreateCommand();
        connection.AttachTransaction(command);
        command.CommandText = commandText.Fmt(formatArgs);
        if (commandTimeout is not null)
            command.CommandTimeout = (int)commandTimeout;
        return command.ExecuteNonQuery();
    }

    internal static int ExecuteDbStoredCommand(this IDbConnection connection, string storedProcedureName, DbParameter[] parameters, int? commandTimeout)
    {
        connection.OpenIfNot();
        using var command = connection.CreateCommand();
        connection.AttachTransaction(command);
        command.CommandText = storedProcedureName;
        command.CommandType = CommandType.StoredProcedure;
        if (commandTimeout is not null)
            command.CommandTimeout = (int)commandTimeout;
        foreach (var parameter in parameters)
            AddParameter(command, parameter);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// The connection string a new connection of the same kind is opened with.
    /// </summary>
    internal static string ClonedConnectionString(this IDbConnection connection) => connection.ConnectionString;

    internal static D3SQLException ToD3Exception(this DbException dbException) => new D3SQLException(dbException.Message);
}
