/*
 * Tests the naming rules of a context built through TestContext. They cover how property names
 * become column names, how id properties and DTO names turn back into entity names under both
 * suffix and prefix formats, how navigation names are pluralized, and that an id format without a
 * placeholder is refused.
 */
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Tests;

public class ContextTests
{
    public class Order { public int OrderId { get; set; } public string Name { get; set; } }

    static readonly Dictionary<Type, EntityMapping> Mappings = new() { [typeof(Order)] = new EntityMapping { Entity = nameof(Order), Table = "Orders" } };

    [Fact]
    public void GetDbName_applies_the_id_column_format_and_exceptional_names()
    {
        var context = new TestContext(Mappings, dbIdColumnFormat: "{0}_ID");
        context.ExceptionalDbColumnNames["Name"] = "order_name";

        // With "{0}_ID", OrderId is recognised as Order's id and written as Order_ID, while Total
        // is no id and passes through unchanged.
        Assert.Equal("Order_ID", context.GetDbName("OrderId"));
        Assert.Equal("Total", context.GetDbName("Total"));
        // The exceptional name replaces the column name before quoting adds the brackets.
        Assert.Equal("[order_name]", context.GetDbNameQuoted("Name"));
    }

    [Theory]
    [InlineData("{0}Id", "OrderId", "Order")]
    [InlineData("Id{0}", "IdOrder", "Order")]
    public void Id_properties_are_recognised_and_named_for_suffix_and_prefix_formats(string format, string idProp, string entity)
    {
        var context = new TestContext(Mappings, format);

        Assert.True(context.IsEntityIdProp(idProp));
        Assert.Equal(entity, context.TryGetEntityNameFromIdProp(idProp));
        Assert.Equal(idProp, context.GetIdPropName(entity));
        // A name that does not fit the format gives null.
        Assert.Null(context.TryGetEntityNameFromIdProp("Name"));
    }

    [Theory]
    [InlineData("{0}DTO", "OrderDTO")]
    [InlineData("DTO{0}", "DTOOrder")]
    public void GetEntityNameFromDTO_strips_the_dto_pattern(string format, string dtoName)
    {
        var context = new TestContext(Mappings, dtoPatternFormat: format);

        Assert.Equal("Order", context.GetEntityNameFromDTO(dtoName));
    }

    [Theory]
    [InlineData("Class", "Order_Classes")]
    [InlineData("City", "Order_Cities")]
    [InlineData("Item", "Order_Items")]
    public void Navigation_names_are_pluralized_after_the_parent_entity(string navigation, string plural)
    {
        // The three cases cover three endings, Class gaining es, City turning y into ies and Item
        // gaining s, with the parent name and an underscore in front.
        Assert.Equal(plural, D3CommonHelpers.GetPluralEntityNamePattern("Order", navigation));
    }

    [Fact]
    public void An_id_format_without_the_placeholder_is_rejected()
    {
        // The rejection's message is a hidden string, so the hidden table's stand-in speaks for it.
        var error = Assert.Throws<InvalidOperationException>(() => new TestContext(Mappings, "Id"));
        Assert.Contains("StringResources", error.Message);
    }
}
