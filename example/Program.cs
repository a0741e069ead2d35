// The caller's part: map an entity, build a context, and let a repository insert, update and delete
// rows of an in-memory SQLite table.
using Microsoft.Data.Sqlite;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Models;
using PELRANOR.D3ORM.MSSQL;
using Example;

// Builds one Product column whose column name equals its property name; PropertyInfo is looked up
// by that same name, so a misspelled name leaves it null.
PropertyMapping Column(string name, bool key = false) =>
    new() { ParentTableName = "Products", ParentEntityName = nameof(Product), Property = name, DbColumn = name, IsPrimaryKey = key, PropertyInfo = typeof(Product).GetProperty(name) };

var mappings = new Dictionary<Type, EntityMapping>
{
    [typeof(Product)] = new EntityMapping
    {
        Entity = nameof(Product),
        Table = "Products",
        PrimaryKeyPropName = nameof(Product.ProductId),
        Props = { ["ProductId"] = Column("ProductId", true), ["Name"] = Column("Name"), ["Price"] = Column("Price") },
    },
};

// An in-memory SQLite database lives only as long as this connection stays open, so the table is
// created on it and the same connection goes to the repository and to Print.
using var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
using (var create = connection.CreateCommand())
{
    // SQLite assigns the AUTOINCREMENT key, and SqliteContext's last_insert_rowid() command is the
    // query that reads it back.
    create.CommandText = "CREATE TABLE Products (ProductId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Price INTEGER)";
    create.ExecuteNonQuery();
}

var repository = new D3AggRootRepository<Product>(connection, new SqliteContext(mappings));

var tea = new Product { Name = "Tea", Price = 3 };
var cake = new Product { Name = "Cake", Price = 5 };
// Both products start with ProductId 0; on this fresh table the ids written back are 1 and 2.
repository.AddRoot(tea);
repository.AddRoot(cake);
Print($"after inserting Tea and Cake (ids {tea.ProductId}, {cake.ProductId}):");

tea.Price = 4;
repository.UpdateEntity(tea);
Print("after updating Tea's price:");

repository.DeleteRoot(cake);
Print("after deleting Cake:");

try
{
    _ = new MSSQLD3Context(mappings);
}
catch (Exception e)
{
    // Its values come from 003's hidden tables, whose resource the project doesn't ship.
    Console.WriteLine($"new MSSQLD3Context(...) fails: {e.Message} {e.InnerException?.Message}");
}

// Reads over the same connection, ordered by id, so the snapshots printed after each step line up.
void Print(string title)
{
    Console.WriteLine(title);
    using var select = connection.CreateCommand();
    select.CommandText = "SELECT ProductId, Name, Price FROM Products ORDER BY ProductId";
    using var reader = select.ExecuteReader();
    while (reader.Read())
        Console.WriteLine($"  {reader.GetInt64(0)} | {reader.GetString(1)} | {reader.GetInt64(2)}");
}

namespace Example
{
    public class Product
    {
        /// <summary>
        /// long matches the 64-bit values SQLite returns for INTEGER columns, which Print reads
        /// with GetInt64.
        /// </summary>
        public long ProductId { get; set; }
        public string Name { get; set; }
        public long Price { get; set; }
    }

    /// <summary>
    /// The caller's own context for SQLite.
    /// </summary>
    public class SqliteContext(Dictionary<Type, EntityMapping> mappings) : D3BaseContext(mappings, "{0}Id", "{0}Id", "{0}DTO", "<>", 'x', "yyyy-MM-dd", '@')
    {
        public override DatabaseType DatabaseType => DatabaseType.SQLite;
        public override string NotFunction => "NOT";
        public override string GetLastInsertedRowIdCommandText(string entityName) => "SELECT last_insert_rowid();";
        /// <summary>
        /// The placeholders run against SQL order: OFFSET takes {0} and LIMIT takes {1}.
        /// </summary>
        public override string GetSkipAndTakeFormat() => "LIMIT {1} OFFSET {0}";
        /// <summary>
        /// Names are passed on unquoted, since the example's table and column names are plain
        /// identifiers.
        /// </summary>
        protected override string GetDbNameInner(string name) => name;
    }
}
