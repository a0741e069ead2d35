/*
 * Enumerations naming target databases, filter operators, query sections and type conversion
 * kinds.
 */
namespace PELRANOR.D3ORM.Common.Models;

public enum DatabaseType
{
    MySQL,
    SQLite,
    MSSQL
}

public enum Operator
{
    /// <summary>
    /// Combinators are single bits from 32 upward, so combined values add up, e.g. AndDuplicitOr =
    /// 32 | 256 = 288.
    /// </summary>
    NONE = 0,
    AND = 32,
    OR = 64,
    DuplicitAnd = 128,
    DuplicitOr = 256,
    AndDuplicitAnd = AND | DuplicitAnd,
    AndDuplicitOr = AND | DuplicitOr,
    OrDuplicitOr = OR | DuplicitOr,
    OrDuplicitAnd = OR | DuplicitAnd,
    /// <summary>
    /// Comparison operators count from 1 to 16, staying below the lowest combinator bit, 32.
    /// </summary>
    IN = 1,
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

public enum QueryPart
{
    NONE = 0,
    PrebuildClone = 1 << 0,
    /// <summary>
    /// All = 2 | 4 | 8 | 16 | 32 = 62, which leaves out PrebuildClone.
    /// </summary>
    All = SelectFromJoin | Filter | Sort,
    Select = 1 << 1,
    FromJoin = 1 << 2,
    SelectFromJoin = Select | FromJoin,
    FilterParam = 1 << 3,
    /// <summary>
    /// Filter is 24 and includes the FilterParam bit.
    /// </summary>
    Filter = FilterParam | 1 << 4,
    Sort = 1 << 5,
}

public enum TypeConvertibility
{
    NotSupported = 0,
    Assignable = 1,
    ConvertToInteger = 2,
    ConvertToFloat = 3,
}
