/*
 * Declares the operator, aggregate and cross-column operation choices as enums.
 */
namespace PELRANOR.D3ORM.Common.Abstract
{
    public enum ComparisonOp
    {
        /// <summary>
        /// Members take implicit values 0 to 16 by position, so inserting a member renumbers every
        /// member after it.
        /// </summary>
        NONE,
        IN,
        NOT_IN,
        EQUALS,
        NOT_EQUAL,
        GREATER_THAN,
        LESS_THAN,
        GREATER_THAN_OR_EQUAL,
        LESS_THAN_OR_EQUAL,
        LIKE,
        NOT_LIKE,
        Bitwise_AND_INCLUDED,
        Bitwise_AND_EXCLUDED,
        Bitwise_OR_INCLUDED,
        Bitwise_OR_EXCLUDED,
        Bitwise_AND_INCLUDED_REVERSE,
        Bitwise_AND_EXCLUDED_REVERSE,
    }

    public enum ComputeType
    {
        NONE,
        Count,
        Avg,
        Min,
        Max,
        Sum,
    }

    public enum CrossColumnOp
    {
        /// <summary>
        /// Values are explicit and leave gaps, so no member holds 1, 3, 4 or 9 to 15.
        /// </summary>
        DiffOrNone = 0,
        Avg = 2,
        Sum = 5,
        Multiple = 6,
        Divide = 7,
        Modulo = 8,
        CaseWhenThenElse = 16,
        CaseWhenThenElseEquals = 17,
        CaseWhenThenElseGreaterThan = 18,
        CaseWhenThenElseGreaterThanOrEquals = 19,
        CaseWhenThenElseLessThan = 20,
        CaseWhenThenElseLessThanOrEquals = 21
    }
}
