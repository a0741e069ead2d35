/*
 * Builds the SQL text for a query specification. PreBuild runs the specification and then its
 * child specifications. PrepareSelect turns the column entries of the two session states into
 * cached select templates, and BuildOwnerClause adds an ordering clause. BuildSqlAdapter and
 * BuildAdapterSql fill those templates with the filter text that BuildWhereClause derives from
 * FilterEntries, append the SQL of each child specification and strip a marker span. Aggregate
 * contexts, keyed by tree keys, supply table aliases through AllocateAlias and GetAliasName. The
 * templates must be prepared by PreBuild before BuildAdapterSql reads them, and the two session
 * states carry all cached text between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

public abstract partial class D3CoreSpecification : D3BaseSpecification
{
    /// <summary>
    /// BuildWhereClause uses this pattern to decide whether queued group-opening text is written
    /// out. CountTemplate is a format string whose single placeholder receives the column list when
    /// only rows are counted.
    /// </summary>
    private static readonly Regex FilterEntityRegex = new(StringResources.GetString(12744));
    private static readonly string CountTemplate = StringResources.GetString(12785);

    /// <summary>
    /// Backing field for DtoType; the setter may store a collection element type here instead of
    /// the assigned type.
    /// </summary>
    private Type _dtoType;
    private AggregateContext _rootAggregate;
    protected Dictionary<string, PropertyInfo> aggProps;

    protected D3CoreSpecification(D3BaseContext D3Context)
    {
        this.D3Context = D3Context;
    }

    internal abstract void CopyStateTo(D3CoreSpecification target, QueryPart queryPart, int index);

    /// <summary>
    /// PreBuild calls this before the child specifications are pre-built and before any select text
    /// is prepared, so whatever it adds to entries or AllChildSpecs is seen by those later steps.
    /// </summary>
    internal abstract void ExecuteSpecification();

    public override Type DtoType
    {
        get => _dtoType;
        // The value is stored unchanged when no collection property is set, when the value is
        // null, or when it already equals the collection's entity type. Otherwise the setter looks
        // on the assigned type for a property whose mapped entity name matches the collection
        // property's name, falling back to the raw names. It then stores that property's entity
        // type.
        set
        {
            if (CollectionProperty is null ||
                value is null ||
                D3CommonHelpers.GetEntityType(CollectionProperty) == value)
            {
                _dtoType = value;
                return;
            }

            var entityName = D3Context.GetEntityNameFromDTO(CollectionProperty.Name) ??
                             CollectionProperty.Name;
            var prop = value.GetProperties().FirstOrDefault(x =>
                (D3Context.GetEntityNameFromDTO(x.Name) ?? x.Name) == entityName);
            Type propType = prop is null ? null : D3CommonHelpers.GetEntityType(prop);
            // Throws when the assigned type has no such property, or when GetEntityType yields
            // null for it.
            if (propType is null)
                throw ExceptionFactory.CreateTypeNameMismatchException(CollectionProperty.DeclaringType,
                    CollectionProperty.Name);
            _dtoType = propType;
        }
    }

    /// <summary>
    /// True only when the child state reports several entries; PreBuilt also needs MarkedPreBuilt
    /// to be set.
    /// </summary>
    protected bool PreBuiltInner => ChildAliasInfo.HasMultipleEntries;
    public bool PreBuilt => PreBuiltInner && MarkedPreBuilt;

    /// <summary>
    /// Looked up once under a fixed key and cached, so later changes to AggregateContexts do not
    /// change it; the dictionary indexer throws if that key is absent.
    /// </summary>
    internal AggregateContext RootAggregate =>
        _rootAggregate ??= AggregateContexts[StringResources.GetString(14829)];

    internal bool MarkedPreBuilt { get; set; }

    public int SQLCommandsCount { get; set; } = 1;

    /// <summary>
    /// The root context is itself one of the entries, so aggregates exist only when there is more
    /// than one.
    /// </summary>
    internal bool HasAggregates => AggregateContexts.Count > 1;

    /// <summary>
    /// Keyed by tree key; a key sorts before every key that extends it, so a parent context
    /// precedes its children when enumerated.
    /// </summary>
    internal SortedDictionary<string, AggregateContext> AggregateContexts { get; set; } = new();

    internal Dictionary<string, string> AliasByName { get; set; } = new();

    internal HashSet<string> ColumnNames { get; set; } = new();

    /// <summary>
    /// Walked in key order by BuildWhereClause; child keys made by NextChildKey start with their
    /// node's key, so a node's conditions directly follow the node.
    /// </summary>
    internal SortedList<string, AggregateDescriptor> FilterEntries { get; set; } = new();

    /// <summary>
    /// Ordering items grouped by their Ordinal; AddOrderingItem and MergeOrderingGroups fill it.
    /// </summary>
    internal SortedList<uint, List<ComputedItem>> OrderedGroups { get; set; } = new();

    /// <summary>
    /// Receives the tree key of each item that AddOrderingItem adds to OrderedGroups itself.
    /// </summary>
    internal HashSet<string> UsedAliases { get; set; } = new();

    /// <summary>
    /// Supplies the skip/take columns and root batch of the adapter, and the paging statement in
    /// BuildAdapterSql.
    /// </summary>
    internal SessionState RootAliasInfo { get; set; } = new();

    /// <summary>
    /// Supplies the main columns and direct batch of the adapter; its entries decide whether any
    /// SQL is produced at all.
    /// </summary>
    internal SessionState ChildAliasInfo { get; set; } = new();

    internal HashSet<PropertyInfo> PropertySet { get; set; } = new();

    internal HashSet<string> SelectedKeys { get; set; } = new();

    internal QueryPart QueryPart { get; set; }

    internal List<D3CoreSpecification> ChildSpecs { get; set; } = new();

    internal Dictionary<int, List<int>> DepthIndexes { get; set; } = new();

    /// <summary>
    /// Keyed by tree key and then by property. When non-empty, it narrows ordering columns in
    /// BuildOrderByColumns, and BuildStatement can inline parameter values.
    /// </summary>
    internal Dictionary<string, Dictionary<PropertyInfo, HashSet<CrossColumnSpec>>> CrossColumnMap { get; set; } =
        new();

    internal bool HasCrossColumns => CrossColumnMap.Count > 0;

    internal SortedList<string, List<CrossColumnSpec>> TreeFilters { get; set; }

    internal bool HasCrossColumnOps { get; set; }

    internal List<D3CoreSpecification> AllChildSpecs { get; set; } = new();

    internal bool IsNested { get; set; }

    internal string ParentAlias { get; set; }

    /// <summary>
    /// Rebuilt by BuildOwnerClause when child specifications exist; BuildOrderByColumns reads it
    /// instead of OrderedGroups in that case.
    /// </summary>
    internal SortedList<uint, List<ComputedItem>> SortedGroups { get; set; } = new();

    /// <summary>
    /// IdToAlias and AliasToId form a two-way map kept in step by RegisterColumnAlias and by the
    /// alias renaming in AddColumnEntry.
    /// </summary>
    internal Dictionary<int, string> IdToAlias { get; set; } = new();

    internal Dictionary<string, int> AliasToId { get; set; } = new();

    /// <summary>
    /// Maps an entity property to a replacement; AddColumnEntry renames suffixes and aliases
    /// through it. A null replacement makes it add no entry.
    /// </summary>
    internal Dictionary<PropertyInfo, PropertyInfo> PropertyMap { get; set; } = new();

    internal D3CoreSpecification CloneSpecification() => (D3CoreSpecification)CloneUnsafe();

    /// <summary>
    /// ExecuteSpecification runs first, then each child is pre-built recursively, then both states
    /// are prepared. PrepareSelect returns at once when a state's templates already exist, so
    /// repeated calls reuse the cached text.
    /// </summary>
    public override void PreBuild()
    {
        ExecuteSpecification();
        if (AllChildSpecs.Count > 0)
            AllChildSpecs.ForEach(x => x.PreBuild());
        PrepareSelect(RootAliasInfo);
        PrepareSelect(ChildAliasInfo);
    }

    public override D3CoreSpecification GetSelf() => this;

    /// <summary>
    /// For a collection result it takes the collection's entity type, then DtoType, then
    /// EntityType. For a single value it takes the collection property's declaring type, then
    /// DtoType, then object when cross columns exist, else EntityType. PrepareSelect passes both
    /// results to the reader context.
    /// </summary>
    internal Type ResolveType(bool singleValue) => !singleValue
        ? (CollectionProperty is null
              ? null
              : D3CommonHelpers.GetEntityType(CollectionProperty)) ?? DtoType ?? EntityType
        : CollectionProperty?.DeclaringType ?? DtoType ?? (HasCrossColumns
            ? typeof(object)
            : EntityType);

    /// <summary>
    /// Pre-builds on every call, hands the cached column metadata and reader contexts of both
    /// states to the adapter, and builds the top-level SQL with index 0.
    /// </summary>
    internal override D3SQLAdapter BuildSqlAdapter(bool useSkipAndTakeFormat, bool forCount,
        IDictionary<int, object> parameters)
    {
        PreBuild();
        var sqlQuery = new D3SQLAdapter(this, parameters)
        {
            InverseRootCollectionProperty = CollectionProperty,
            InverseRootDirectProperty = IdProperty,
            SkipAndTakeColumns = RootAliasInfo.Details.Values,
            MainSqlColumns = ChildAliasInfo.Details.Values,
            RootBatch = RootAliasInfo.Details.Context,
            DirectBatch = ChildAliasInfo.Details.Context
        };
        BuildAdapterSql(useSkipAndTakeFormat, forCount, sqlQuery, 0);
        return sqlQuery;
    }

    internal void BuildAdapterSql(bool withRoot, bool forCount, D3SQLAdapter sqlQuery, int index)
    {
        // With no main columns both SQL strings are set empty and no child specification is
        // visited.
        if (ChildAliasInfo.Entries.Count == 0)
        {
            sqlQuery.MainSql = string.Empty;
            sqlQuery.SkipTakeSql = string.Empty;
            return;
        }

        var hasSelectId = SelectIdPropOnly != null;
        // The paging statement is built only when requested and the root state has entries;
        // otherwise rootSql stays null and every later rootSql?. call does nothing.
        withRoot = HasRootEntries(withRoot);
        // One where clause serves both statements. Children reuse the same parameter dictionary,
        // so all parameter indexes live in one map.
        var whereClause = BuildWhereClause(sqlQuery.Parameters);
        var rootSql = withRoot
            ? BuildStatement(RootAliasInfo, forCount, whereClause, index, false, sqlQuery.Parameters)
            : null;
        var childSql = BuildStatement(ChildAliasInfo, forCount, whereClause, index, withRoot, sqlQuery.Parameters);

        // Each child is built into its own adapter with index i + 1, so the first child gets 1.
        // Its MainSql follows the paging statement and its SkipTakeSql follows the main statement,
        // each after a separator that depends on IsNested and withRoot.
        for (var i = 0; i < AllChildSpecs.Count; i++)
        {
            var childSpec = AllChildSpecs[i];
            var childQuery = new D3SQLAdapter(this, sqlQuery.Parameters);
            childSpec.BuildAdapterSql(withRoot, forCount, childQuery, i + 1);

            var separator = IsNested | withRoot
                ? StringResources.GetString(14358)
                : StringResources.GetString(14348);
            rootSql?.AppendLine(separator);
            childSql.AppendLine(separator);

            rootSql?.AppendLine().Append(childQuery.MainSql);
            childSql.AppendLine().Append(childQuery.SkipTakeSql);
        }

        // Ordering and paging text is appended only at the top level and after the children, so it
        // ends the combined statement. The main statement gets none when only rows are counted or
        // an inner context id is set.
        if (index == 0)
        {
            AppendOwnerSql(rootSql, RootAliasInfo);
            if (!CountRowsOnly && InnerContextId == 0)
                AppendOwnerSql(childSql, ChildAliasInfo);
        }

        // Depth is a position that PrepareSelect measured in the template text. Either 3
        // characters or the length of a fixed marker string are removed there, depending on
        // UsesCompactPaging.
        if (withRoot && RootAliasInfo.Details.Depth != -1)
        {
            var length = UsesCompactPaging(withRoot, false, index != 0)
                ? 3
                : StringResources.GetString(14374).Length;
            rootSql?.Remove(RootAliasInfo.Details.Depth, length);
        }

        if (ChildAliasInfo.Details.Depth != -1)
        {
            var length = UsesCompactPaging(withRoot, !hasSelectId && index == 0, index != 0)
                ? 3
                : StringResources.GetString(14374).Length;
            childSql.Remove(ChildAliasInfo.Details.Depth, length);
        }

        sqlQuery.MainSql = rootSql?.ToString() ?? string.Empty;
        sqlQuery.SkipTakeSql = childSql.ToString();
    }

    /// <summary>
    /// For the root state the template is Alias when counting and Table otherwise. For the child
    /// state, counting picks the label text (Sort, or Hint without root join) and otherwise the
    /// column text (Filter, or Group without root join). A missing template becomes empty.
    /// </summary>
    private StringBuilder BuildStatement(SessionState state, bool forCount, string whereClause, int index,
        bool joinRoot, IDictionary<int, object> parameters)
    {
        var sqlStmt = new StringBuilder();
        var template = (state != RootAliasInfo
            ? forCount
                ? joinRoot ? state.Details.Sort : state.Details.Hint
                : joinRoot ? state.Details.Filter : state.Details.Group
            : forCount
                ? state.Details.Alias
                : state.Details.Table) ?? string.Empty;

        // With a root join, the filter is wrapped around the root aggregate's key column, joined
        // by an operator taken from ConstantData. Without a filter only the key column follows the
        // prefix.
        if (joinRoot)
        {
            var keyColumn = GetKeyColumn(RootAggregate);
            if (whereClause.Length > 0)
            {
                whereClause = string.Concat(new[]
                {
                    StringResources.GetString(15132),
                    keyColumn,
                    OperatorExt.AsStringWhiteSpaced((Operator)ConstantData.GetInt(17), StringResources.GetString(15150)),
                    StringResources.GetString(15136),
                    whereClause,
                    StringResources.GetString(15327)
                });
            }
            else
            {
                whereClause = StringResources.GetString(15132) + keyColumn;
            }
        }
        else if (whereClause.Length > 0)
        {
            whereClause = StringResources.GetString(15132) + whereClause;
        }
        else if (ThrowExceptionIfEmptyFilter)
        {
            throw ExceptionFactory.CreateTypeUnmappedException(DtoType ?? EntityType);
        }

        // The where clause fills the template's first format placeholder.
        sqlStmt.AppendFormat(template, whereClause);

        // Runs only when some cross column spec has a SourceOp. Each parameter placeholder, its
        // key wrapped on both sides by the same marker string, is replaced by the value's SQL
        // literal.
        if (CrossColumnMap.Count > 0 &&
            CrossColumnMap.Any(x => x.Value.Any(y => y.Value.Any(z => z.SourceOp.HasValue))))
        {
            foreach (var parameter in parameters)
            {
                sqlStmt.Replace(
                    $"{StringResources.GetString(15320)}{parameter.Key}{StringResources.GetString(15320)}",
                    D3CommonHelpers.ToSqlValueString(D3Context, parameter.Value));
            }
        }

        // The position is found in the template, and the replacement is limited to that marker's
        // length at that position in the built text, so at most one occurrence becomes the
        // statement's index.
        var indexPosition = template.IndexOf(StringResources.GetString(15319));
        if (indexPosition != -1)
        {
            sqlStmt.Replace(StringResources.GetString(15319), index.ToString(), indexPosition,
                StringResources.GetString(15319).Length);
        }

        return sqlStmt;
    }

    /// <summary>
    /// A logical node opens a group whose text waits in pending until a condition inside it
    /// produces output. Conditions with a null value or an unknown aggregate are skipped.
    /// CloseLogicalNodes closes groups once the walk leaves their key range.
    /// </summary>
    internal string BuildWhereClause(IDictionary<int, object> parameters)
    {
        var where = new StringBuilder();
        var nodes = new Stack<LogicalNode>();
        var pending = new StringBuilder();
        AggregateDescriptor previous = null;

        for (var i = 0; i < FilterEntries.Count; i++)
        {
            var item = FilterEntries.ElementAt(i).Value;
            CloseLogicalNodes(where, nodes, item, pending, ref previous);

            if (item is LogicalNode node)
            {
                // When the first entry is a node and the last key starts with a fixed prefix, that
                // node is not opened; it is only recorded as previous, so the next condition gets
                // no leading operator.
                if (i == 0 && FilterEntries.Last().Key.StartsWith(StringResources.GetString(14916)))
                {
                    previous = item;
                    continue;
                }

                AppendLogicalOperator(where, pending, previous, item);
                // Grouped nodes get the context's NotFunction prefix when one exists; without it,
                // CloseLogicalNodes appends an extra closing string instead.
                if (node.IsGrouped && D3Context.NotFunction != null)
                    pending.Append(D3Context.NotFunction);
                pending.Append(StringResources.GetString(14864));
                nodes.Push(node);
            }
            else if (item is OperatorCondition condition)
            {
                var value = condition.Value;
                // Matched conditions read their value from the parameters by index; a missing
                // index leaves value null and the condition is skipped.
                if (condition.IsMatch)
                    parameters.TryGetValue(condition.Index.Value, out value);
                if (value == null)
                    continue;
                if (!AggregateContexts.TryGetValue(condition.NewRelatedAggTreeKey ?? condition.RelatedAggTreeKey,
                        out var aggregate))
                    continue;

                // Queued text is stripped of two possible leading prefixes until it matches
                // FilterEntityRegex; only matching text is written. The queue is then cleared in
                // every case.
                if (pending.Length > 0)
                {
                    while (true)
                    {
                        var text = pending.ToString();
                        if (text.Length <= 0)
                            break;
                        if (FilterEntityRegex.IsMatch(text))
                        {
                            where.Append(text);
                            break;
                        }

                        if (text.StartsWith(StringResources.GetString(14861)))
                            pending.Remove(0, StringResources.GetString(14861).Length);
                        else if (text.StartsWith(StringResources.GetString(14856)))
                            pending.Remove(0, StringResources.GetString(14856).Length);
                        else
                            break;
                    }

                    pending.Clear();
                }

                // No operator is written straight after an opened group, so the first condition
                // inside a group has none.
                if (!StringExtensions.EndsWith(where, StringResources.GetString(14864)))
                    AppendLogicalOperator(where, null, previous, item);
                if (OperatorExt.IsRangeExcluded(condition.Op))
                    where.Append(StringResources.GetString(14864));
                where.Append(BuildAliasedColumnRef(aggregate, condition.RelatedAggTreeKey, condition));

                // A DBNull value writes one of two null-test texts, chosen by whether the operator
                // equals the one from ConstantData.GetInt(8).
                if (value == Convert.DBNull)
                {
                    where.Append(condition.Op == (Operator)ConstantData.GetInt(8)
                        ? StringResources.GetString(14854)
                        : StringResources.GetString(15726));
                }
                else
                {
                    // Range-excluded operators write the value inside fixed text and finish the
                    // condition here. Literal values of these operators must be int, long, uint or
                    // ulong, or an exception is thrown. The text ends with the column again, a 0,
                    // or the value, depending on the operator.
                    if (OperatorExt.IsRangeExcluded(condition.Op))
                    {
                        if (!condition.IsMatch)
                        {
                            var valueType = value.GetType();
                            if (valueType != null &&
                                valueType != typeof(int) &&
                                valueType != typeof(long) &&
                                valueType != typeof(uint) &&
                                valueType != typeof(ulong))
                                throw ExceptionFactory.CreateObjectException(value);
                        }

                        var sqlValue = D3CommonHelpers.ToSqlValueString(D3Context, value);
                        where.Append(StringResources.GetString(15645))
                            .Append(sqlValue)
                            .Append(StringResources.GetString(15641))
                            .Append(OperatorExt.IsNotNullTest(condition.Op)
                                ? StringResources.GetString(15633)
                                : StringResources.GetString(15642));
                        if (OperatorExt.IsInclusive(condition.Op))
                            where.Append(BuildAliasedColumnRef(aggregate, condition.RelatedAggTreeKey, condition));
                        else if (OperatorExt.IsNullTest(condition.Op))
                            where.Append(0);
                        else
                            where.Append(sqlValue);

                        previous = item;
                        continue;
                    }

                    where.Append(OperatorExt.AsStringWhiteSpaced(condition.Op, D3Context.NotEqualOperator));
                }

                // A nested specification is built as a counting statement with index 1 and without
                // root. Its text is split into lines, each line is prefixed, and the block is
                // wrapped in fixed strings.
                if (condition.Value is not D3CoreSpecification subSpecification)
                {
                    where.Append(D3CommonHelpers.ToSqlValueString(D3Context, value));
                }
                else
                {
                    var subQuery = new D3SQLAdapter(this, parameters);
                    subSpecification.BuildAdapterSql(false, true, subQuery, 1);
                    var lines = subQuery.SkipTakeSql.Split(StringResources.GetString(15630), StringSplitOptions.None);
                    where.AppendLine(StringResources.GetString(15620));
                    for (var j = 0; j < lines.Length; j++)
                        where.Append(StringResources.GetString(15618)).AppendLine(lines[j]);
                    where.Append(StringResources.GetString(15641));
                }
            }

            previous = item;
        }

        // A sentinel node with a fixed key lets CloseLogicalNodes close the groups still open
        // whose keys it does not extend.
        CloseLogicalNodes(where, nodes, new LogicalNode { TreeKey = StringResources.GetString(15673) }, pending,
            ref previous);
        return where.ToString();
    }

    /// <summary>
    /// Nothing closes while the item lies inside the top open node. Otherwise at least one node is
    /// popped, and popping continues while the next node has at least as many separators as the
    /// item. Example: an item with 2 separators and open nodes with 3, 2 and 1 separators pops the
    /// first two and stops at the third. A node with empty pending already wrote text and gets its
    /// closing string. A node with queued text wrote nothing, so the last two queued characters are
    /// dropped and previous is reset.
    /// </summary>
    private void CloseLogicalNodes(StringBuilder where, Stack<LogicalNode> nodes, AggregateDescriptor item,
        StringBuilder pending, ref AggregateDescriptor previous)
    {
        if (nodes.Count <= 0 || item.TreeKey.StartsWith(nodes.Peek().TreeKey))
            return;

        var depth = item.TreeKey.Count(x => x == ConstantData.GetInt(37));
        do
        {
            var node = nodes.Pop();
            if (pending.Length == 0)
            {
                where.Append(StringResources.GetString(16344));
                if (node.IsGrouped && D3Context.NotFunction == null)
                    where.Append(StringResources.GetString(16328));
            }
            else
            {
                pending.Remove(pending.Length - 2, 2);
                previous = null;
            }

            if (nodes.Count <= 0)
                break;
        } while (nodes.Peek().TreeKey.Count(x => x == ConstantData.GetInt(37)) >= depth);
    }

    /// <summary>
    /// The operator comes from the current descriptor. None is written while the where clause is
    /// empty or right after a node; it goes to pending when given, otherwise straight into where.
    /// </summary>
    private void AppendLogicalOperator(StringBuilder where, StringBuilder pending, AggregateDescriptor previous,
        AggregateDescriptor current)
    {
        if (where.Length > 0 && previous is not LogicalNode)
        {
            (pending ?? where).Append(OperatorExt.AsStringWhiteSpaced(OperatorExt.GetOperatorFromNode(current),
                D3Context.NotEqualOperator));
        }
    }

    /// <summary>
    /// Appends the cached ordering clause; the root state also gets the context's skip/take format
    /// and two fixed lines.
    /// </summary>
    private void AppendOwnerSql(StringBuilder sqlStmt, SessionState state)
    {
        if (sqlStmt == null)
            return;

        var isRoot = state == RootAliasInfo;
        sqlStmt.AppendLine(state.Details.Owner);
        if (isRoot)
        {
            sqlStmt.AppendLine(D3Context.GetSkipAndTakeFormat());
            sqlStmt.AppendLine(StringResources.GetString(16376)).AppendLine(StringResources.GetString(16378));
        }
    }

    /// <summary>
    /// Skips states already prepared or without entries, and requires Details.Sql. Four builders
    /// grow in parallel: column text, label text, and for the child state a second copy of each. On
    /// the first run, Key and Label cache the column and label lists so later runs reuse them.
    /// </summary>
    private void PrepareSelect(SessionState state)
    {
        if (state.Details.Table != null || state.Details.Filter != null || state.Entries.Count == 0)
            return;

        if (state.Details.Sql == null)
            throw ExceptionFactory.CreateEmptyException;

        var isRoot = state == RootAliasInfo;
        var columns = new StringBuilder();
        var labels = new StringBuilder();
        var rootColumns = isRoot ? null : new StringBuilder();
        var rootLabels = isRoot ? null : new StringBuilder();

        if (state.Details.Key == null)
        {
            // Marks the first entry so that the separator string goes only between entries.
            var first = true;
            AppendColumnToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16356));
            AppendToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16282));
            state.Details.Columns.Clear();
            var columnNames = new List<string>();
            var columnTypes = new List<Type>();

            if (IsNested)
            {
                AppendColumnToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16275));
                // Nested specifications get an extra leading int column. It is added to Values,
                // types and names alike so that reader indexes stay aligned.
                state.Details.Values.Add(StringResources.GetString(16256));
                columnTypes.Add(typeof(int));
                columnNames.Add(StringResources.GetString(16256));
            }

            foreach (var column in state.Entries.Values)
            {
                // The entry's expression is a format string whose placeholder receives the table
                // alias of the tree key in Name or DisplayName; an empty key gives an empty alias.
                var name = column.Name ?? column.DisplayName;
                var expression = string.Format(column.Expression, GetAliasForTreeKey(name));
                string labelled;
                // For one specific suffix the labelled text also replaces the expression, so
                // column and label both carry it. Other suffixes only label the column, and with
                // no suffix the label is the expression.
                if (column.Suffix == StringResources.GetString(16318))
                {
                    labelled = expression + string.Concat(StringResources.GetString(16315), column.Suffix,
                        StringResources.GetString(16305));
                    expression = labelled;
                }
                else if (column.Suffix != null)
                {
                    labelled = expression + string.Concat(StringResources.GetString(16315), column.Suffix,
                        StringResources.GetString(16305));
                }
                else
                {
                    labelled = expression;
                }

                // The plain expressions kept here let BuildOrderByColumns and IsColumnSelectable
                // check whether an ordering label is actually selected.
                state.Details.Columns.Add(expression);
                AppendCharToAll(columns, null, rootColumns, null, (char)ConstantData.GetInt(31));
                if (first)
                    first = false;
                else
                    AppendToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16307));

                AppendColumnToAll(columns, labels, rootColumns, rootLabels, labelled, expression);
                // Values, columnTypes and columnNames grow together, one slot per column. The
                // reader context maps index i to the suffix, or to the raw expression when the
                // suffix is null, and to columnTypes[i].
                state.Details.Values.Add(column.Suffix);
                columnTypes.Add(column.ValueType);
                columnNames.Add(column.Expression);
            }

            state.Details.Key = columns.ToString();
            state.Details.Label = labels.ToString();
            state.Details.Context = DataReadingExtensions.CreateReaderContext(D3Context, state.Details.Values.Count,
                i => state.Details.Values.ElementAtOrDefault(i) ?? columnNames[i],
                i => columnTypes[i],
                ResolveType(false), ResolveType(true), HasCrossColumns, state.Details.Values,
                CollectionProperty, IdProperty);
        }
        else
        {
            AppendToAll(columns, labels, rootColumns, rootLabels, state.Details.Key, state.Details.Label);
        }

        // An Owner that is empty but not null counts as built, so the ordering clause is computed
        // once per state.
        if (state.Details.Owner == null)
            BuildOwnerClause(state);

        labels.AppendLine();
        rootLabels?.AppendLine();
        AppendLineToAll(columns, labels, rootColumns, rootLabels, state.Details.Sql);
        AppendLineToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16297));
        if (state.Tags.Count > 0)
        {
            // Schema is joined from Tags only once and reused afterwards.
            state.Details.Schema ??= string.Join(StringResources.GetString(16307), state.Tags);
            AppendToAll(columns, labels, rootColumns, rootLabels, StringResources.GetString(16293));
            AppendLineToAll(columns, labels, rootColumns, rootLabels, state.Details.Schema);
        }

        // The root state keeps its text in Table and Alias. When only rows are counted, both child
        // variants hold the same CountTemplate-wrapped text. Otherwise Filter and Sort get the
        // main lists and Group and Hint the copies.
        if (isRoot)
        {
            state.Details.Table = columns.ToString();
            state.Details.Alias = labels.ToString();
        }
        else if (CountRowsOnly)
        {
            state.Details.Group = string.Format(CountTemplate, columns.ToString());
            state.Details.Hint = string.Format(CountTemplate, labels.ToString());
            state.Details.Filter = state.Details.Group;
            state.Details.Sort = state.Details.Hint;
        }
        else
        {
            state.Details.Filter = columns.ToString();
            state.Details.Sort = labels.ToString();
            state.Details.Group = rootColumns?.ToString();
            state.Details.Hint = rootLabels?.ToString();
        }

        // Depth is the marker's position in Group, or in Table for the root state, and is -1 when
        // the marker or text is absent; BuildAdapterSql removes text only at a non-negative Depth.
        var text = state.Details.Group ?? state.Details.Table;
        state.Details.Depth = text == null ? -1 : text.IndexOf(StringResources.GetString(15967));
    }

    private void AppendCharToAll(StringBuilder columns, StringBuilder labels, StringBuilder rootColumns,
        StringBuilder rootLabels, char value)
    {
        columns.Append(value);
        labels?.Append(value);
        rootColumns?.Append(value);
        rootLabels?.Append(value);
    }

    /// <summary>
    /// The labels builder is required; the label, when given, replaces the text only in the label
    /// builders.
    /// </summary>
    private void AppendToAll(StringBuilder columns, StringBuilder labels, StringBuilder rootColumns,
        StringBuilder rootLabels, string text, string label = null)
    {
        columns.Append(text);
        labels.Append(label ?? text);
        rootColumns?.Append(text);
        rootLabels?.Append(label ?? text);
    }

    private void AppendLineToAll(StringBuilder columns, StringBuilder labels, StringBuilder rootColumns,
        StringBuilder rootLabels, string text, string label = null)
    {
        columns.AppendLine(text);
        labels.AppendLine(label ?? text);
        rootColumns?.AppendLine(text);
        rootLabels?.AppendLine(label ?? text);
    }

    /// <summary>
    /// Column builders end each text with a line break while label builders do not, so columns go
    /// one per line and labels stay inline.
    /// </summary>
    private void AppendColumnToAll(StringBuilder columns, StringBuilder labels, StringBuilder rootColumns,
        StringBuilder rootLabels, string text, string label = null)
    {
        columns.AppendLine(text);
        labels.Append(label ?? text);
        rootColumns?.AppendLine(text);
        rootLabels?.Append(label ?? text);
    }

    /// <summary>
    /// With children, the own ordering groups are copied and each child's groups are merged in. For
    /// the root state with children, numeric entries above the state's column count are dropped,
    /// because they would name positions the root select lacks.
    /// </summary>
    private void BuildOwnerClause(SessionState state)
    {
        var ownerClause = new StringBuilder();
        var isRoot = state == RootAliasInfo;
        var compactPaging = UsesCompactPaging(isRoot, false, false);
        if (AllChildSpecs.Count > 0)
        {
            // With child specifications, ordering groups are merged into a copy, lists included, so
            // OrderedGroups itself stays unchanged.
            SortedGroups = new SortedList<uint, List<ComputedItem>>(OrderedGroups.ToDictionary(x => x.Key, x => new List<ComputedItem>(x.Value)));
            for (var i = 0; i < AllChildSpecs.Count; i++)
                MergeOrderingGroups(SortedGroups, AllChildSpecs[i].OrderedGroups);
        }

        var columns = BuildOrderByColumns(state, compactPaging);
        if (isRoot && AllChildSpecs.Count > 0)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                if (int.TryParse(columns[i], out var number) && number > state.Details.Columns.Count)
                {
                    columns.RemoveAt(i);
                    i--;
                }
            }
        }

        var isEmpty = columns.Count == 0;
        // The root state, or any state using compact paging, always orders by something:
        // ParentAlias (or a fixed column when it is null) without children, the fixed column with
        // them.
        if (columns.Count == 0 && (compactPaging || state == RootAliasInfo))
        {
            columns.Add(AllChildSpecs.Count <= 0
                ? ParentAlias ?? StringResources.GetString(15894)
                : StringResources.GetString(15894));
            isEmpty = false;
        }

        if (!isEmpty)
        {
            ownerClause.Append(StringResources.GetString(15888))
                .Append(string.Join(StringResources.GetString(15882), columns));
            ownerClause.AppendLine();
        }

        state.Details.Owner = ownerClause.ToString();
    }

    /// <summary>
    /// Renaming runs only with an aggregate, a property, a suffix and a non-empty PropertyMap, and
    /// an ignored aggregate adds nothing. A pair applies when it has the same declaring type and
    /// matches by property name, or by replacement name when a cross-column alias is given. A null
    /// replacement drops the entry.
    /// </summary>
    internal void AddColumnEntry(SessionState state, string expression, string suffix, AggregateContext aggregate,
        PropertyInfo property = null, CrossColumnSpec? crossColumn = default)
    {
        if (aggregate != null && property != null && suffix != null && PropertyMap.Count > 0)
        {
            if (aggregate.Ignored)
                return;

            var alias = crossColumn.HasValue ? crossColumn.Value.Alias : null;
            foreach (var pair in PropertyMap)
            {
                if (pair.Key.DeclaringType != aggregate.Property.UnderlyingType)
                    continue;

                if (alias != null || pair.Key.Name != property.Name)
                {
                    if (alias == null || pair.Value?.Name != alias)
                        continue;
                }

                if (pair.Value == null)
                    return;

                // Example: mapping Name to Title turns a suffix ending in the separator plus Name
                // into one ending in the separator plus Title. The alias id registered for the old
                // column reference then moves to the new one.
                if (property.Name == pair.Value.Name || !suffix.EndsWith(property.Name))
                    continue;

                var separator = (char)ConstantData.GetInt(33);
                suffix = suffix.Substring(0, suffix.Length - (separator + property.Name).Length) +
                         (separator + pair.Value.Name);

                var oldAlias = BuildDbColumnRef(aggregate, aggregate.TreeKey, property.Name, true);
                var newAlias = BuildDbColumnRef(aggregate, aggregate.TreeKey, pair.Value.Name, true);
                if (AliasToId.TryGetValue(oldAlias, out var aliasId))
                {
                    AliasToId.Remove(oldAlias);
                    CollectionExtensions2.AddOrUpdate(AliasToId, newAlias, aliasId, true);
                    CollectionExtensions2.AddOrUpdate(IdToAlias, aliasId, newAlias, true);
                }
            }
        }

        // The path is computed once per aggregate. One-to-many aggregates, and aggregates whose
        // parent's path starts with the one-to-many marker, get the marker followed by the tree
        // key without its first character; others use the tree key.
        string localPath;
        if (aggregate != null)
        {
            if (aggregate.AliasLocalPath == null)
            {
                var marker = (char)ConstantData.GetInt(34);
                var parent = !aggregate.OneToMany && aggregate.ParentTreeKey != null
                    ? AggregateContexts[aggregate.ParentTreeKey]
                    : null;
                if (aggregate.OneToMany || parent?.AliasLocalPath?.FirstOrDefault() == marker)
                    aggregate.AliasLocalPath = marker + aggregate.TreeKey.Substring(1);
                else
                    aggregate.AliasLocalPath = aggregate.TreeKey;
            }

            localPath = aggregate.AliasLocalPath;
        }
        else
        {
            localPath = StringResources.GetString(15872);
        }

        // The entry key is the local path, a separator and the current entry count left-padded to
        // four characters. Example: with 7 entries, three padding characters precede 7.
        var entryNumber = state.Entries.Count.ToString();
        localPath = string.Concat(new object[]
        {
            localPath,
            (char)ConstantData.GetInt(17),
            StringExtensions.Repeat((char)ConstantData.GetInt(35), 4 - entryNumber.Length),
            entryNumber
        });

        // Names holds the quoted property name and the quoted names of the cross column's join,
        // secondary and condition properties; it is empty without a property.
        state.Entries.Add(localPath, new ColumnDescriptor
        {
            Expression = expression,
            Suffix = suffix,
            Names = property != null
                ? new List<string>
                {
                    D3Context.GetDbNameQuoted(property.Name),
                    D3Context.QuoteName(crossColumn?.JoinProperty?.Name),
                    D3Context.QuoteName(crossColumn?.SecondaryProperty?.Name),
                    D3Context.QuoteName(crossColumn?.ConditionProperty?.Name)
                }
                : new List<string>(),
            DisplayName = aggregate?.TreeKey ?? RootAggregate.TreeKey,
            Kind = crossColumn,
            Property = property
        });
    }

    /// <summary>
    /// Writes the optional prefix, then a fixed padding string when count is below
    /// ConstantData.GetInt(36), then the count.
    /// </summary>
    internal static string FormatTreeKeySuffix(int count, char? prefix)
    {
        return string.Concat(prefix, count < ConstantData.GetInt(36) ? StringResources.GetString(16095) : string.Empty,
            count);
    }

    /// <summary>
    /// The child key is the node's key, a separator and the current child count, which is then
    /// incremented, so the first child gets count 0. Prefix checks elsewhere rely on child keys
    /// starting with the node's key.
    /// </summary>
    internal string NextChildKey(LogicalNode node)
    {
        var key = string.Concat(node.TreeKey, (char)ConstantData.GetInt(37),
            FormatTreeKeySuffix(node.ChildrenCount, null));
        node.ChildrenCount++;
        return key;
    }

    /// <summary>
    /// Same scheme for aggregates, with a prefix character that marks one-to-many children;
    /// AddColumnEntry and ResolveAggregates test for that marker.
    /// </summary>
    internal string NextChildKeyFor(AggregateContext aggregate, bool oneToMany)
    {
        var key = string.Concat(aggregate.TreeKey, (char)ConstantData.GetInt(37),
            FormatTreeKeySuffix(aggregate.ChildrenCount,
                (char)(oneToMany ? ConstantData.GetInt(34) : ConstantData.GetInt(35))));
        aggregate.ChildrenCount++;
        return key;
    }

    /// <summary>
    /// A mapped type gets a new context, with the default root tree key when none is given, its
    /// local paths set and an alias allocated. An unmapped type throws once the helper is
    /// initialized; before that an empty context is returned.
    /// </summary>
    internal AggregateContext CreateAggregate<T>(PropertyInfo property, string treeKey = null,
        bool forceInnerJoin = false, bool forceLeftJoin = false)
    {
        var type = typeof(T);
        if (D3Context.EntityMappings.TryGetValue(type, out var mapping))
        {
            var aggregate = new AggregateContext
            {
                JoinAlias = string.Empty,
                EntityMapping = mapping,
                Property = new MyPropertyInfo
                {
                    DeclaringType = type,
                    Name = property?.Name ?? string.Empty,
                    Property = property,
                    PropertyType = property?.PropertyType
                },
                OneToManyReverseFkProp = string.Empty,
                SQLForceInnerJoin = forceInnerJoin,
                SQLForceLeftJoin = forceLeftJoin,
                PushDownInJoinContextUnsafe = 0u,
                TreeKey = treeKey ?? StringResources.GetString(16087)
            };
            aggregate.SetAllLocalPaths(type.Name, null);
            AllocateAlias(aggregate);
            return aggregate;
        }

        if (D3Specification.HelperInitialized)
            throw ExceptionFactory.CreateTypeNotFoundException(type);

        return new AggregateContext();
    }

    /// <summary>
    /// A root aggregate gets an empty JoinAlias. When the parent already has a JoinAlias and force
    /// is false, the result is that alias, a separator and the own local path; JoinAlias is
    /// assigned only if still null, but the result is returned either way.
    /// </summary>
    internal string BuildLocalPath(AggregateContext aggregate, bool force)
    {
        var path = new StringBuilder();
        var parts = aggregate.ParentTreeKey?.Split((char)ConstantData.GetInt(37), StringSplitOptions.None) ??
                    new string[0];
        string parentPath;
        var keyBuilder = new StringBuilder();
        if (aggregate.ParentTreeKey == null)
        {
            if (force || aggregate.JoinAlias == null)
                aggregate.JoinAlias = string.Empty;
            return string.Empty;
        }

        if (AggregateContexts.TryGetValue(aggregate.ParentTreeKey, out var parent))
        {
            if (!force && parent.JoinAlias != null)
            {
                if (parent.JoinAlias != string.Empty)
                    path.Append(parent.JoinAlias).Append((char)ConstantData.GetInt(33));
                path.Append(aggregate.EntityLocalPath);
                var result = path.ToString();
                aggregate.JoinAlias ??= result;
                return result;
            }

            parentPath = parent.ParentTreeKey == null ? string.Empty : parent.EntityLocalPath;
        }
        else
        {
            parentPath = string.Empty;
        }

        // Otherwise the path is rebuilt from the parent's key prefixes, skipping the first.
        // Example: parent key r, a, b appends the path of r plus a when known, then b's path, then
        // the own path.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (keyBuilder.Length > 0)
                keyBuilder.Append((char)ConstantData.GetInt(37));
            keyBuilder.Append(parts[i]);
            if (i != 0 && AggregateContexts.TryGetValue(keyBuilder.ToString(), out var ancestor))
            {
                if (path.Length > 0)
                    path.Append((char)ConstantData.GetInt(33));
                path.Append(ancestor.EntityLocalPath);
            }
        }

        if (parentPath.Length > 0)
        {
            if (path.Length > 0)
                path.Append((char)ConstantData.GetInt(33));
            path.Append(parentPath);
        }

        if (path.Length > 0)
            path.Append((char)ConstantData.GetInt(33));
        path.Append(aggregate.EntityLocalPath);
        aggregate.JoinAlias = path.ToString();
        return aggregate.JoinAlias;
    }

    /// <summary>
    /// Each aggregate with a DtoLocalPath rewrites matching entry suffixes, putting its
    /// DtoLocalPath and a separator in place of the match. Mode 0 waits for the first rewrite and 1
    /// follows rewrites. The first miss after them gives mode 2, where only keys starting with the
    /// one-to-many marker are checked. A rewrite of such a key gives mode 3, where the next miss
    /// stops the scan for that aggregate.
    /// </summary>
    internal void ResolveAggregates(SessionState state)
    {
        var isSubKey = false;
        foreach (var pair in AggregateContexts)
        {
            if (pair.Value.DtoLocalPath == null)
                continue;

            var mode = 0;
            foreach (var entry in state.Entries)
            {
                if (mode == 2)
                {
                    isSubKey = entry.Key.FirstOrDefault() == ConstantData.GetInt(34);
                    if (!isSubKey)
                        continue;
                }

                var column = entry.Value;
                if (column.Suffix != null && pair.Value.EntityLocalPathAliasRegex != null)
                {
                    var match = pair.Value.EntityLocalPathAliasRegex.Match(column.Suffix);
                    if (match != null && match.Success)
                    {
                        column.Suffix = string.Concat(new object[]
                        {
                            column.Suffix.Substring(0, match.Index),
                            match.Index > 0 ? StringResources.GetString(16069) : string.Empty,
                            pair.Value.DtoLocalPath,
                            (char)ConstantData.GetInt(33),
                            column.Suffix.Substring(match.Index + match.Length)
                        });
                        if (mode == 0)
                        {
                            mode = 1;
                            continue;
                        }

                        if (isSubKey)
                            mode = 3;
                        continue;
                    }
                }

                if (mode == 1)
                    mode = 2;
                else if (mode == 3)
                    break;
            }
        }
    }

    /// <summary>
    /// Items are matched across all target groups by property, tree key and shortcut text.
    /// Unmatched items are added as copies. A matched item moves to the source's ordinal only when
    /// that ordinal is below ConstantData.GetInt(36) and smaller than the group holding the match;
    /// otherwise the target keeps its entry.
    /// </summary>
    internal void MergeOrderingGroups(SortedList<uint, List<ComputedItem>> target,
        SortedList<uint, List<ComputedItem>> source)
    {
        foreach (var pair in source)
        {
            foreach (var item in pair.Value)
            {
                var foundIndex = -1;
                var foundKey = -1;
                foreach (var targetPair in target)
                {
                    var index = targetPair.Value.FindIndex(x =>
                        x.Property == item.Property &&
                        x.RelatedAggTreeKey == item.RelatedAggTreeKey &&
                        x.ShortcutText == item.ShortcutText);
                    if (index != -1)
                    {
                        foundKey = (int)targetPair.Key;
                        foundIndex = index;
                        break;
                    }
                }

                var copy = new ComputedItem
                {
                    Rank = item.Rank,
                    Category = item.Category,
                    IsRequired = item.IsRequired,
                    Label = item.Label,
                    RelatedAggTreeKey = item.RelatedAggTreeKey,
                    NewRelatedAggTreeKey = item.NewRelatedAggTreeKey,
                    Property = item.Property,
                    Ordinal = item.Ordinal
                };

                if (foundKey == -1)
                {
                    AddOrderingItem(copy, target);
                }
                else if (pair.Key < (uint)ConstantData.GetInt(36) && foundKey > pair.Key)
                {
                    target[(uint)foundKey].RemoveAt(foundIndex);
                    AddOrderingItem(copy, target);
                }
            }
        }
    }

    /// <summary>
    /// Adds the item under its Ordinal; only additions to OrderedGroups itself record the item's
    /// tree key in UsedAliases.
    /// </summary>
    internal void AddOrderingItem(ComputedItem item, SortedList<uint, List<ComputedItem>> target = null)
    {
        var list = target ?? OrderedGroups;
        CollectionExtensions2.AddToListDictionary(list, item.Ordinal, item, false);
        if (target == null || target == OrderedGroups)
            UsedAliases.Add(item.NewRelatedAggTreeKey ?? item.RelatedAggTreeKey);
    }

    /// <summary>
    /// Usable items are grouped by tree key, and items whose key fails IsUnquoted go under one
    /// fixed root key. Hidden or unlabelled items, cross-column items outside the child tags, and
    /// items not among the selected columns when that check applies are skipped. lastRelatedKey
    /// keeps the last non-root key.
    /// </summary>
    private List<string> BuildOrderByColumns(SessionState state, bool compactPaging)
    {
        var columns = new List<string>();
        var groups = AllChildSpecs.Count > 0 ? SortedGroups : OrderedGroups;
        if (groups.Count == 0)
            return columns;

        var rootKey = StringResources.GetString(16039);
        var byKey = new SortedDictionary<string, List<ComputedItem>>();
        var checkColumns = compactPaging || CrossColumnMap.Count > 0;
        string coveringKey = null;
        string lastRelatedKey = null;

        foreach (var list in groups.Values)
        {
            foreach (var item in list)
            {
                if (item.IsHidden || item.Label == null)
                    continue;

                if (CrossColumnMap.Count > 0 && item.ShortcutText == null && ChildAliasInfo.Tags.Count != 0 &&
                    !ChildAliasInfo.Tags.Contains(item.Label))
                    continue;

                if ((checkColumns || (int)D3Context.DatabaseType == ConstantData.GetInt(7)) &&
                    !state.Details.Columns.Any(x => x.Contains(item.Label)))
                    continue;

                var key = item.NewRelatedAggTreeKey ?? item.RelatedAggTreeKey;
                // coveringKey is replaced unless it already contains the current key.
                if (coveringKey == null || coveringKey.IndexOf(key) == -1)
                    coveringKey = key;

                if (!CollectionExtensions2.IsUnquoted(item.RelatedAggTreeKey))
                {
                    if (byKey.ContainsKey(rootKey))
                        byKey[rootKey].Add(item);
                    else
                        byKey.Add(rootKey, new List<ComputedItem> { item });
                }
                else
                {
                    lastRelatedKey = key;
                    if (!byKey.ContainsKey(key))
                        byKey.Add(key, new List<ComputedItem> { item });
                    else
                        byKey[key].Add(item);
                }
            }
        }

        if (!byKey.ContainsKey(rootKey))
            byKey.Add(rootKey, new List<ComputedItem>());

        // Join records whose tree key starts no existing group key get an empty group, so their
        // order keys can still be queued.
        foreach (var clause in state.Records.Values)
        {
            if (CollectionExtensions2.IsUnquoted(clause.JoinContext.TreeKey) &&
                !byKey.Keys.Any(x => x.StartsWith(clause.JoinContext.TreeKey)))
                byKey.Add(clause.JoinContext.TreeKey, new List<ComputedItem>());
        }

        var pending = new List<string>();
        var position = 0;
        foreach (var group in byKey)
        {
            state.Options.TryGetValue(group.Key, out var orderKey);

            // Queued order keys go out before the group's items. With UseFullIdOrderBy, any queued
            // key is flushed. Otherwise an empty group flushes only after the first group and when
            // lastRelatedKey starts with its key, except at position 1 when related keys or
            // columns exist.
            var flush = true;
            if (D3Context.UseFullIdOrderBy)
                flush = pending.Count > 0;
            else if (group.Value.Count <= 0 &&
                     (position != 1 || lastRelatedKey == null && columns.Count <= 0))
                flush = position > 0 && lastRelatedKey != null && lastRelatedKey.IndexOf(group.Key) == 0;

            if (flush)
            {
                columns.AddRange(pending);
                pending.Clear();
            }

            if (group.Value.Count > 0)
            {
                foreach (var item in group.Value)
                {
                    string name;
                    if (!UsesRankOrdinal(item) && item.Label != null)
                    {
                        name = item.Label;
                    }
                    else
                    {
                        // Example: Rank 3 gives column 4, or 5 for a nested specification,
                        // matching the extra leading column PrepareSelect adds then.
                        var number = item.Rank + (IsNested ? 2 : 1);
                        name = number.ToString();
                    }

                    var column = AppendSuffix(name, item.IsRequired);
                    if (!ContainsColumn(columns, column))
                        columns.Add(column);
                }
            }

            if (orderKey != null)
            {
                // The root group queues its own order key and the order keys of join records,
                // stopping at the first record whose pattern passes IsUnquoted.
                if (group.Key == rootKey)
                {
                    if (!ContainsColumn(columns, orderKey))
                        pending.Add(orderKey);

                    foreach (var clause in state.Records.Values)
                    {
                        if (CollectionExtensions2.IsUnquoted(clause.Pattern))
                            break;

                        if (!D3Context.UseFullIdOrderBy && lastRelatedKey == null &&
                            (coveringKey == null || coveringKey.IndexOf(clause.JoinContext.TreeKey) <= -1))
                            continue;

                        if (state.Options.TryGetValue(clause.JoinContext.TreeKey, out var optionKey) &&
                            !ContainsColumn(columns, optionKey) && IsColumnSelectable(optionKey))
                            pending.Add(optionKey);
                    }
                }
                else
                {
                    // Other groups queue the order keys of the contiguous run of records under
                    // their key, and then drop the last queued key when more than one is waiting.
                    var found = false;
                    for (var j = 0; j < state.Records.Values.Count; j++)
                    {
                        var clause = state.Records.Values.ElementAt(j);
                        if (clause.JoinContext.TreeKey.StartsWith(group.Key))
                        {
                            found = true;
                            if (state.Options.TryGetValue(clause.JoinContext.TreeKey, out var optionKey) &&
                                !ContainsColumn(columns, optionKey) && IsColumnSelectable(optionKey))
                                pending.Add(optionKey);
                        }
                        else if (found)
                        {
                            break;
                        }
                    }

                    if (pending.Count > 1)
                        pending.RemoveAt(pending.Count - 1);
                }
            }

            position++;
        }

        return columns;
    }

    /// <summary>
    /// For the database type from ConstantData.GetInt(7), a column counts only if some selected
    /// child column contains it; other database types accept it.
    /// </summary>
    private bool IsColumnSelectable(string column)
    {
        if ((int)D3Context.DatabaseType != ConstantData.GetInt(7))
            return true;
        return ChildAliasInfo.Details.Columns.Any(x => x.Contains(column));
    }

    private bool ContainsColumn(List<string> columns, string column)
    {
        return columns.Contains(column) || columns.Contains(column + StringResources.GetString(12662));
    }

    /// <summary>
    /// With child specifications labels are always used. Otherwise an item without a category uses
    /// its rank, a computed category uses its label, and any other uses its rank only when LeftOp
    /// is set.
    /// </summary>
    private bool UsesRankOrdinal(ComputedItem item)
    {
        if (AllChildSpecs.Count > 0)
            return false;

        var kind = item.Category;
        if (!kind.HasValue)
            return true;
        if (kind.Value.Compute != default)
            return false;
        return kind.Value.LeftOp.HasValue;
    }

    internal string AppendSuffix(string name, bool required)
    {
        return name + (required ? StringResources.GetString(12652) : string.Empty);
    }

    /// <summary>
    /// Both directions are added only where absent, but the counter always advances. Example: id 4
    /// for a known alias leaves the maps unchanged and sets id to 5.
    /// </summary>
    internal void RegisterColumnAlias(string alias, ref int id)
    {
        if (!AliasToId.ContainsKey(alias))
            AliasToId.Add(alias, id);
        if (!IdToAlias.ContainsKey(id))
            IdToAlias.Add(id, alias);
        id = id + 1;
    }

    /// <summary>
    /// With children the fixed alias is used. When the character from ConstantData.GetInt(12)
    /// appears within the first six positions of a longer alias, and the upper-cased text before it
    /// is a compute type name, the fixed alias replaces it.
    /// </summary>
    internal void SetTableAlias(string alias)
    {
        ParentAlias = AllChildSpecs.Count > 0 ? StringResources.GetString(12642) : alias;
        var position = ParentAlias.Length == 1 ? -1 : ParentAlias.IndexOf((char)ConstantData.GetInt(12));
        if (position == -1 || position > 5)
            return;

        if (ComputeTypeExt.AsComputeType(ParentAlias.Substring(0, position).ToUpper()) is ComputeType)
            ParentAlias = StringResources.GetString(12642);
    }

    private bool HasRootEntries(bool withRoot)
    {
        return withRoot && RootAliasInfo.Entries.Count > 0;
    }

    private string GetKeyColumn(AggregateContext aggregate)
    {
        // The root key column is qualified with its table alias and followed by a fixed string.
        return GetAliasedColumn(aggregate, aggregate.EntityMapping.PrimaryKeyPropName) +
               StringResources.GetString(12602);
    }

    internal string GetAliasedColumn(AggregateContext aggregate, string column)
    {
        return string.Concat(GetAliasName(aggregate), (char)ConstantData.GetInt(33),
            D3Context.GetDbNameQuoted(column));
    }

    internal string QuoteDbName(string name)
    {
        return D3Context.GetDbNameQuoted(name);
    }

    /// <summary>
    /// The resolved column name is cached on the item, so later calls reuse it even with another
    /// tree key.
    /// </summary>
    internal string BuildColumnRef(string alias, string treeKey, ContextBaseItem item)
    {
        EnsureColumnName(treeKey, item);
        return string.Concat(alias, (char)ConstantData.GetInt(33), item.FinalDbColumnNameTemp);
    }

    internal string BuildAliasedColumnRef(AggregateContext aggregate, string treeKey, ContextBaseItem item)
    {
        return BuildColumnRef(GetAliasName(aggregate), treeKey, item);
    }

    internal void EnsureColumnName(string treeKey, ContextBaseItem item)
    {
        if (item.FinalDbColumnNameTemp == null)
            item.FinalDbColumnNameTemp = ResolveDbColumn(treeKey, null, false, item.Property.Name, false);
    }

    internal string BuildDbColumnRef(AggregateContext aggregate, string treeKey, string column, bool quoted = false)
    {
        var columnName = ResolveDbColumn(treeKey, null, false, column, quoted);
        return string.Concat(GetAliasName(aggregate), (char)ConstantData.GetInt(33), columnName);
    }

    /// <summary>
    /// Quotes the name unless it is already quoted. It returns it directly when a clause applies,
    /// and a clause fails to apply only when negatedOnly is set and the clause is negated.
    /// Otherwise a per-tree-key rename from the child state's Groups wins when present.
    /// </summary>
    internal string ResolveDbColumn(string treeKey, PatternClause clause, bool negatedOnly, string column,
        bool quoted = false)
    {
        var name = quoted ? column : D3Context.GetDbNameQuoted(column);
        if (clause != null && (!negatedOnly || !clause.IsNegated))
            return name;

        if (ChildAliasInfo.Groups.TryGetValue(treeKey, out var names) && names.TryGetValue(name, out var mapped))
            return mapped;

        return name;
    }

    internal AggregateContext GetOwnerContext(PatternClause clause)
    {
        return clause.Parent?.JoinContext ?? RootAggregate;
    }

    /// <summary>
    /// Creates and stores the dictionary on first request; the same instance is returned
    /// afterwards, so additions by callers persist.
    /// </summary>
    internal Dictionary<string, string> GetColumnAliasesByTree(AggregateContext aggregate)
    {
        var treeKey = aggregate.TreeKey;
        if (!ChildAliasInfo.Attributes.TryGetValue(treeKey, out var aliases))
        {
            aliases = new Dictionary<string, string>();
            ChildAliasInfo.Attributes.Add(treeKey, aliases);
        }

        return aliases;
    }

    internal Dictionary<string, string> GetColumnAliasesByKey(AggregateContext aggregate)
    {
        if (!ChildAliasInfo.Annotations.TryGetValue(aggregate.TreeKey, out var aliases))
        {
            aliases = new Dictionary<string, string>();
            ChildAliasInfo.Annotations.Add(aggregate.TreeKey, aliases);
        }

        return aliases;
    }

    /// <summary>
    /// The base is the entity's lowercased first letter, quoted, and numbers from 0 are appended
    /// until the alias is not yet in ColumnNames. Example: a second aggregate of the same entity
    /// gets number 1. An empty entity name throws from First().
    /// </summary>
    internal void AllocateAlias(AggregateContext aggregate)
    {
        var firstLetter = char.ToLower(aggregate.EntityMapping.Entity.First());
        var baseName = D3Context.GetDbNameQuoted(firstLetter.ToString());
        var number = 0;
        string alias;
        do
        {
            alias = D3Context.ConcatDbName(baseName, number.ToString(), false);
            number++;
        } while (ColumnNames.Contains(alias));

        ColumnNames.Add(alias);
        CollectionExtensions2.AddOrUpdate(AliasByName, aggregate.TreeKey, alias, true);
    }

    /// <summary>
    /// Inner contexts append the aggregate's JoinPrefix to the alias; a tree key without an alias
    /// throws.
    /// </summary>
    internal string GetAliasName(AggregateContext aggregate)
    {
        AliasByName.TryGetValue(aggregate.TreeKey, out var alias);
        if (InnerContextId != 0 && alias != null)
            alias = D3Context.ConcatDbName(alias, aggregate.JoinPrefix, true);

        return alias ?? throw ExceptionFactory.CreateContextArgumentException(aggregate);
    }

    /// <summary>
    /// An empty key yields an empty alias; an unknown non-empty key throws from the dictionary
    /// indexer.
    /// </summary>
    internal string GetAliasForTreeKey(string treeKey)
    {
        if (treeKey.Length == 0)
            return string.Empty;
        return GetAliasName(AggregateContexts[treeKey]);
    }

    /// <summary>
    /// Returns null for no keys. Each key gets three textual replacements, is wrapped in two
    /// characters and joined to the others with a third character, and the whole alternation sits
    /// between fixed prefix and suffix strings. The keys are enumerated several times, so they
    /// should not change between passes.
    /// </summary>
    internal static Regex BuildTreeRegex(IEnumerable<string> keys)
    {
        var pattern = new StringBuilder();
        var count = keys.Count();
        if (count == 0)
            return null;

        for (var i = 0; i < count; i++)
        {
            if (i > 0 || pattern.Length > 0)
                pattern.Append((char)ConstantData.GetInt(38));
            pattern.Append(string.Concat((char)ConstantData.GetInt(12),
                keys.ElementAt(i)
                    .Replace(StringResources.GetString(12577), StringResources.GetString(12579))
                    .Replace(StringResources.GetString(12764), StringResources.GetString(12766))
                    .Replace(StringResources.GetString(12763), StringResources.GetString(12757)),
                (char)ConstantData.GetInt(13)));
        }

        return new Regex($"{StringResources.GetString(12758)}{pattern}{StringResources.GetString(12752)}");
    }

    /// <summary>
    /// Clears per-context state first, then releases entries, then resets the detail fields in two
    /// passes, for both states.
    /// </summary>
    internal void ResetAllCaches()
    {
        ResetCachesByContexts();
        ReleaseStateEntries();
        ResetStateDetails();
        ResetSecondaryStateDetails();
    }

    internal void ResetCachesByContexts()
    {
        RootAliasInfo.ClearState(AggregateContexts);
        ChildAliasInfo.ClearState(AggregateContexts);
    }

    internal void ReleaseStateEntries()
    {
        RootAliasInfo.ReleaseEntries();
        ChildAliasInfo.ReleaseEntries();
    }

    internal void ResetStateDetails()
    {
        RootAliasInfo.ResetDetailFields();
        ChildAliasInfo.ResetDetailFields();
    }

    internal void ResetSecondaryStateDetails()
    {
        RootAliasInfo.ResetSecondaryDetails();
        ChildAliasInfo.ResetSecondaryDetails();
    }

    /// <summary>
    /// The derived type needs a constructor taking the context, the entity type and the root's two
    /// join flags; Activator throws MissingMethodException otherwise.
    /// </summary>
    internal object CreateEmptySpecification()
    {
        return Activator.CreateInstance(GetType(), D3Context, EntityType, RootAggregate.SQLForceInnerJoin,
            RootAggregate.SQLForceLeftJoin);
    }
}
