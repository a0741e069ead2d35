/*
 * Holds one query's key, label, column and value lists, SQL text, table naming, filter, sort,
 * group, hint, depth and parameter batch.
 */
using System.Collections.Generic;

internal class QueryOptions
{
    /// <summary>
    /// Private map from a string key to a ColumnMap, starting empty.
    /// </summary>
    private Dictionary<string, ColumnMap> joinedEntities = new();

    public string Key { get; set; }
    public string Label { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<string> Values { get; set; } = new();
    public string Sql { get; set; }
    public string Schema { get; set; }
    public string Owner { get; set; }
    public string Table { get; set; }
    public string Alias { get; set; }
    public string Filter { get; set; }
    public string Sort { get; set; }
    public string Group { get; set; }
    public string Hint { get; set; }
    /// <summary>
    /// Starts at -1 until a depth is assigned.
    /// </summary>
    public int Depth { get; set; } = -1;
    public Metadata.ParameterBatch Context { get; set; }

    /// <summary>
    /// Holds a private map from string keys to integer counts, starting empty.
    /// </summary>
    internal class ColumnMap
    {
        private Dictionary<string, int> tmpPropKeysCounter = new();
    }
}
