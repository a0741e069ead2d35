namespace PELRANOR.D3ORM.Common.SQL
{
    /// <summary>
    /// What statement a specification builds; NoStatement when it has nothing to query.
    /// </summary>
    public enum D3SQLStatementType
    {
        NoStatement = 0,
        Select = 1,
    }
}
