/*
 * Runs a batch of SQL commands on one connection and turns the rows of its last command into an
 * object graph, reusing objects that share a key across joined rows. The public AggCompute and
 * AggSelect overloads take either raw SQL, which GetCommandBatch splits into commands and column
 * aliases, or a D3SQLAdapter, which ResolveAdapter turns into commands with prebuilt column
 * layouts; both paths feed a Core worker. With paging, the first command is formatted with skip
 * and take, its rows supply root ids, and FinalizeAggComputeResult writes those ids into the later
 * commands. For the extracting command, CreateReaderContext maps each column to an argument and
 * marks the columns that start an object. FillObject, the Attach methods and FillObjectProperties
 * then walk each row left to right, keeping the objects in a QueryNode. AggCompute can attach
 * through ExpandoObject dictionaries when there is no typed instance, while AggSelect attaches
 * only through typed properties.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace PELRANOR.D3ORM.Common.Extensions;

public static partial class DataReadingExtensions
{
    /// <summary>
    /// Execute a batch of SQL command, extracting data results into Result Types
    /// </summary>
    /// <typeparam name="TEntityOrDTO">The type of entity or data transfer object</typeparam>
    /// <typeparam name="TResult">The type of query projection result</typeparam>
    /// <param name="connection">A Connection that is ready to execute SQL command</param>
    /// <param name="d3Context">D3 Context</param>
    /// <param name="inverseRootCollection">Expression to describe how root object reference the query rows back to the <see cref="TEntityOrDTO">relationship object</see> being queried </param>
    /// <param name="inverseRootDirectProperty">Expression to describe how get Relationship Object from <see cref="TResult"/></param>
    /// <param name="cmdBatch">The SQL Batch, the last command in the batch will be the main for extracting</param>
    /// <param name="skip">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="take">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="commandType">Command type for the SQL command; see <see cref="CommandType"/></param>
    /// <param name="spParameters">Parameters added to the command when it is a stored procedure</param>
    /// <param name="columnAsIdentifiers">The result field names requested from SQL language, could be different with the result datatype field names say TResult name field0 ...</param>
    /// <param name="commandTimeout">command performance setting</param>
    /// <returns>List TResult</returns>
    public static List<TResult> AggCompute<TEntityOrDTO, TResult>(this IDbConnection connection,

      ID3Context d3Context,
      Expression<Func<TResult, IEnumerable<TEntityOrDTO>>>? inverseRootCollection,
      Expression<Func<TEntityOrDTO, TResult>>? inverseRootDirectProperty,
      string cmdBatch,
      int? skip = null,
      int? take = null,
      CommandType commandType = CommandType.Text,
      IEnumerable<DbParameter>? spParameters = null,
      List<string>? columnAsIdentifiers = null,
      int? commandTimeout = null)
            where TEntityOrDTO : class
            where TResult : class
    {
        // Each lambda is turned into the PropertyInfo it names, or null when not given. TResult is
        // both the list element type and the result type, and the raw text goes in as cmd with no
        // prebuilt batch, so AggComputeCore splits it itself.
        return AggComputeCore<TResult>(connection, d3Context, typeof(TResult), (inverseRootCollection is not null) ? CollectionExtensions2.GetPropertyInfo<TResult, IEnumerable<TEntityOrDTO>>(inverseRootCollection) : null, (inverseRootDirectProperty is not null) ? CollectionExtensions2.GetPropertyInfo<TEntityOrDTO, TResult>(inverseRootDirectProperty) : null, cmdBatch, null, null, skip, take, commandType, spParameters, columnAsIdentifiers, commandTimeout);
    }

    /// <summary>
    /// Execute a batch of SQL command, extracting data results into Result Types
    /// </summary>
    /// <typeparam name="TResult">The type of query projection result</typeparam>
    /// <param name="connection">A Connection that is ready to execute SQL command</param>
    /// <param name="d3Context">D3 Context</param>
    /// <param name="sqlAdapter">A D3 SQL Adapter to describe how to fill the result</param>
    /// <param name="skip">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="take">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="commandTimeout">command performance setting</param>
    /// <returns>List TResult</returns>
    public static List<TResult> AggCompute<TResult>(this IDbConnection connection,
        ID3Context d3Context,
        D3SQLAdapter sqlAdapter,
        int? skip = null,
        int? take = null,
        int? commandTimeout = null)
        where TResult : class
    {
        // ResolveAdapter yields commands and layouts at matching positions, so command i is read
        // with layout i. No raw text, parameters or aliases are passed, and the adapter's
        // EntityType is used as the result type.
        ResolveAdapter(sqlAdapter, out List<Metadata.SqlFragment> commandBatch, out List<Metadata.ParameterBatch> batchIdentifiers);
        return AggComputeCore<TResult>(connection, d3Context, sqlAdapter.EntityType, sqlAdapter.InverseRootCollectionProperty, sqlAdapter.InverseRootDirectProperty, null, commandBatch, batchIdentifiers, skip, take, CommandType.Text, null, null, commandTimeout);
    }

    /// <summary>
    /// Shared worker for both AggCompute overloads. It runs each command in order; only the last
    /// command's rows become results, while with paging the first command's rows supply root ids
    /// for the others. rootStore keeps, per object column, the current root row's object (Items)
    /// and every object created so far by key (Groups), so repeated join rows reuse objects instead
    /// of creating new ones. Results are TItem instances or, when TItem is object, ExpandoObject
    /// dictionaries.
    /// </summary>
    private static List<TItem> AggComputeCore<TItem>(this IDbConnection connection, ID3Context d3Context, Type resultType
            , PropertyInfo? inverseRootCollectionProperty
            , PropertyInfo? inverseRootDirectProperty
            , string? cmd
            , List<Metadata.SqlFragment>? commandBatch
            , List<Metadata.ParameterBatch>? batchIdentifiers
            , int? skip = null, int? take = null
            , CommandType commandType = CommandType.Text
            , IEnumerable<DbParameter>? spParameters = null
            , List<string>? columnAsIdentifiers = default
            , int? commandTimeout = default) where TItem : class
    {
        List<TItem> results = new List<TItem>();
        Type itemType = typeof(TItem);
        var collectRootObjectIds = false;
        // Set by UpdateRootStore from the leading paging column; it stays null when the layout is
        // not paged, and FillObject then accepts every row as part of the current root.
        var lastRootObjectId = default(int?);
        // Distinct ids of root objects read from the first command when paging; being a set, a
        // root repeated over several join rows is listed once.
        HashSet<IComparable> rootObjectIds = new();
        var rootStore = new Metadata.QueryNode();

        // skip and take form one range: giving only one of them throws before anything runs.
        if (skip.HasValue != take.HasValue) throw ExceptionFactory.InvalidOperationMessage;

        // Root ids are needed only to narrow the later commands to the roots the first command
        // selected.
        if (skip.HasValue) collectRootObjectIds = true;

        if (commandType == CommandType.Text)
        {
            // Raw text is split into commands and column aliases; a batch from an adapter is used
            // as given.
            if (commandBatch == null)
                commandBatch = GetCommandBatch(cmd!);
        }
        else
        {
            // Other command types run the whole text as one command with no alias list, so column
            // names come from the reader.
            if (commandType == CommandType.TableDirect)
                throw ExceptionFactory.NotSupportedMessage;
            if (cmd == null)
                throw ExceptionFactory.NullSourceException;
            commandBatch = new List<Metadata.SqlFragment>();
            commandBatch.Add(new Metadata.SqlFragment() { Text = cmd });
        }

        connection.OpenIfNot();
        for (int cmdItemCount = 0; cmdItemCount < commandBatch.Count; cmdItemCount++)
        {
            // Before any later command: if the earlier ones produced no results and no root ids,
            // nothing can match, so the empty list is returned without running the rest of the
            // batch.
            if (cmdItemCount > 0)
                if (results.Count == 0)
                    if (rootObjectIds.Count == 0)
                        return results;

            var cmdItem = commandBatch[cmdItemCount];
            var queryString = cmdItem.Text;

            // With paging, the first command is a composite format string: {0} receives skip and
            // {1} take, so any literal brace in it must be doubled or string.Format throws
            // FormatException. Example: skip 20 and take 10 turn "...{0}...{1}" into "...20...10".
            // Every other command goes through D3CommonHelpers.Reformat instead.
            if (cmdItemCount == 0 && skip.HasValue && take.HasValue)
            {
                queryString = string.Format(queryString, skip, take);
            }
            else
            {
                queryString = D3CommonHelpers.Reformat(queryString);
            }

            try
            {
                // A new command for each batch entry; it and its reader are disposed before the
                // next entry runs.
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = queryString;
                    command.CommandType = commandType;
                    if (commandTimeout is not null)
                        command.CommandTimeout = (int)commandTimeout;
                    connection.AttachTransaction(command);
                    // Parameters are added only for stored procedures; text commands here carry
                    // none.
                    if (commandType == CommandType.StoredProcedure)
                        if (spParameters != null)
                            foreach (var parameter in spParameters)
                            {
                                AddParameter(command, parameter);
                            }
                    using (var reader = command.ExecuteReader())
                    {
                        // The layout for this command comes from the adapter entry at the same
                        // position. Otherwise it is read from the reader's columns with
                        // isChildObject true, so computed columns get aggregate aliases, and with
                        // the given alias list, or the aliases GetCommandBatch took from the text,
                        // in place of reader names.
                        Metadata.ParameterBatch sessionColumnAsIdentifiers = batchIdentifiers?.ElementAtOrDefault(cmdItemCount)
                            ?? BuildColumnsAsIdentifiers(d3Context
                                    , reader
                                    , itemType
                                    , resultType
                                    , true
                                    , columnAsIdentifiers ?? cmdItem.Parts
                                    , inverseRootCollectionProperty
                                    , inverseRootDirectProperty);
                        // Only the last command produces objects; earlier commands are read only
                        // for root ids.
                        while (reader.Read())
                        {
                            if (cmdItemCount == commandBatch.Count - 1)
                            {
                                int rootFieldIndex = 0;
                                // UpdateRootStore may advance rootFieldIndex past the paging column,
                                // so the column loop below starts after it.
                                UpdateRootStore(reader, rootStore, sessionColumnAsIdentifiers, ref rootFieldIndex, ref lastRootObjectId);
                                // Walks the row's columns left to right. The fill helpers leave
                                // rootFieldIndex on the last column they consumed, so the loop's
                                // increment lands on the next unread column.
                                for (; rootFieldIndex < sessionColumnAsIdentifiers.Arguments.Count; rootFieldIndex++)
                                {
                                    var session = sessionColumnAsIdentifiers.Arguments[rootFieldIndex];
                                    // No column names an object, so each root row maps to one flat
                                    // result whose values are the columns from the root column on.
                                    if (sessionColumnAsIdentifiers.Lookup.Count == 0)
                                    {
                                        Metadata.Criterion? resultCurrentObjectSession = null;
                                        // The first result column opens the row's object; that is
                                        // column 1 when a paging column leads.
                                        if (rootFieldIndex == 0 || (sessionColumnAsIdentifiers.IsPaged && rootFieldIndex == 1))
                                        {
                                            // Nothing made here is stored back into rootStore, so
                                            // each row yields a new result object rather than
                                            // reusing an earlier one.
                                            if (!rootStore.Groups.TryGetValue(rootFieldIndex, out var currentRootObjectSessions))
                                                currentRootObjectSessions = new Metadata.QueryBranch();
                                            if (!currentRootObjectSessions.Entries.TryGetValue(lastRootObjectId.GetValueOrDefault(), out resultCurrentObjectSession))
                                            {
                                                // Without a typed instance, the ExpandoObject
                                                // fallback collects the values; with paging it also
                                                // carries the paging id under the 15303 resource
                                                // key.
                                                resultCurrentObjectSession = new Metadata.Criterion() { Index = lastRootObjectId, Key = 0, Fallback = new ExpandoObject() };
                                                if (lastRootObjectId.HasValue)
                                                {
                                                    if (resultCurrentObjectSession.Fallback is IDictionary<string, object> fallbackValues)
                                                        fallbackValues.Add(StringResources.GetString(15303), lastRootObjectId.Value);
                                                }
                                                // A typed instance is made only when TItem is not
                                                // object. Its type is the descriptor's property
                                                // type, else the element type of the inverse root
                                                // collection, else TItem itself.
                                                resultCurrentObjectSession.Value = itemType != typeof(object)
                                                    ? resultCurrentObjectSession.Column.PropertyInfo != null
                                                        ? Activator.CreateInstance(resultCurrentObjectSession.Column.PropertyInfo.PropertyType)
                                                        : inverseRootCollectionProperty != null
                                                            ? Activator.CreateInstance(D3CommonHelpers.GetEntityType(inverseRootCollectionProperty))
                                                            : Activator.CreateInstance(itemType)
                                                    : null;
                                                // The typed instance is preferred, and the
                                                // dictionary is used only when TItem is object. A
                                                // typed instance of another type, such as the
                                                // inverse collection's element, is filled but not
                                                // added, because only an exact TItem match or an
                                                // object list accepts it.
                                                var insertValue = resultCurrentObjectSession.Value ?? resultCurrentObjectSession.Fallback;
                                                if (insertValue != null)
                                                {
                                                    if (itemType == typeof(object) || insertValue.GetType() == itemType)
                                                        results.Add((insertValue as TItem)!);
                                                }
                                            }
                                        }
                                        // A later column reached with no open object ends the row.
                                        if (resultCurrentObjectSession == null)
                                            break;

                                        // objectRefTail is the column count here, so every
                                        // remaining column of the row is copied into this object.
                                        FillObjectProperties(d3Context, reader, resultCurrentObjectSession, session, sessionColumnAsIdentifiers, sessionColumnAsIdentifiers.Arguments.Count, ref rootFieldIndex);
                                    }
                                    else if (sessionColumnAsIdentifiers.Lookup.TryGetValue(rootFieldIndex, out var column))
                                    {
                                        // The object's own values end at the next object column
                                        // (Precision), or at the end of the row.
                                        int objectRefTail = ObjectReferenceTail(sessionColumnAsIdentifiers, column);
                                        // FillObject decides whether this object is new, reused or
                                        // a duplicate. AttachToDynamic links it to its owner
                                        // either as a typed property or inside the owner's
                                        // dictionary. A null return means its columns were already
                                        // skipped.
                                        var objectSession = FillObject(reader, results, inverseRootCollectionProperty, itemType, lastRootObjectId, ref rootFieldIndex, sessionColumnAsIdentifiers, true, rootStore, AttachToDynamic, objectRefTail);
                                        if (objectSession != null)
                                            FillObjectProperties(d3Context, reader, objectSession, session, sessionColumnAsIdentifiers, objectRefTail, ref rootFieldIndex);
                                    }
                                }
                            }
                            else
                            {
                                // Root ids come from column 1 when a paging column leads, else
                                // from column 0; values that are not IComparable, such as null,
                                // are skipped.
                                if (cmdItemCount == 0 && collectRootObjectIds)
                                {
                                    if (reader.GetValue(sessionColumnAsIdentifiers.IsPaged ? 1 : 0) is IComparable rootObjectId)
                                        rootObjectIds.Add(rootObjectId);
                                }
                            }
                        }
                        // Runs after every command. After the first command it writes the
                        // collected root ids into the later commands' text; otherwise it puts the
                        // fallback text in the placeholder's place.
                        FinalizeAggComputeResult(d3Context, results, cmdItemCount, rootObjectIds, commandBatch);
                    }
                }
            }
            catch (DbException dbException)
            {
                // Database errors are rethrown as D3SQLException carrying the exact text that ran,
                // after formatting, under the 15357 resource key. Only DbException is caught;
                // other exceptions pass through unchanged.
                D3SQLException d3SQLException = dbException.ToD3Exception();
                d3SQLException.Data.Add(StringResources.GetString(15357), queryString);
                throw d3SQLException;
            }
        }

        return results;
    }

    /// <summary>
    /// Execute a batch of SQL command, extracting data results into Result Types
    /// </summary>
    /// <typeparam name="TEntityOrDTO">The type of entity or data transfer object</typeparam>
    /// <typeparam name="TResult">The type of query projection result</typeparam>
    /// <param name="connection">A Connection that is ready to execute SQL command</param>
    /// <param name="d3Context">D3 Context</param>
    /// <param name="inverseRootCollection">Expression to describe how root object reference the query rows back to the <see cref="TEntityOrDTO">relationship object</see> being queried </param>
    /// <param name="inverseRootDirectProperty">Expression to describe how get Relationship Object from <see cref="TResult"/></param>
    /// <param name="cmdBatch">The SQL Batch, the last command in the batch will be the main for extracting</param>
    /// <param name="skip">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="take">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="commandType">Command type for the SQL command; see <see cref="CommandType"/></param>
    /// <param name="spParameters">Parameters added to the command</param>
    /// <param name="columnAsIdentifiers">The result field names requested from SQL language, could be different with the result datatype field names say TResult name field0 ...</param>
    /// <param name="commandTimeout">command performance setting</param>
    /// <returns>List TResult</returns>
    public static List<TResult> AggSelect<TEntityOrDTO, TResult>(this IDbConnection connection,

        ID3Context d3Context,
        Expression<Func<TResult, IEnumerable<TEntityOrDTO>>>? inverseRootCollection,
        Expression<Func<TEntityOrDTO, TResult>>? inverseRootDirectProperty,
        string cmdBatch,
        int? skip = null,
        int? take = null,
        CommandType commandType = CommandType.Text,
        IEnumerable<DbParameter>? spParameters = null,
        List<string>? columnAsIdentifiers = null,
        int? commandTimeout = null)
        where TEntityOrDTO : class, new()
        where TResult : class, new()
    {
        // AggSelectCore builds a List<TResult> from typeof(TResult), so this cast succeeds. The
        // null fallback covers the case where that list could not be created.
        List<TResult>? results = AggSelectCore(connection, d3Context, typeof(TResult), (inverseRootCollection is not null) ? CollectionExtensions2.GetPropertyInfo<TResult, IEnumerable<TEntityOrDTO>>(inverseRootCollection) : null, (inverseRootDirectProperty is not null) ? CollectionExtensions2.GetPropertyInfo<TEntityOrDTO, TResult>(inverseRootDirectProperty) : null, cmdBatch, null, null, skip, take, commandType, spParameters, columnAsIdentifiers, commandTimeout) as List<TResult>;
        results ??= new List<TResult>();

        return results;
    }

    /// <summary>
    /// Execute a batch of SQL command, extracting data results into Result Types
    /// </summary>
    /// <typeparam name="TResult">The type of query projection result</typeparam>
    /// <param name="connection">A Connection that is ready to execute SQL command</param>
    /// <param name="d3Context">D3 Context</param>
    /// <param name="sqlAdapter">A D3 SQL Adapter to describe how to fill the result</param>
    /// <param name="skip">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="take">Range LINQ OrderBy(TResult).Skip(skip).Take(take)...</param>
    /// <param name="commandTimeout">command performance setting</param>
    /// <returns>List TResult</returns>
    public static List<TResult> AggSelect<TResult>(this IDbConnection connection,
        ID3Context d3Context,
        D3SQLAdapter sqlAdapter,
        int? skip = null,
        int? take = null,
        int? commandTimeout = null)
        where TResult : class, new()
    {
        // Unlike the adapter overload of AggCompute, the result type here is TResult, not the
        // adapter's EntityType.
        ResolveAdapter(sqlAdapter, out List<Metadata.SqlFragment> commandBatch, out List<Metadata.ParameterBatch> batchIdentifiers);
        List<TResult>? results = AggSelectCore(connection, d3Context, typeof(TResult), sqlAdapter.InverseRootCollectionProperty, sqlAdapter.InverseRootDirectProperty, null, commandBatch, batchIdentifiers, skip, take, CommandType.Text, null, null, commandTimeout) as List<TResult>;
        results ??= new List<TResult>();

        return results;
    }

    /// <summary>
    /// Non-generic worker for AggSelect; the list element type is taken from resultType at run
    /// time. It follows the same batch, paging and root-id steps as AggComputeCore but builds only
    /// typed objects: the layout is read without aggregate aliases, FillObject runs without
    /// dictionary fallbacks, and objects attach only through typed properties. Columns before the
    /// first object column are never read as values.
    /// </summary>
    private static IList AggSelectCore(this IDbConnection connection, ID3Context d3Context, Type resultType
            , PropertyInfo? inverseRootCollectionProperty
            , PropertyInfo? inverseRootDirectProperty
            , string? cmd
            , List<Metadata.SqlFragment>? commandBatch
            , List<Metadata.ParameterBatch>? batchIdentifiers
            , int? skip = null, int? take = null
            , CommandType commandType = CommandType.Text
            , IEnumerable<DbParameter>? spParameters = null
            , List<string>? columnAsIdentifiers = default
            , int? commandTimeout = default)
    {
        // If the created instance is not an IList the worker returns null, and both callers
        // substitute an empty list.
        IList? results = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { resultType })) as IList;
        if (results is null) return null!;
        var rootStore = new Metadata.QueryNode();
        var collectRootObjectIds = false;
        HashSet<IComparable> rootObjectIds = new();

        if (skip.HasValue != take.HasValue) throw ExceptionFactory.InvalidOperationMessage;

        if (skip.HasValue) collectRootObjectIds = true;

        if (commandType == CommandType.Text)
        {
            if (commandBatch == null)
                commandBatch = GetCommandBatch(cmd!);
        }
        else
        {
            if (commandType == CommandType.TableDirect)
                throw ExceptionFactory.NotSupportedMessage;
            if (cmd == null)
                throw ExceptionFactory.NullSourceException;
            commandBatch = new List<Metadata.SqlFragment>();
            commandBatch.Add(new Metadata.SqlFragment() { Text = cmd });
        }

        connection.OpenIfNot();
        for (int cmdItemCount = 0; cmdItemCount < commandBatch.Count; cmdItemCount++)
        {
            if (cmdItemCount > 0)
                if (results.Count == 0)
                    if (rootObjectIds.Count == 0)
                        return results;

            // Reset for each command; only the last command sets it, through UpdateRootStore.
            var lastRootObjectId = default(int?);
            var cmdItem = commandBatch[cmdItemCount];
            var queryString = cmdItem.Text;

            if (cmdItemCount == 0 && skip.HasValue && take.HasValue)
            {
                queryString = string.Format(queryString, skip, take);
            }
            else
            {
                queryString = D3CommonHelpers.Reformat(queryString);
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = queryString;
                    command.CommandType = commandType;
                    if (commandTimeout is not null)
                        command.CommandTimeout = (int)commandTimeout;
                    connection.AttachTransaction(command);
                    // Parameters are added for every command type, text included, whenever any are
                    // given.
                    if (spParameters is not null && spParameters.Count() > 0)
                        foreach (var parameter in spParameters)
                        {
                            AddParameter(command, parameter);
                        }
                    using (var reader = command.ExecuteReader())
                    {
                        // isChildObject is false, so a name carrying the computed-column marker is
                        // parsed like any other column.
                        Metadata.ParameterBatch sessionColumnAsIdentifiers = batchIdentifiers?.ElementAtOrDefault(cmdItemCount)
                            ?? BuildColumnsAsIdentifiers(d3Context, reader
                                    , resultType
                                    , resultType
                                    , false
                                    , columnAsIdentifiers ?? cmdItem.Parts
                                    , inverseRootCollectionProperty, inverseRootDirectProperty);
                        while (reader.Read())
                        {
                            if (cmdItemCount == commandBatch.Count - 1)
                            {
                                int rootFieldIndex = 0;
                                UpdateRootStore(reader, rootStore, sessionColumnAsIdentifiers, ref rootFieldIndex, ref lastRootObjectId);
                                for (; rootFieldIndex < sessionColumnAsIdentifiers.Arguments.Count; rootFieldIndex++)
                                {
                                    // Only object columns start work here; value columns are read
                                    // below by the object that precedes them.
                                    if (!sessionColumnAsIdentifiers.Lookup.TryGetValue(rootFieldIndex, out var column))
                                        continue;
                                    int objectRefTail = ObjectReferenceTail(sessionColumnAsIdentifiers, column);
                                    // AttachToProperty links only typed instances. A null key or a
                                    // duplicate object returns null, with rootFieldIndex already
                                    // moved to the last column to skip.
                                    var consumeSession = FillObject(reader, results, inverseRootCollectionProperty, resultType, lastRootObjectId, ref rootFieldIndex, sessionColumnAsIdentifiers, false, rootStore, AttachToProperty, objectRefTail);
                                    if (consumeSession == null)
                                        continue;

                                    // Copies the object's own value columns, from its key column
                                    // up to the next object column, into the properties that each
                                    // column's alias names on the descriptor's type. Nulls, DBNull
                                    // and unknown names are skipped, and a value whose runtime
                                    // type differs from the property type is converted by the
                                    // context.
                                    for (; rootFieldIndex < objectRefTail && rootFieldIndex < sessionColumnAsIdentifiers.Arguments.Count; rootFieldIndex++)
                                    {
                                        var dbValue = reader.GetValue(rootFieldIndex);
                                        var columnName = sessionColumnAsIdentifiers.Arguments[rootFieldIndex].Alias;
                                        if (dbValue is null || dbValue == Convert.DBNull) continue;
                                        var propertyInfo = column.ClrType.GetProperty(columnName);
                                        if (propertyInfo is null) continue;
                                        if (dbValue.GetType() != propertyInfo.PropertyType)
                                            dbValue = d3Context.ConvertsDbValue(dbValue, propertyInfo.PropertyType);
                                        propertyInfo.SetValue(consumeSession.Value, dbValue);
                                    }
                                    // Steps back so that the loop's increment lands on
                                    // objectRefTail, the next object column.
                                    rootFieldIndex -= 1;
                                }
                            }
                            else
                            {
                                if (cmdItemCount == 0 && collectRootObjectIds)
                                {
                                    if (reader.GetValue(sessionColumnAsIdentifiers.IsPaged ? 1 : 0) is IComparable rootObjectId)
                                        rootObjectIds.Add(rootObjectId);
                                }
                            }
                        }
                        FinalizeAggComputeResult(d3Context, results, cmdItemCount, rootObjectIds, commandBatch);
                    }
                    // The parameters are released, so the batch's next command can take them.
                    command.Parameters.Clear();
                }
            }
            catch (DbException dbException)
            {
                // Same wrapping as in AggComputeCore, with the query text stored under the 15537
                // resource key.
                D3SQLException d3SQLException = dbException.ToD3Exception();
                d3SQLException.Data.Add(StringResources.GetString(15537), queryString);
                throw d3SQLException;
            }
        }

        return results;
    }

    /// <summary>
    /// Turns an adapter into at most two commands, with their layouts at matching positions. When
    /// MainSql has text it becomes the first command, which is formatted with skip and take and
    /// read for root ids. SkipTakeSql always becomes the last, extracting command and is read with
    /// DirectBatch. Without MainSql, the batch is that single command.
    /// </summary>
    private static void ResolveAdapter(D3SQLAdapter sqladapter, out List<Metadata.SqlFragment> cmdBatch, out List<Metadata.ParameterBatch> columnAsIdentifier)
    {
        cmdBatch = new List<Metadata.SqlFragment>();
        columnAsIdentifier = new List<Metadata.ParameterBatch>();

        if (sqladapter.MainSql.Length > 0)
        {
            cmdBatch.Add(new Metadata.SqlFragment() { Parts = sqladapter.SkipAndTakeColumns, Text = sqladapter.MainSql });
            columnAsIdentifier.Add(sqladapter.RootBatch);
        }
        cmdBatch.Add(new Metadata.SqlFragment() { Parts = sqladapter.MainSqlColumns, Text = sqladapter.SkipTakeSql });
        columnAsIdentifier.Add(sqladapter.DirectBatch);
    }

    /// <summary>
    /// Splits raw SQL into commands, each with the alias list of its result columns. List entries
    /// line up by position with the columns the reader later returns, and CreateReaderContext falls
    /// back to the reader's own name for a null entry.
    /// </summary>
    private static List<Metadata.SqlFragment> GetCommandBatch(string cmdBatch)
    {
        List<Metadata.SqlFragment> commandBatch = new();
        StringBuilder sb = new StringBuilder();
        // StringSplitOptions.None keeps empty pieces, so every piece keeps its position between
        // separators.
        string[] pieces = cmdBatch.Split(StringResources.GetString(15925), StringSplitOptions.None);
        // The trimmed previous piece; it decides whether a start piece opens a new command and is
        // written in front of it.
        string? lastPart = null;
        bool skipColumns = false;
        List<string> columns = new List<string>();

        for (var i = 0; i < pieces.Length; i++)
        {
            var s = pieces[i];
            var trimmed = s.Trim();

            // A piece equal to the 15926 resource opens a command only when it is the very first
            // piece or directly follows a piece equal to 15919. Anywhere else it falls through to
            // the ordinary-text branch below.
            if (trimmed == StringResources.GetString(15926)
                && (lastPart == null || lastPart == StringResources.GetString(15919)))
            {
                skipColumns = false;
                // The text gathered so far is closed off as its own command with its aliases, and
                // a fresh alias list starts for the new command.
                if (sb.Length > 0)
                {
                    commandBatch.Add(new Metadata.SqlFragment() { Text = sb.ToString(), Parts = columns });
                    sb.Clear();
                    columns = new List<string>();
                }
                // The held-back 15919 piece is written in front of the new command; for the first
                // piece there is none.
                if (lastPart != null)
                    sb.Append(lastPart);
                sb.Append(trimmed);
            }
            else if (s != StringResources.GetString(15919))
            {
                // A piece equal to 15919 is not written when it is read; it reaches the text only
                // in front of a following start piece. A piece beginning with 15912 ends the
                // column list of the current command.
                if (s.StartsWith(StringResources.GetString(15912)))
                {
                    skipColumns = true;
                }
                else if (!skipColumns)
                {
                    // While still in the column list, each piece counts as one result column.
                    var aliasIndex = s.IndexOf(StringResources.GetString(15911));
                    if (aliasIndex == -1)
                    {
                        // A null entry keeps the positions aligned for a column without an alias.
                        columns.Add(null!);
                    }
                    else
                    {
                        // The alias is the text after the 15911 marker, with leading whitespace
                        // and trailing ConstantData.GetInt(51) characters removed. The marker and
                        // alias are cut from the SQL, so the command text carries only the column
                        // expression. Example: for a piece made of p, the marker and x, alias x is
                        // recorded and only p is appended.
                        var alias = s.Substring(aliasIndex + StringResources.GetString(15911).Length).TrimStart().TrimEnd((char)ConstantData.GetInt(51));
                        columns.Add(alias);
                        s = s.Substring(0, aliasIndex);
                    }
                }
                sb.Append(s);
            }
            lastPart = trimmed;
        }
        // The last command is closed off here; only commands that gathered text are added.
        if (sb.Length > 0)
            commandBatch.Add(new Metadata.SqlFragment() { Text = sb.ToString(), Parts = columns });
        return commandBatch;
    }

    /// <summary>
    /// Reads the layout from a live reader by handing its field count, names and types to
    /// CreateReaderContext.
    /// </summary>
    private static Metadata.ParameterBatch BuildColumnsAsIdentifiers(ID3Context context
                    , IDataReader dataReader
                    , Type rootTypeOfObjectReference
                    , Type resultType
                    , bool isChildObject
                    , List<string>? columnAsIdentifier
                    , PropertyInfo? inverseRootCollectionProperty
                    , PropertyInfo? inverseRootDirectProperty)
    {
        return CreateReaderContext(context, dataReader.FieldCount
                            , (int i) => dataReader.GetName(i)
                            , (int i) => dataReader.GetFieldType(i)
                            , rootTypeOfObjectReference, resultType
                            , isChildObject, columnAsIdentifier
                            , inverseRootCollectionProperty, inverseRootDirectProperty);
    }

    /// <summary>
    /// Reads the column layout of a result: one argument per column, and a descriptor for each
    /// column that starts an object. Such a column ends with the enclosed name of the property it
    /// fills (the object's key); the text before it names the navigation the object is read into,
    /// on the innermost open object that has it. The first such column is the root object's key.
    /// Every other column is a value of the object open before it; with isChildObject a computed
    /// column takes the alias of its aggregate.
    /// </summary>
    internal static Metadata.ParameterBatch CreateReaderContext(ID3Context context, int fieldCount
                    , Func<int, string> getName
                    , Func<int, Type> getType
                    , Type rootTypeOfObjectReference
                    , Type resultType
                    , bool isChildObject
                    , List<string>? columnAsIdentifier
                    , PropertyInfo? inverseRootCollectionProperty
                    , PropertyInfo? inverseRootDirectProperty)
    {
        // sessionProperties holds the open non-root objects with the innermost on top; root and
        // lastObject track the first object column and the most recent one.
        var batch = new Metadata.ParameterBatch();
        var sessionProperties = new Stack<Metadata.TypeDescriptor>();
        Metadata.TypeDescriptor? root = null;
        Metadata.TypeDescriptor? lastObject = null;

        // Example: columns root key, Name, collection key Items, Qty give root Offset 0, not
        // paged, Precision 2 and Scale 2, and give Items Order 0, Depth 3, Scale 3 and Length 4;
        // root Length is 4.
        for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
        {
            // A given alias replaces the reader's name; a missing or null entry falls back to that
            // name.
            var name = columnAsIdentifier?.ElementAtOrDefault(fieldIndex) ?? getName(fieldIndex);
            var argument = new Metadata.ArgumentSpec() { Name = name, Alias = name, Expression = name, ElementType = getType(fieldIndex) };
            batch.Arguments.Add(argument);

            // With isChildObject, a column marked as computed gets its aggregate alias and stays a
            // value column, never an object column.
            if (isChildObject && ResolveAlias(argument, name))
                continue;

            // Reads the enclosed key name from the end of the column name. A name without one
            // stays a value column, with Alias and Expression equal to the name.
            var alias = new StringBuilder();
            int index = name.Length - 1;
            ReadEnclosed(alias, name, out bool found, ref index);
            if (!found)
                continue;
            // Example: for text P, then the ConstantData.GetInt(3) character, then K, then the
            // GetInt(4) character, Alias becomes K, the key property, and Expression becomes P,
            // the navigation.
            argument.Alias = alias.ToString();
            argument.Expression = name.Substring(0, index + 1);

            // Stack enumeration runs from the top, so the innermost open object that has a
            // property named Expression owns the column, and the root owns it when none does. The
            // very first object column has no owner and becomes the root.
            var owner = sessionProperties.FirstOrDefault(p => p.ClrType.GetProperty(argument.Expression) != null) ?? root;
            var isCollection = false;
            PropertyInfo? property = null;
            Type? clrType = resultType;
            if (owner is not null)
            {
                // The column that refers back to the inverse navigation holds the queried objects.
                property = IsInverseRootColumn(inverseRootCollectionProperty, inverseRootDirectProperty, owner.ClrType, name.Substring(0, index + 2))
                    ? inverseRootCollectionProperty
                    : owner.ClrType.GetProperty(argument.Expression);
                // A column that names no property of its owner stays a plain value column,
                // although Alias and Expression keep their split form.
                if (property is null)
                    continue;
                // The inverse root collection holds the queried entity type. Any other property
                // yields its entity type, with isCollection telling whether it is a collection.
                clrType = property == inverseRootCollectionProperty
                    ? rootTypeOfObjectReference
                    : D3CommonHelpers.GetEntityUnderlyingType(property.PropertyType, out isCollection);
                isCollection |= property == inverseRootCollectionProperty;
            }

            // Order is the owner's column index, or -1 for the root, and FillObject uses it to
            // find the parent object. MethodInfo is the collection's Add method used by
            // AddToCollection, and IsKey marks a collection member. Precision, Scale and Length
            // are set below and in BuildObjectProperties.
            var descriptor = new Metadata.TypeDescriptor()
            {
                ClrType = clrType!,
                PropertyInfo = property!,
                MethodInfo = isCollection ? property!.PropertyType.GetMethod(nameof(ICollection<object>.Add))! : null!,
                Argument = argument,
                Name = name,
                Order = owner is null ? -1 : batch.Lookup.First(x => x.Value == owner).Key,
                // A collection item seen before resumes at the column after its key.
                Depth = fieldIndex + 1,
                IsKey = isCollection
            };
            // Lookup holds only object columns, keyed by column index.
            batch.Lookup.Add(fieldIndex, descriptor);

            // The values of the object before end here; an owner seen before resumes at its first
            // object column.
            if (lastObject is not null && !lastObject.Precision.HasValue)
                lastObject.Precision = fieldIndex;
            if (owner is not null && !owner.Scale.HasValue)
                owner.Scale = fieldIndex;
            lastObject = descriptor;

            // The root is not pushed. IsPaged holds when exactly one column precedes it, the
            // paging column whose integer value UpdateRootStore reads. Example: columns rowId and
            // then the root key give Offset 1 and IsPaged true.
            if (owner is null)
            {
                root = descriptor;
                batch.Offset = fieldIndex;
                batch.IsPaged = fieldIndex == 1;
                continue;
            }
            // The objects opened after the owner's last child end where this one starts.
            var sibling = sessionProperties.TakeWhile(p => p != owner).LastOrDefault();
            // Example: owner O opened child A and then A's children; when O's next child starts,
            // TakeWhile stops at O and LastOrDefault gives A, so A and everything above it are
            // closed at this column.
            if (sibling is not null)
                BuildObjectProperties(sessionProperties, sibling.Argument, fieldIndex, true);
            sessionProperties.Push(descriptor);
        }

        // Closes every object still open, so each one ends at the row's last column; the root
        // covers the whole row.
        BuildObjectProperties(sessionProperties, null, fieldCount, false);
        if (root is not null)
            root.Length = fieldCount;
        return batch;
    }

    /// <summary>
    /// Recognizes the column that leads back to the queried objects. For the collection, the owner
    /// must be the property's declaring type, and the column text up to and including the character
    /// after the navigation must equal the property name followed by the ConstantData.GetInt(3)
    /// character. For the direct property, the owner must be the property's type and the text must
    /// equal its name.
    /// </summary>
    private static bool IsInverseRootColumn(PropertyInfo? inverseRootCollectionProperty, PropertyInfo? inverseRootDirectProperty
                    , Type currentObjectType, string columnName)
    {
        if (inverseRootCollectionProperty != null)
        {
            if (inverseRootCollectionProperty.DeclaringType == currentObjectType
                && columnName == inverseRootCollectionProperty.Name + (char)ConstantData.GetInt(3))
                return true;
        }
        if (inverseRootDirectProperty != null)
        {
            if (inverseRootDirectProperty.PropertyType == currentObjectType)
                return columnName == inverseRootDirectProperty.Name;
        }
        return false;
    }

    /// <summary>
    /// Closes open objects from the top of the stack at fieldIndex. Each popped object gets Length
    /// = fieldIndex, the end of its columns, and, if no child column set it, a Scale where repeated
    /// rows resume. With previousSessionProperty it stops after popping the object of that name
    /// while at least two objects remain; otherwise it empties the stack.
    /// </summary>
    private static void BuildObjectProperties(Stack<Metadata.TypeDescriptor> sessionProperties, Metadata.ArgumentSpec? previousSessionProperty
                        , int fieldIndex, bool isObject)
    {
        Metadata.TypeDescriptor? keyProperty = null;
        Metadata.TypeDescriptor? lastProperty = null;

        while (sessionProperties.Count > 0)
        {
            var prop = sessionProperties.Peek();
            prop.Length = fieldIndex;

            if (prop.IsKey)
                keyProperty = prop;

            lastProperty = sessionProperties.Pop();
            if (!lastProperty.Scale.HasValue)
            {
                // prop and lastProperty are the same object here, so prop.Scale is null in this
                // branch. A collection member resumes at its own Depth; any other object takes the
                // Depth of the last collection member closed in this call, or stays unset if none
                // was closed.
                int? scale = prop.IsKey ? prop.Depth : prop.Scale ?? keyProperty?.Depth;
                if (scale.HasValue)
                    lastProperty.Scale = scale.Value;
            }

            if (previousSessionProperty != null && sessionProperties.Count > 1)
            {
                if (previousSessionProperty.Name == lastProperty.Name)
                    break;
            }
        }
        // When closing a sibling leaves one open object, the last object closed resumes at this
        // column if nothing set its Scale.
        if (isObject && sessionProperties.Count == 1 && lastProperty != null)
        {
            if (!lastProperty.Scale.HasValue)
                lastProperty.Scale = fieldIndex;
        }
    }

    /// <summary>
    /// End of an object's own value columns: the next object column recorded as Precision, or the
    /// end of the row when no object column followed it.
    /// </summary>
    private static int ObjectReferenceTail(Metadata.ParameterBatch sessionColumnAsIdentifiers, Metadata.TypeDescriptor property)
    {
        return property.Precision ?? sessionColumnAsIdentifiers.Arguments.Count;
    }

    /// <summary>
    /// Runs at the start of each row of the extracting command. With a paging column, it reads that
    /// integer as the root id and moves dbColumnIndex past it; otherwise the key comes from the
    /// root key column at Offset. A new key clears Items, so no object of the previous root stays
    /// current, while Groups keeps every object for later rows. A null or non-comparable key leaves
    /// the store unchanged.
    /// </summary>
    private static void UpdateRootStore(IDataReader dataReader, Metadata.QueryNode rootStore, Metadata.ParameterBatch sessionColumnAsIdentifiers, ref int dbColumnIndex, ref int? lastRootObjectId)
    {
        IComparable? keyValue = null;
        if (sessionColumnAsIdentifiers.IsPaged && dbColumnIndex == 0)
        {
            lastRootObjectId = dataReader.GetInt32(0);
            keyValue = lastRootObjectId.GetValueOrDefault();
            dbColumnIndex += 1;
        }
        else if (dbColumnIndex == 0)
        {
            keyValue = dataReader.GetValue(sessionColumnAsIdentifiers.Offset.GetValueOrDefault()) as IComparable;
        }

        if (keyValue != null)
        {
            if (!D3CommonHelpers.IsSameValue(keyValue, rootStore.Id))
            {
                rootStore.Id = lastRootObjectId.HasValue ? lastRootObjectId.GetValueOrDefault() : keyValue;
                rootStore.Items.Clear();
            }
        }
    }

    /// <summary>
    /// Decides what to do with the object that starts at fieldIndex. It returns the criterion whose
    /// values the caller should read next, or null after moving fieldIndex to one before the next
    /// column to read. A key matching the current object means a repeated join row. Otherwise the
    /// object for this key is taken from Groups or created, made current in Items, and attached to
    /// its owner, or added to result at the root column.
    /// </summary>
    private static Metadata.Criterion? FillObject(IDataReader dataReader
                    , IList result
                    , PropertyInfo? inverseRootCollectionProperty
                    , Type rootObjectOfReferenceType
                    , int? lastRootObjectId
                    , ref int fieldIndex
                    , Metadata.ParameterBatch identifierColumns
                    , bool pushRoot
                    , Metadata.QueryNode distinctRootDictionary
                    , Func<Metadata.Criterion, IComparable, Metadata.Criterion?, PropertyInfo?, bool> attachToParent
                    , int nextIndex)
    {
        Metadata.TypeDescriptor objectReferenceSession = identifierColumns.Lookup[fieldIndex];
        IComparable? resultCurrentValue = dataReader.GetValue(fieldIndex) as IComparable;

        // A null key means there is no object at this column in this row; fieldIndex jumps to the
        // end of its columns (Length), passing over its nested objects too.
        if (resultCurrentValue == null || resultCurrentValue == Convert.DBNull)
        {
            fieldIndex = (objectReferenceSession.Length ?? identifierColumns.Arguments.Count) - 1;
            return null;
        }

        // Same key as the object already current at this column: a repeated row for the same
        // object.
        if (distinctRootDictionary.Items.TryGetValue(fieldIndex, out var currentProp))
        {
            if (D3CommonHelpers.IsSameValue(currentProp.Key, resultCurrentValue))
            {
                // Without a paging id any root matches; with one, the object must belong to the
                // same root.
                if (!lastRootObjectId.HasValue || D3CommonHelpers.IsSameValue(lastRootObjectId.Value, currentProp.Index))
                {
                    // For a non-root column, when the object has no key set stored under this
                    // column index, it is attached again to the current object at its owner
                    // column; RegisterKey keeps it from being added twice.
                    if (fieldIndex > 1)
                    {
                        if (!currentProp.ValueSets.ContainsKey(fieldIndex))
                        {
                            distinctRootDictionary.Items.TryGetValue(objectReferenceSession.Order, out var parentProp);
                            attachToParent(currentProp, resultCurrentValue, parentProp, inverseRootCollectionProperty);
                        }
                    }
                    // Its values were read on an earlier row, so the row resumes at Scale and the
                    // repeated values are skipped. IsNegated marks an object created ahead of its
                    // own column; the first visit returns it for filling and clears the flag.
                    if (!currentProp.IsNegated)
                    {
                        fieldIndex = (objectReferenceSession.Scale ?? objectReferenceSession.Length ?? identifierColumns.Arguments.Count) - 1;
                        return null;
                    }
                    currentProp.IsNegated = false;
                    return currentProp;
                }
            }
        }

        // ownerProp is the current object at the owner's column; exists records whether this
        // column already had a current object, even one with another key.
        distinctRootDictionary.Items.TryGetValue(objectReferenceSession.Order, out var ownerProp);
        bool exists = currentProp != null;
        // With dictionary fallbacks and paging, the root column is grouped by paging id, so each
        // paged root row gets its own object, while every other object is shared by key across the
        // whole result. Example: two root rows with key 7 but paging ids 1 and 2 give two objects.
        IComparable groupKey = pushRoot && identifierColumns.IsPaged && fieldIndex <= 1
            ? lastRootObjectId.GetValueOrDefault()
            : resultCurrentValue;

        if (!distinctRootDictionary.Groups.TryGetValue(fieldIndex, out var currentObjectProps))
        {
            currentObjectProps = new Metadata.QueryBranch();
            distinctRootDictionary.Groups.Add(fieldIndex, currentObjectProps);
        }
        if (!currentObjectProps.Entries.TryGetValue(groupKey, out currentProp))
        {
            // Index ties the object to its paging root. Value is a new instance of the
            // descriptor's type, or null for object, in which case Fallback, made only with
            // pushRoot, holds its values.
            currentProp = new Metadata.Criterion()
            {
                Index = identifierColumns.IsPaged ? lastRootObjectId : null,
                Key = resultCurrentValue,
                Fallback = pushRoot ? CreateFallback(lastRootObjectId.GetValueOrDefault(), identifierColumns.IsPaged) : null,
                Value = objectReferenceSession.ClrType == typeof(object) ? null : Activator.CreateInstance(objectReferenceSession.ClrType),
                Column = objectReferenceSession
            };
            // The new object becomes the current one at this column.
            CollectionExtensions2.AddOrUpdate(distinctRootDictionary.Items, fieldIndex, currentProp, true);
            currentObjectProps.Entries.Add(groupKey, currentProp);
        }
        else
        {
            // A known key becomes current again. Unless it belongs to a different paging root, it
            // is attached to the current owner and its values are not read again.
            CollectionExtensions2.AddOrUpdate(distinctRootDictionary.Items, fieldIndex, currentProp, true);
            if (!pushRoot || !lastRootObjectId.HasValue || D3CommonHelpers.IsSameValue(lastRootObjectId.Value, currentProp.Index))
            {
                exists &= attachToParent(currentProp, resultCurrentValue, ownerProp, inverseRootCollectionProperty);
                // exists is true only when this column already had a current object and the attach
                // has just succeeded; the row then resumes at Scale, defaulting to nextIndex.
                // Otherwise it resumes at Length, passing over the object's nested columns.
                int? tail = exists ? objectReferenceSession.Scale.GetValueOrDefault(nextIndex) : objectReferenceSession.Length;
                fieldIndex = (tail ?? identifierColumns.Arguments.Count) - 1;
                return null;
            }
        }

        if (currentProp.Column.Order == fieldIndex)
            return currentProp;

        // At the root column, a root descriptor (Order -1) adds the object to the results. A
        // root-column descriptor that has an owner instead creates a new object of
        // rootObjectOfReferenceType for the owner column, adds it to the results, marks it
        // IsNegated so a later visit of that column returns it for filling, and attaches the
        // current object to it.
        if ((!identifierColumns.IsPaged && fieldIndex == 0) || (identifierColumns.IsPaged && fieldIndex == 1))
        {
            if (currentProp.Column.Order == -1)
            {
                result.Add(currentProp.Value ?? currentProp.Fallback);
                return currentProp;
            }
            int rootIndex = currentProp.Column.Order;
            if (!identifierColumns.Lookup.TryGetValue(rootIndex, out var rootSession))
                return currentProp;

            var rootObject = new Metadata.Criterion()
            {
                Index = identifierColumns.IsPaged ? lastRootObjectId : null,
                Key = dataReader.GetValue(rootIndex) as IComparable ?? 0,
                Fallback = pushRoot ? CreateFallback(lastRootObjectId.GetValueOrDefault(), identifierColumns.IsPaged) : null,
                Value = rootObjectOfReferenceType == typeof(object) ? null : Activator.CreateInstance(rootObjectOfReferenceType),
                Column = rootSession,
                IsNegated = true
            };
            if (distinctRootDictionary.Items.ContainsKey(currentProp.Column.Order))
                distinctRootDictionary.Items[currentProp.Column.Order] = rootObject;
            else
                distinctRootDictionary.Items.Add(currentProp.Column.Order, rootObject);
            result.Add(rootObject.Value ?? rootObject.Fallback);

            // If the attach fails, the object's values are skipped up to nextIndex.
            if (attachToParent(currentProp, resultCurrentValue, rootObject, inverseRootCollectionProperty))
                return currentProp;
            fieldIndex = nextIndex - 1;
            return null;
        }

        // A nested object is filled only when it was just attached to its owner; a duplicate under
        // the same owner is skipped up to nextIndex.
        if (attachToParent(currentProp, resultCurrentValue, ownerProp, inverseRootCollectionProperty))
            return currentProp;
        fieldIndex = nextIndex - 1;
        return null;
    }

    /// <summary>
    /// Links an object to its parent through the descriptor's property: a collection member is
    /// added through the collection's Add method, and any other object is assigned to the reference
    /// property. It returns true only when the key is new under this parent and navigation; without
    /// a parent or property, or for a repeated key, nothing changes and it returns false.
    /// </summary>
    private static bool AttachToProperty(Metadata.Criterion property, IComparable key, Metadata.Criterion? parent, PropertyInfo? inverseRootCollectionProperty)
    {
        if (parent != null)
        {
            if (property.Column.PropertyInfo != null)
            {
                if (RegisterKey(parent, property, key))
                {
                    if (property.Column.IsKey)
                        AddToCollection(parent, property, property.Column.PropertyInfo, property.Column.MethodInfo);
                    else
                        property.Column.PropertyInfo.SetValue(parent.Value, property.Value);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Typed parent and child are linked as in AttachToProperty. Otherwise the child's dictionary
    /// is stored in the parent's dictionary under the navigation name: collection members go into a
    /// List&lt;object&gt; created on first use, and a single reference is stored once.
    /// </summary>
    private static bool AttachToDynamic(Metadata.Criterion property, IComparable key, Metadata.Criterion? parent, PropertyInfo? inverseRootCollectionProperty)
    {
        if (property.Value != null && parent != null && parent.Value != null)
            return AttachToProperty(property, key, parent, inverseRootCollectionProperty);

        if (property.Fallback is not IDictionary<string, object> values)
            return false;

        if (parent != null && property.Column.Argument.Expression != null
            && parent.Fallback is IDictionary<string, object> parentValues
            && RegisterKey(parent, property, key))
        {
            string name = GetMemberName(property.Column.Argument.Expression);
            if (property.Column.IsKey)
            {
                if (!parentValues.TryGetValue(name, out var items))
                {
                    items = new List<object>();
                    parentValues.Add(name, items);
                }
                if (items is List<object> list)
                    list.Add(values);
            }
            else
            {
                // A single reference already present is kept; its key is still registered, so this
                // key is not tried again under this parent.
                if (parentValues.ContainsKey(name))
                    return false;
                parentValues.Add(name, values);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps, for each parent, a set of child keys per navigation, indexed by the descriptor's
    /// Depth. It returns true the first time a key appears under that navigation. Example: adding
    /// item key 5 twice under one order yields true and then false.
    /// </summary>
    private static bool RegisterKey(Metadata.Criterion parent, Metadata.Criterion property, IComparable key)
    {
        if (!parent.ValueSets.TryGetValue(property.Column.Depth, out var keys))
        {
            keys = new HashSet<IComparable>();
            parent.ValueSets.Add(property.Column.Depth, keys);
        }
        // Boxed long and int values are not equal under Equals, so small long keys become int
        // first; 5L and 5 then count as the same key.
        key = NormalizeKey(key) ?? key;
        if (keys.Contains(key))
            return false;
        keys.Add(key);
        return true;
    }

    private static IComparable? NormalizeKey(object value)
    {
        if (value is long number)
        {
            // Only long values below the ConstantData.GetInt(42) bound are narrowed; other values
            // are returned unchanged.
            if (number < ConstantData.GetInt(42))
                value = Convert.ToInt32(number);
        }
        return value as IComparable;
    }

    /// <summary>
    /// Adds the child instance to the parent's collection property through the Add method taken
    /// from the descriptor. A null collection, a null child or a missing Add method leaves the
    /// collection unchanged.
    /// </summary>
    private static void AddToCollection(Metadata.Criterion parent, Metadata.Criterion property, PropertyInfo collectionProperty, MethodInfo? addMethod)
    {
        if (collectionProperty.GetValue(parent.Value) is IEnumerable collection)
        {
            if (property.Value != null && addMethod != null)
                addMethod.Invoke(collection, new object[] { property.Value });
        }
    }

    /// <summary>
    /// Collects characters leftward from index into the front of sb until the stop character, which
    /// is not collected. index ends one before the stop, or at -1 when no stop is found, and sb
    /// then holds the whole prefix. Example: text "abXcd" with index 4 and stop 'X' gives "cd" and
    /// index 1.
    /// </summary>
    private static void ReadBackUntil(StringBuilder sb, string text, ref int index, char stop)
    {
        while (index >= 0)
        {
            char c = text[index];
            if (c == stop)
            {
                index -= 1;
                return;
            }
            sb.Insert(0, c);
            index -= 1;
        }
    }

    /// <summary>
    /// Writes the root ids gathered from the first command into every later command, in place of
    /// the 12611 placeholder, as SQL value strings from D3CommonHelpers.ToSqlValueString joined by
    /// the 12667 resource. For a later command, or when no ids were collected, the placeholder is
    /// replaced by the 12660 resource instead. A HashSet has no fixed order, so the id list has
    /// none either.
    /// </summary>
    private static void FinalizeAggComputeResult(ID3Context context
                    , IList results
                    , int cmdItemCount, HashSet<IComparable> rootObjectIds
                    , List<Metadata.SqlFragment> commandBatch
                )
    {
        if (cmdItemCount == 0 && rootObjectIds.Count > 0)
        {
            for (int i = 1; i < commandBatch.Count; i++)
            {
                var rootObjectIdList = string.Join(StringResources.GetString(12667), rootObjectIds.Select(v => D3CommonHelpers.ToSqlValueString(context, v)).ToArray());
                commandBatch[i].Text = commandBatch[i].Text.Replace(StringResources.GetString(12611), rootObjectIdList);
            }
            return;
        }
        for (int i = 1; i < commandBatch.Count; i++)
        {
            commandBatch[i].Text = commandBatch[i].Text.Replace(StringResources.GetString(12611), StringResources.GetString(12660));
        }
    }

    /// <summary>
    /// Treats a column whose name contains the ConstantData.GetInt(17) character as computed. Its
    /// first four characters, trimmed at the start and upper-cased, are matched against the listed
    /// resource prefixes, and a match gives the alias the related resource text followed by the
    /// full name; with no match, the alias is the text before that character. It returns false,
    /// leaving the column for object parsing, only when the character is absent.
    /// </summary>
    private static bool ResolveAlias(Metadata.ArgumentSpec argument, string name)
    {
        int index = argument.Name.IndexOf((char)ConstantData.GetInt(17));
        if (index == -1)
            return false;

        string prefix = argument.Name.Substring(0, 4).TrimStart().ToUpperInvariant();
        if (prefix == StringResources.GetString(12650))
            argument.Alias = StringResources.GetString(12558) + name;
        else if (prefix == StringResources.GetString(12646))
            argument.Alias = StringResources.GetString(12549) + name;
        else if (prefix == StringResources.GetString(12572))
            argument.Alias = StringResources.GetString(12544) + name;
        else if (prefix == StringResources.GetString(12568))
            argument.Alias = StringResources.GetString(12607) + name;
        else if (prefix == StringResources.GetString(12564) || prefix == StringResources.GetString(12560))
            argument.Alias = StringResources.GetString(12586) + name;
        else
            argument.Alias = argument.Name.Substring(0, index);
        return true;
    }

    /// <summary>
    /// Copies the values from valueIndex up to objectRefTail into the object's typed instance by
    /// property name, converting through the context when the runtime type differs. Without an
    /// instance they go into its dictionary fallback, where the first value for a name is kept.
    /// Nulls, DBNull and names the type lacks are skipped, and valueIndex ends one before the stop
    /// so the caller's loop increment moves on.
    /// </summary>
    private static void FillObjectProperties(ID3Context context, IDataReader dataReader, Metadata.Criterion property, Metadata.ArgumentSpec session, Metadata.ParameterBatch sessionColumnAsIdentifiers, int objectRefTail, ref int valueIndex)
    {
        if (property.Value == null)
        {
            if (property.Fallback is IDictionary<string, object> values)
            {
                for (; valueIndex < objectRefTail && valueIndex < sessionColumnAsIdentifiers.Arguments.Count; valueIndex++)
                {
                    var dbValue = dataReader.GetValue(valueIndex);
                    var columnName = GetMemberName(sessionColumnAsIdentifiers.Arguments[valueIndex].Alias);
                    if (dbValue is null || dbValue == Convert.DBNull) continue;
                    if (!values.ContainsKey(columnName))
                        values.Add(columnName, dbValue);
                }
            }
            valueIndex -= 1;
            return;
        }

        var target = property.Value;
        for (; valueIndex < objectRefTail && valueIndex < sessionColumnAsIdentifiers.Arguments.Count; valueIndex++)
        {
            var dbValue = dataReader.GetValue(valueIndex);
            var columnName = GetMemberName(sessionColumnAsIdentifiers.Arguments[valueIndex].Alias);

            if (dbValue is null || dbValue == Convert.DBNull) continue;

            var propertyInfo = target.GetType().GetProperty(columnName);
            if (propertyInfo is null) continue;

            if (dbValue.GetType() != propertyInfo.PropertyType)
                dbValue = context.ConvertsDbValue(dbValue, propertyInfo.PropertyType);
            propertyInfo.SetValue(target, dbValue);
        }
        valueIndex -= 1;
    }

    /// <summary>
    /// Column aliases are used unchanged as member names.
    /// </summary>
    private static string GetMemberName(string alias)
    {
        return alias;
    }

    /// <summary>
    /// Creates the dictionary that holds the values of an object without a typed instance; with
    /// paging it records the root's paging id under the 12754 resource key.
    /// </summary>
    private static ExpandoObject CreateFallback(int rootObjectId, bool isPaged)
    {
        ExpandoObject fallback = new ExpandoObject();
        if (isPaged)
            ((IDictionary<string, object>)fallback).TryAdd(StringResources.GetString(12754), rootObjectId);
        return fallback;
    }

    /// <summary>
    /// Looks at the character at index. The ConstantData.GetInt(4) character marks an enclosed key
    /// name, which is read back to the GetInt(3) character and sets found. The GetInt(13) character
    /// reads back to the GetInt(12) character into sb but leaves found false, so
    /// CreateReaderContext keeps that column as a value column.
    /// </summary>
    private static void ReadEnclosed(StringBuilder sb, string text, out bool found, ref int index)
    {
        char c = text[index];
        found = false;
        if (c == (char)ConstantData.GetInt(4))
        {
            found = true;
            index -= 1;
            ReadBackUntil(sb, text, ref index, (char)ConstantData.GetInt(3));
            return;
        }
        if (c == (char)ConstantData.GetInt(13))
        {
            index -= 1;
            ReadBackUntil(sb, text, ref index, (char)ConstantData.GetInt(12));
        }
    }

    /// <summary>
    /// The given DbParameter object itself is added to the command's parameter collection.
    /// </summary>
    private static void AddParameter(IDbCommand command, DbParameter parameter)
    {
        command.Parameters.Add(parameter);
    }
}
