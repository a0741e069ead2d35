namespace PELRANOR.D3ORM.Common.Impl;

public abstract partial class D3CoreSpecification
{
    /// <summary>
    /// A filter entry of a specification for one aggregate context, found again by its tree key.
    /// </summary>
    internal class AliasFilter
    {
        public bool HasPrimaryFilter { get; set; }
        public bool HasSecondaryFilter { get; set; }
        public string TreeKey { get; set; }
    }

    /// <summary>
    /// What the specification builds: nothing while it has no aggregate to select from (its root
    /// aggregate is the first one registered), otherwise a select.
    /// </summary>
    internal SQL.D3SQLStatementType StatementType => AggregateContexts.Count == 0
        ? SQL.D3SQLStatementType.NoStatement
        : SQL.D3SQLStatementType.Select;

    /// <summary>
    /// Compact paging applies to a top-level statement that is either the paged (root) statement
    /// or the full selection; nested statements never use it.
    /// </summary>
    private bool UsesCompactPaging(bool paged, bool fullSelection, bool nested) =>
        !nested && (paged || fullSelection);
}
