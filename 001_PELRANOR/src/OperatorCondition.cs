using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Reflection;

internal partial class OperatorCondition : ContextBaseItem, AggregateDescriptor, ITreeKeyItem
{
    public string TreeKey { get; set; }
    /// <summary>
    /// Uses the same seven-character step as LogicalNode, so both node kinds share one key scheme.
    /// </summary>
    public string ParentTreeKey => CollectionExtensions2.TrimEndChars(TreeKey, 7);
    public Operator Op { get; set; }
    public LogicalOp Logic { get; set; }

    /// <summary>
    /// Without an Index every condition counts as a match; with one, SqlText must equal Value's
    /// text exactly, ordinal and case-sensitive.
    /// </summary>
    public bool IsMatch
    {
        get
        {
            if (Index.HasValue)
            {
                return string.Equals(SqlText, Value?.ToString());
            }

            return true;
        }
    }

    public int? Index { get; set; }
    public object Value { get; set; }
    public int Position { get; set; }
    public int ChildrenCount { get; set; }
    public PropertyInfo Prop { get; set; }
    [Obsolete]
    public LogicalOp? LegacyLogic { get; set; }
}
