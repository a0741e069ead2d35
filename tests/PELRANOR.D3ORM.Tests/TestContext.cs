using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Tests;

/// <summary>
/// The caller's own context for SQLite, as a program using the library writes one: the SQL Server
/// context's values are hidden, so the tests run the library through this one.
/// </summary>
public class TestContext : D3BaseContext
{
    public TestContext(Dictionary<Type, EntityMapping> mappings, string entityIdPropFormat = "{0}Id", string dtoPatternFormat = "{0}DTO", string dbIdColumnFormat = "{0}Id")
        : base(mappings, entityIdPropFormat, dbIdColumnFormat, dtoPatternFormat, "<>", 'x', "yyyy-MM-dd", '@')
    {
    }

    public override DatabaseType DatabaseType => DatabaseType.SQLite;

    public override string NotFunction => "NOT";

    public override string GetLastInsertedRowIdCommandText(string entityName) => "SELECT last_insert_rowid();";

    public override string GetSkipAndTakeFormat() => "LIMIT {1} OFFSET {0}";

    protected override string GetDbNameInner(string name) => name;
}
