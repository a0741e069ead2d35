namespace PELRANOR.D3ORM.Common.Extensions;

/// <summary>
/// Characters D3CommonHelpers.ToSqlValueString writes around and into SQL value literals.
/// </summary>
internal static class D3Const
{
    /// <summary>
    /// Opens and closes a literal; doubled inside one so it does not end the literal early.
    /// </summary>
    internal const string ValueStartEnd = "'";
    internal const string Dot = ".";
    internal const string LeftSqBk = "[";
    internal const string Quote = "\"";
}
