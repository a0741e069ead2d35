using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Impl;

public static class OperatorExt
{
    /// <summary>
    /// Pads the operator with a space on each side so callers can concatenate it directly between
    /// operands. Operators with no symbol here, and unknown values, give an empty string.
    /// </summary>
    public static string AsStringWhiteSpaced(this Operator op, string? notEqualStr)
    {
        switch (op)
        {
            case Operator.NONE: return string.Empty;
            case Operator.IN: return " IN ";
            case Operator.NOT_IN: return " NOT IN ";
            case Operator.EQUALS: return " = ";
            case Operator.NOT_EQUAL:
                {
                    // A configured not-equal symbol is escaped before use. When none is
                    // configured, the standard "<>" is used.
                    string? notEqual = notEqualStr != null ? Escaper.Escape(notEqualStr) : null;
                    if (notEqual == null)
                    {
                        notEqual = "<>";
                    }
                    return SqlFormatter.Format(" ", notEqual, " ");
                }
            case Operator.GREATER_THAN: return " > ";
            case Operator.GREATER_THAN_OR_EQUAL: return " >= ";
            case Operator.LESS_THAN: return " < ";
            case Operator.LESS_THAN_OR_EQUAL: return " <= ";
            case Operator.LIKE: return " LIKE ";
            case Operator.NOT_LIKE: return " NOT LIKE ";
            case Operator.Bitwise_AND_INCLUDED: return " & ";
            case Operator.Bitwise_AND_EXCLUDED: return " &~ ";
            case Operator.Bitwise_OR_INCLUDED: return string.Empty;
            case Operator.Bitwise_OR_EXCLUDED: return string.Empty;
            case Operator.Bitwise_AND_INCLUDED_REVERSE: return " && ";
            case Operator.Bitwise_AND_EXCLUDED_REVERSE: return " &~~ ";
            default: return string.Empty;
        }
    }
    /// <summary>
    /// Depends on enum declaration order: every operator declared between TREE_START and TREE_END
    /// counts, so reordering the enum changes the result.
    /// </summary>
    internal static bool IsRangeExcluded(this Operator op) => op >= Operator.TREE_START && op <= Operator.TREE_END;
    /// <summary>
    /// Also depends on enum order, since only operators declared before RANGE_START can qualify.
    /// </summary>
    internal static bool IsInclusive(this Operator op) => !op.IsRangeExcluded() && op < Operator.RANGE_START;
    internal static bool IsNullTest(this Operator op) => op == Operator.CONTAINS || op == Operator.NOT_CONTAINS;
    internal static bool IsNotNullTest(this Operator op) => op == Operator.AND || op == Operator.OR;

    internal static Operator GetOperatorFromNode(this AggregateDescriptor treeKeyInfo)
    {
        // Yields the descriptor's operator only when its tree key starts with "TREE_END"; any
        // other key gives NONE.
        return treeKeyInfo.TreeKey.StartsWith(nameof(Operator.TREE_END)) ? treeKeyInfo.Op : Operator.NONE;
    }
}
