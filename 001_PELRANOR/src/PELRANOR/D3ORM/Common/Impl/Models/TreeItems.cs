using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl.Models;

/// <summary>
/// An item of the specification tree, found by its tree key.
/// </summary>
public interface ITreeKeyItem
{
}

/// <summary>
/// A node of the specification tree that takes part in the WHERE expression: a logical node or a
/// condition.
/// </summary>
internal interface AggregateDescriptor
{
    string TreeKey { get; set; }
    string ParentTreeKey { get; }
    /// <summary>
    /// The operator that joins this node to the one before it.
    /// </summary>
    LogicalOp LogicalOp { get; set; }
    /// <summary>
    /// The joining operator as an <see cref="Operator"/>; the logical values are the same numbers.
    /// </summary>
    Operator Op { get; }
    int Depth { get; }
    int ExpressionId { get; set; }
}

/// <summary>
/// Base of the items that stand in a branch of the specification tree.
/// </summary>
public abstract class BranchStructureItem
{
}

/// <summary>
/// Which node of the specification a pattern clause belongs to; compared with its default and
/// with numbers from the hidden tables.
/// </summary>
internal enum ContextNode
{
    None,
}
