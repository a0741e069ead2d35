using PELRANOR.D3ORM.Common.Impl.Models;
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
                    return string.Concat(" ", notEqual, " ");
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
    /// Depends on the enum values: every operator from Bitwise_AND_INCLUDED to
    /// Bitwise_AND_EXCLUDED_REVERSE counts, so renumbering the enum changes the result.
    /// </summary>
    internal static bool IsRangeExcluded(this Operator op) => op >= Operator.Bitwise_AND_INCLUDED && op <= Operator.Bitwise_AND_EXCLUDED_REVERSE;
    /// <summary>
    /// Also depends on the enum values, since only operators below Bitwise_AND_INCLUDED_REVERSE can qualify.
    /// </summary>
    internal static bool IsInclusive(this Operator op) => !op.IsRangeExcluded() && op < Operator.Bitwise_AND_INCLUDED_REVERSE;
    internal static bool IsNullTest(this Operator op) => op == Operator.Bitwise_AND_EXCLUDED || op == Operator.Bitwise_OR_INCLUDED;
    internal static bool IsNotNullTest(this Operator op) => op == Operator.AND || op == Operator.OR;

    internal static Operator GetOperatorFromNode(this AggregateDescriptor treeKeyInfo)
    {
        // Yields the descriptor's operator only when its tree key starts with
        // "Bitwise_AND_EXCLUDED_REVERSE"; any other key gives NONE.
        return treeKeyInfo.TreeKey.StartsWith(nameof(Operator.Bitwise_AND_EXCLUDED_REVERSE)) ? treeKeyInfo.Op : Operator.NONE;
    }
}

/// <summary>
/// Escapes text written into SQL the way the builder escapes its paths: a single quote is doubled.
/// </summary>
internal static class Escaper
{
    internal static string Escape(string value) => value.Replace("'", "''");
}
