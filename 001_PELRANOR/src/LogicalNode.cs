/*
 * Represents a logical operator node in a tree addressed by string keys, and exposes it to
 * AggregateDescriptor code through explicit interface members.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;
using System;

internal class LogicalNode : AggregateDescriptor, ITreeKeyItem
{
    public LogicalOp Operation { get; set; }
    public string TreeKey { get; set; }
    /// <summary>
    /// The parent key is derived by passing TreeKey and 7 to TrimEndChars.
    /// </summary>
    public string ParentTreeKey => CollectionExtensions2.TrimEndChars(TreeKey, 7);
    public bool IsGrouped { get; set; }
    public int Level { get; set; }
    public int ChildrenCount { get; set; }
    [Obsolete]
    public LogicalOp? LegacyOperation { get; set; }
    public int ExpressionId { get; set; }

    /// <summary>
    /// Interface callers read and write Operation as the logical op; Op casts Operation to
    /// Operator, and Depth reports Level.
    /// </summary>
    LogicalOp AggregateDescriptor.LogicalOp { get => Operation; set => Operation = value; }
    Operator AggregateDescriptor.Op => (Operator)Operation;
    int AggregateDescriptor.Depth => Level;

    public override string ToString()
    {
        // The operator text is followed by an opening parenthesis only when the node is grouped.
        return $"{OperatorExt.GetOperatorFromNode(this).AsStringWhiteSpaced(null)}{(IsGrouped ? "(" : string.Empty)})";
    }
}
