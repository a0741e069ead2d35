/*
 * Unit tests for the ToDTO mapping from entity to DTO, for SerializableProperty equality and for
 * D3Parameter. The Order and OrderDTO pair is built so that one call covers every mapping case: an
 * id under a different name, a nested navigation, a list, a list into a set, a byte array, and an
 * int into an enum.
 */
using System.Data;
using PELRANOR.D3ORM.Common.Abstract;

namespace PELRANOR.D3ORM.Tests;

public class AbstractTests
{
    public class Customer { public int CustomerId { get; set; } public string Name { get; set; } }
    public enum Status { New, Paid }
    public class Order
    {
        public long OrderId { get; set; }
        public Customer Customer { get; set; }
        public List<OrderLine> Lines { get; set; } = new();
        public List<string> Tags { get; set; } = new();
        public byte[] Version { get; set; }
        public int Status { get; set; }
    }
    public class OrderLine { public int Qty { get; set; } }
    public class CustomerDTO { public int CustomerDTOId { get; set; } public string Name { get; set; } }
    public class OrderDTO
    {
        public int OrderDTOId { get; set; }
        public CustomerDTO Customer { get; set; }
        public List<OrderLine> Lines { get; set; }
        public HashSet<string> Tags { get; set; }
        public byte[] Version { get; set; }
        public Status Status { get; set; }
    }

    [Fact]
    public void ToDTO_maps_values_navigation_and_collection()
    {
        var order = new Order { OrderId = 5, Customer = new Customer { CustomerId = 2, Name = "Ann" }, Lines = { new OrderLine { Qty = 3 } }, Tags = { "a", "b" }, Version = new byte[] { 1, 2 }, Status = 1 };

        var dto = order.ToDTO<OrderDTO>();

        // OrderId is expected in OrderDTOId, so the id is matched even though the property names
        // differ.
        Assert.Equal(5, dto.OrderDTOId);
        Assert.Equal("Ann", dto.Customer.Name);
        Assert.Equal(2, dto.Customer.CustomerDTOId);
        Assert.Equal(3, Assert.Single(dto.Lines).Qty);
        Assert.Equal(new[] { "a", "b" }, dto.Tags);
        Assert.Equal(new byte[] { 1, 2 }, dto.Version);
        // The int 1 becomes Status.Paid, the enum member with that number.
        Assert.Equal(Status.Paid, dto.Status);
    }

    [Fact]
    public void SerializableProperty_equals_by_name_type_and_declaring_type_whatever_the_source()
    {
        var fromInfo = new SerializableProperty(typeof(Customer).GetProperty(nameof(Customer.Name))!);
        var fromSetters = new SerializableProperty { Name = "Name", PropertyType = typeof(string), DeclaringType = typeof(Customer) };

        // One instance is built from a PropertyInfo and one from setters; with the same name, type
        // and declaring type they compare equal and hash alike, so the set keeps one.
        Assert.True(fromInfo == fromSetters);
        Assert.Single(new HashSet<SerializableProperty> { fromInfo, fromSetters });
        // Changing only the declaring type is enough to make them unequal.
        fromSetters.DeclaringType = typeof(CustomerDTO);
        Assert.True(fromInfo != fromSetters);
        // The operator also accepts a null operand.
        Assert.True((SerializableProperty?)null == null);
    }

    [Fact]
    public void D3Parameter_is_an_input_output_db_parameter()
    {
        IDbDataParameter parameter = new D3Parameter("@Id", DbType.Int32, 7);

        Assert.Equal("@Id", parameter.ParameterName);
        Assert.Equal(DbType.Int32, parameter.DbType);
        Assert.Equal(7, parameter.Value);
        // The constructor sets InputOutput without being asked.
        Assert.Equal(ParameterDirection.InputOutput, parameter.Direction);
    }
}
