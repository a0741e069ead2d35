/*
 * Each test gets a new instance, so its in-memory database, context and tables start empty. The
 * test drives D3AggRootRepository and compares the tables with Rows. Map puts bracketed column
 * names into the mappings to match the CREATE statements. Repo makes a new repository on each call
 * over the shared connection, so ids and rows are shown to carry across repositories.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Tests;

/// <summary>
/// The repository's jobs against SQLite in memory, each checked by reading the table with a plain
/// command.
/// </summary>
public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// Total is a double and CustomerId is nullable, so the rows show REAL values and empty columns
    /// for NULL.
    /// </summary>
    public class Order { public long OrderId { get; set; } public string Name { get; set; } public double Total { get; set; } public long? CustomerId { get; set; } }
    public class Address { public long AddressId { get; set; } public string City { get; set; } }
    public class Customer
    {
        public long CustomerId { get; set; }
        public string Name { get; set; }
        public long? AddressId { get; set; }
        public Address Address { get; set; }
        public List<Order> Orders { get; set; } = new();
    }
    public class Unmapped { public long UnmappedId { get; set; } }

    /// <summary>
    /// Disposing closes the connection, and a :memory: database disappears with it.
    /// </summary>
    readonly SqliteConnection connection = new("Data Source=:memory:");
    readonly TestContext context;

    public RepositoryTests()
    {
        context = new TestContext(new Dictionary<Type, EntityMapping>
        {
            [typeof(Order)] = Map<Order>("[Orders]", "OrderId", "Name", "Total", "CustomerId"),
            [typeof(Address)] = Map<Address>("[Addresses]", "AddressId", "City"),
            [typeof(Customer)] = Map<Customer>("[Customers]", "CustomerId", "Name", "AddressId"),
        });
        connection.Open();
        Execute("CREATE TABLE [Orders] ([OrderId] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT, [Total] REAL, [CustomerId] INTEGER);"
            + "CREATE TABLE [Addresses] ([AddressId] INTEGER PRIMARY KEY AUTOINCREMENT, [City] TEXT);");
    }

    public void Dispose() => connection.Dispose();

    /// <summary>
    /// The id property comes first, as the column lists expect.
    /// </summary>
    static EntityMapping Map<T>(string table, params string[] props)
    {
        // props[0] becomes the primary key, so callers must list the id first.
        var mapping = new EntityMapping { Entity = typeof(T).Name, Table = table, PrimaryKeyPropName = props[0] };
        foreach (var prop in props)
            mapping.Props[prop] = new PropertyMapping { Property = prop, DbColumn = $"[{prop}]", IsPrimaryKey = prop == props[0], PropertyInfo = typeof(T).GetProperty(prop) };
        return mapping;
    }

    D3AggRootRepository<T> Repo<T>() where T : class, new() => new(connection, context);

    void Execute(string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The rows as "value,value;value,value", nulls empty.
    /// </summary>
    string Rows(string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
        return string.Join(";", rows);
    }

    [Fact]
    public void AddRoot_inserts_and_writes_the_new_id_back()
    {
        var first = new Order { Name = "A", Total = 12.5 };
        var second = new Order { Name = "it's", Total = 3, CustomerId = 7 };

        Repo<Order>().AddRoot(first);
        Repo<Order>().AddRoot(second);

        // SQLite hands out 1 and 2, and AddRoot is expected to copy them into OrderId.
        Assert.Equal((1L, 2L), (first.OrderId, second.OrderId));
        // The apostrophe in it's comes back intact, and the first row's null CustomerId is empty.
        Assert.Equal("1,A,12.5,;2,it's,3,7", Rows("SELECT * FROM [Orders]"));
    }

    [Fact]
    public void AddRoot_skips_an_entity_that_has_an_id_and_AddForSQLOnly_inserts_it()
    {
        var order = new Order { OrderId = 9, Name = "A" };

        Repo<Order>().AddRoot(order);
        // An id that is already non-zero (9) marks the entity as existing, so AddRoot inserts
        // nothing.
        Assert.Equal("", Rows("SELECT * FROM [Orders]"));

        Repo<Order>().AddForSQLOnly(order);
        // AddForSQLOnly inserts anyway, and the id written back is the database's 1, not 9.
        Assert.Equal((1L, "1,A"), (order.OrderId, Rows("SELECT [OrderId], [Name] FROM [Orders]")));
    }

    [Fact]
    public void UpdateEntity_writes_the_whole_entity_and_UpdateProperties_only_the_given_ones()
    {
        var repo = Repo<Order>();
        var order = new Order { Name = "A", Total = 1 };
        var other = new Order { Name = "B", Total = 2 };
        repo.AddRoot(order);
        repo.AddRoot(other);

        order.Name = "A2";
        order.Total = 5;
        repo.UpdateEntity(order);
        Assert.Equal("1,A2,5;2,B,2", Rows("SELECT [OrderId], [Name], [Total] FROM [Orders]"));

        other.Total = 99;
        // other.Total = 99 is never saved, because only the Name pair is written; the row keeps 2.
        repo.UpdateProperties(other, o => o.Name, "B2");
        // Selector and value pairs can be chained, one pair per property.
        repo.UpdateProperties(order, o => o.Name, "A3", o => o.CustomerId, 4L);
        Assert.Equal("1,A3,5,4;2,B2,2,", Rows("SELECT * FROM [Orders]"));
        // The given values are also set on the objects themselves.
        Assert.Equal(("B2", "A3", 4L), (other.Name, order.Name, order.CustomerId));
    }

    [Fact]
    public void DeleteRoot_deletes_the_row_and_skips_an_entity_without_an_id()
    {
        var repo = Repo<Order>();
        var order = new Order { Name = "A" };
        repo.AddRoot(order);
        repo.AddRoot(new Order { Name = "B" });

        // A new entity with id 0 matches no row and is skipped, even though its name is A.
        repo.DeleteRoot(new Order { Name = "A" });
        repo.DeleteRoot(order);

        Assert.Equal("2,B", Rows("SELECT [OrderId], [Name] FROM [Orders]"));
    }

    [Fact]
    public void Children_are_added_to_and_deleted_from_their_parent()
    {
        var customer = new Customer { Name = "C" };
        var order = new Order { Name = "A" };
        var address = new Address { City = "Hue" };
        var orders = Repo<Order>();
        var addresses = Repo<Address>();

        orders.AddAsChild(customer, c => c.Orders, order);
        // Adding the same order a second time is expected to leave one list item and one row.
        orders.AddAsChild(customer, c => c.Orders, order);
        addresses.AddAsChild(customer, c => c.Address, address);

        Assert.Equal((1L, 1L), (order.OrderId, address.AddressId));
        Assert.Same(order, Assert.Single(customer.Orders));
        // Setting a single navigation also copies the child's new id into the parent's AddressId.
        Assert.Equal((address, 1L), (customer.Address, customer.AddressId));
        Assert.Equal(("1,A", "1,Hue"), (Rows("SELECT [OrderId], [Name] FROM [Orders]"), Rows("SELECT * FROM [Addresses]")));

        orders.DeleteFromParent(customer, c => c.Orders, order);
        addresses.DeleteFromParent(customer, c => c.Address, address);

        Assert.Empty(customer.Orders);
        Assert.Null(customer.Address);
        // Deleting from the parent removes the list item, nulls the navigation and deletes both
        // rows.
        Assert.Equal("", Rows("SELECT * FROM [Orders]") + Rows("SELECT * FROM [Addresses]"));
    }

    [Fact]
    public void UpdateRootForSQLOnly_writes_the_root_and_with_subItemsChanged_its_child_records_too()
    {
        // Only this test needs the Customers table, so it is created here.
        Execute("CREATE TABLE [Customers] ([CustomerId] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT, [AddressId] INTEGER);");
        var customer = new Customer { Name = "C" };
        var repo = Repo<Customer>();
        repo.AddRoot(customer);
        Repo<Address>().AddAsChild(customer, c => c.Address, new Address { City = "Hue" });
        Repo<Order>().AddAsChild(customer, c => c.Orders, new Order { Name = "A" });
        Repo<Order>().AddAsChild(customer, c => c.Orders, new Order { Name = "B" });
        (customer.Name, customer.Address.City, customer.Orders[0].Name, customer.Orders[1].Name) = ("C2", "Hanoi", "A2", "B2");
        string Tables() => Rows("SELECT * FROM [Customers]") + "|" + Rows("SELECT * FROM [Addresses]") + "|" + Rows("SELECT [OrderId], [Name] FROM [Orders]");

        repo.UpdateRootForSQLOnly(customer, false);
        // With false only the customer row changes, and the edits to Hanoi, A2 and B2 stay in
        // memory.
        Assert.Equal("1,C2,1|1,Hue|1,A;2,B", Tables());

        repo.UpdateRootForSQLOnly(customer, true);
        // With true the address row and the order rows are written too.
        Assert.Equal("1,C2,1|1,Hanoi|1,A2;2,B2", Tables());
    }

    [Fact]
    public void ParameterizedInsert_prepares_the_command_once_and_writes_each_new_id_back()
    {
        using var command = connection.CreateCommand();
        var first = new Order { Name = "A", Total = 1.5 };
        var second = new Order { Name = "B", CustomerId = 3 };

        Repo<Order>().ParameterizedInsert(first, command, () => command.CreateParameter());
        Repo<Order>().ParameterizedInsert(second, command, () => command.CreateParameter());

        // Three parameters for Name, Total and CustomerId, without the id; the second call reuses
        // them and adds none.
        Assert.Equal(3, command.Parameters.Count);
        Assert.Equal((1L, 2L), (first.OrderId, second.OrderId));
        // second.Total was never set, so 0 is stored, and first's unset CustomerId is stored as
        // NULL.
        Assert.Equal("1,A,1.5,;2,B,0,3", Rows("SELECT * FROM [Orders]"));
    }

    [Fact]
    public void ExecuteNonQueryCommand_fills_the_command_with_its_values_as_sql_literals_in_the_open_transaction()
    {
        using (var transaction = connection.BeginTransaction())
        {
            // Values go in as SQL literals, with the quote in it's doubled and null stored as
            // NULL. The command joins the open transaction without being handed it.
            Repo<Order>().ExecuteNonQueryCommand("INSERT INTO [Orders] ([Name], [Total], [CustomerId]) VALUES ({0}, {1}, {2})", "it's", 2.5, null);
            transaction.Commit();
        }

        Assert.Equal("1,it's,2.5,", Rows("SELECT * FROM [Orders]"));

        // A decimal is written with a point whatever the current culture.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Repo<Order>().ExecuteNonQueryCommand("INSERT INTO [Orders] ([Name], [Total]) VALUES ({0}, {1})", "B", 1.25m); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal("1,it's,2.5,;2,B,1.25,", Rows("SELECT * FROM [Orders]"));
    }

    [Fact]
    public void An_entity_type_without_a_mapping_is_rejected()
    {
        // The rejection's message is a hidden string, so the hidden table's stand-in speaks for it.
        var repo = Repo<Unmapped>();

        // Each job fails for a type that is missing from the mappings.
        Assert.Contains("StringResources", Assert.Throws<InvalidOperationException>(() => repo.AddRoot(new Unmapped())).Message);
        Assert.Throws<InvalidOperationException>(() => repo.UpdateEntity(new Unmapped { UnmappedId = 1 }));
        Assert.Throws<InvalidOperationException>(() => repo.DeleteRoot(new Unmapped { UnmappedId = 1 }));
    }
}
