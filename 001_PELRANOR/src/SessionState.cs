/*
 * Holds the working state used while a query is assembled: column entries keyed by name, pattern
 * clauses, string options, per-key index lists and counters, nested group, attribute and
 * annotation maps, weights, tags, and a QueryOptions object in Details that carries the SQL text
 * and its table, alias, filter, sort, group and hint parts. Callers fill these collections in
 * place, then reset them with one of four clearing methods, each of which clears a different
 * subset. Clone gives an independent copy, so that changing the copy leaves the source unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PELRANOR.D3ORM.Common.Impl.Models;

internal class SessionState : ICloneable {
    private SortedDictionary<string, ColumnDescriptor> _entries = new();

    private string? _label;

    private SortedList<string, PatternClause> _records = new();

    private Dictionary<string, string> _options = new();

    private readonly Dictionary<string, List<int>> _indexMap = new();

    private readonly Dictionary<string, int> _counters = new();

    private Dictionary<string, Dictionary<string, string>> _groups = new();

    private Dictionary<string, int> _weights = new();

    private Dictionary<string, Dictionary<string, string>> _attributes = new();

    private Dictionary<string, Dictionary<string, string>> _annotations = new();

    private List<string> _tags = new();

    private QueryOptions _details = new();

    /// <summary>
    /// True only when Entries holds more items than ConstantData.GetInt(1) returns; the threshold
    /// comes from that call, not from a literal.
    /// </summary>
    public bool HasMultipleEntries => this.Entries.Count > ConstantData.GetInt(1);

    /// <summary>
    /// Like the other settable collection properties, the setter stores the given reference as is,
    /// so the caller and this object then share one collection.
    /// </summary>
    public SortedDictionary<string, ColumnDescriptor> Entries {
        get {
            return this._entries;
        }
        set {
            this._entries = value;
        }
    }

    public string? Label {
        get {
            return this._label;
        }
        set {
            this._label = value;
        }
    }

    public SortedList<string, PatternClause> Records {
        get {
            return this._records;
        }
        set {
            this._records = value;
        }
    }

    public Dictionary<string, string> Options {
        get {
            return this._options;
        }
        set {
            this._options = value;
        }
    }

    /// <summary>
    /// IndexMap and Counters have no setter and their fields are readonly, so they stay the same
    /// instances for the object's lifetime; callers change their contents in place, and
    /// ReleaseEntries empties them.
    /// </summary>
    internal Dictionary<string, List<int>> IndexMap {
        get {
            return this._indexMap;
        }
    }

    internal Dictionary<string, int> Counters {
        get {
            return this._counters;
        }
    }

    public Dictionary<string, Dictionary<string, string>> Groups {
        get {
            return this._groups;
        }
        set {
            this._groups = value;
        }
    }

    public Dictionary<string, int> Weights {
        get {
            return this._weights;
        }
        set {
            this._weights = value;
        }
    }

    public Dictionary<string, Dictionary<string, string>> Attributes {
        get {
            return this._attributes;
        }
        set {
            this._attributes = value;
        }
    }

    public Dictionary<string, Dictionary<string, string>> Annotations {
        get {
            return this._annotations;
        }
        set {
            this._annotations = value;
        }
    }

    public List<string> Tags {
        get {
            return this._tags;
        }
        set {
            this._tags = value;
        }
    }

    public QueryOptions Details {
        get {
            return this._details;
        }
        set {
            this._details = value;
        }
    }

    /// <summary>
    /// Stores the builder's text as of this call; later appends to the builder do not reach
    /// Details.Sql.
    /// </summary>
    internal void AssignBuffer(StringBuilder sb) {
        this.Details.Sql = sb.ToString();
    }

    /// <summary>
    /// Empties Entries and Tags and resets the query-building parts of Details, but keeps Records,
    /// Options, Groups, Weights, Details.Sql and Details.Owner. It also clears AliasLocalPath on
    /// each aggregate passed in, so those contexts are changed as well.
    /// </summary>
    public void ClearState(
        SortedDictionary<string, AggregateContext> aggregate) {
        this.Entries.Clear();
        this.Tags.Clear();
        this.Details.Key = null;
        this.Details.Label = null;
        this.Details.Values.Clear();
        this.Details.Schema = null;
        this.Details.Context = null;
        foreach (var x in aggregate.Values) {
            x.AliasLocalPath = null;
        }

        this.Details.Table = null;
        this.Details.Alias = null;
        this.Details.Hint = null;
        this.Details.Sort = null;
        this.Details.Group = null;
        this.Details.Filter = null;
    }

    /// <summary>
    /// Keeps every entry but nulls its Name. It empties the records, index map, counters, groups,
    /// weights and options, and resets Sql, Owner and the six clause fields of Details. Tags,
    /// Attributes, Annotations and the Details key, label, values, schema and context are left
    /// untouched.
    /// </summary>
    public void ReleaseEntries() {
        foreach (var x in this.Entries.Values) {
            x.Name = null;
        }

        this.Records.Clear();
        this.IndexMap.Clear();
        this.Counters.Clear();
        this.Groups.Clear();
        this.Weights.Clear();
        this.Options.Clear();
        this.Details.Sql = null;
        this.Details.Owner = null;
        this.Details.Table = null;
        this.Details.Alias = null;
        this.Details.Filter = null;
        this.Details.Sort = null;
        this.Details.Group = null;
        this.Details.Hint = null;
    }

    /// <summary>
    /// Resets only the six clause fields; ResetSecondaryDetails below also clears Owner.
    /// </summary>
    public void ResetDetailFields() {
        this.Details.Table = null;
        this.Details.Alias = null;
        this.Details.Filter = null;
        this.Details.Sort = null;
        this.Details.Group = null;
        this.Details.Hint = null;
    }

    public void ResetSecondaryDetails() {
        this.Details.Owner = null;
        this.Details.Table = null;
        this.Details.Alias = null;
        this.Details.Filter = null;
        this.Details.Sort = null;
        this.Details.Group = null;
        this.Details.Hint = null;
    }

    /// <summary>
    /// IndexMap and Counters are not copied, so the copy starts with both empty.
    /// </summary>
    public object Clone() {
        SessionState res = new();
        // Each clause is cloned through its own Clone, so the copy does not share PatternClause
        // objects with the source.
        res.Records = new(this.Records.Select(
            x => new KeyValuePair<string, PatternClause>(x.Key, (PatternClause)x.Value.Clone())
        ).ToDictionary(x => x.Key, x => x.Value));
        res.Label = this.Label;
        res.Tags = this.Tags.ToList();
        res.Entries = new(this.Entries.Select(
            x => new KeyValuePair<string, ColumnDescriptor>(x.Key, (ColumnDescriptor)x.Value.Clone())
        ).ToDictionary(x => x.Key, x => x.Value));
        // Both the outer map and each inner dictionary are new; the key and value strings are
        // shared, which is safe to do because strings are immutable.
        res.Groups = this.Groups.Select(
            x => new KeyValuePair<string, Dictionary<string, string>>(x.Key, new(x.Value))
        ).ToDictionary(x => x.Key, x => x.Value);
        res.Weights = new(this.Weights);
        res.Attributes = new(this.Attributes.Select(
            x => new KeyValuePair<string, Dictionary<string, string>>(x.Key, new(x.Value))
        ).ToDictionary(x => x.Key, x => x.Value));
        res.Annotations = new(this.Annotations.Select(
            x => new KeyValuePair<string, Dictionary<string, string>>(x.Key, new(x.Value))
        ).ToDictionary(x => x.Key, x => x.Value));
        // Columns, Values and the Context collections are copied into new instances, while the
        // remaining Details fields are copied by reference. A null Context stays null.
        res.Details = new()
        {
            Key = this.Details.Key,
            Columns = this.Details.Columns.ToList(),
            Context = this.Details.Context is null ? null :
                new Metadata.ParameterBatch()
                {
                    Arguments = new(this.Details.Context.Arguments),
                    IsPaged = this.Details.Context.IsPaged,
                    Lookup = new(this.Details.Context.Lookup)
                },
            Schema = this.Details.Schema,
            Sql = this.Details.Sql,
            Label = this.Details.Label,
            Values = this.Details.Values.ToList(),
            Owner = this.Details.Owner,
            Table = this.Details.Table,
            Alias = this.Details.Alias,
            Filter = this.Details.Filter,
            Sort = this.Details.Sort,
            Group = this.Details.Group,
            Hint = this.Details.Hint,
            Depth = this.Details.Depth
        };
        res.Options = new(this.Options);
        return res;
    }
}
