using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Linq;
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
    /// Without an Index no condition counts as a match (its value is written as it is); with one,
    /// SqlText must equal Value's text exactly, ordinal and case-sensitive.
    /// </summary>
    public bool IsMatch
    {
        get
        {
            if (Index.HasValue)
            {
                return string.Equals(SqlText, Value?.ToString());
            }

            return false;
        }
    }

    /// <summary>
    /// The placeholder text a parameter-bound condition holds as its Value: the quoted Index.
    /// </summary>
    public string SqlText => Index.HasValue ? $"'{Index.Value}'" : null;

    public int? Index { get; set; }
    public object Value { get; set; }
    public int Position { get; set; }
    public int ChildrenCount { get; set; }
    public PropertyInfo Prop { get; set; }
    [Obsolete]
    public LogicalOp? LegacyLogic { get; set; }

    LogicalOp AggregateDescriptor.LogicalOp { get => Logic; set => Logic = value; }
    /// <summary>
    /// As a tree node the condition is joined by its logical operator; its own Op is the
    /// comparison.
    /// </summary>
    Operator AggregateDescriptor.Op => (Operator)Logic;
    /// <summary>
    /// The number of levels in the tree key, one for a root key.
    /// </summary>
    int AggregateDescriptor.Depth => TreeKey.Count(x => x == ConstantData.GetInt(37)) + 1;
    /// <summary>
    /// The id of the inner context the condition belongs to.
    /// </summary>
    int AggregateDescriptor.ExpressionId { get => Position; set => Position = value; }
}
