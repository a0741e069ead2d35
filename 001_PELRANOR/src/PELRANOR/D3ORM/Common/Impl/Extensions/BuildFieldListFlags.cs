namespace PELRANOR.D3ORM.Common.Impl.Extensions
{
    /// <summary>
    /// What D3QueryHelper writes for each mapped property of a field list.
    /// </summary>
    [Flags]
    public enum BuildFieldListFlags
    {
        Default = 0,
        IncludeDbTablePrefix = 1 << 0,
        Data = 1 << 1,
        Parameterized = 1 << 2,
        Values = 1 << 3,
        Assignment = 1 << 4,
        Alias = 1 << 5,
        LineBreak = 1 << 6,
    }
}
