/*
 * Describes one column by its names, aliases, expression, suffix, kind and backing property, and
 * can copy itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal class ColumnDescriptor : ICloneable
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public List<string> Names { get; set; } = new List<string>();
    public List<string> Aliases { get; set; } = new List<string>();
    public string Expression { get; set; }
    public string Suffix { get; set; }
    /// <summary>
    /// With no Property set, the value type falls back to int.
    /// </summary>
    public Type ValueType => Property?.PropertyType ?? typeof(int);
    public CrossColumnSpec? Kind { get; set; }
    public PropertyInfo Property { get; set; }

    public object Clone()
    {
        // Names and Aliases are copied into new lists, so changing a clone's lists leaves the
        // source's lists unchanged; Property and the other members are assigned as they are.
        return new ColumnDescriptor
        {
            Name = Name,
            DisplayName = DisplayName,
            Names = Names.ToList(),
            Aliases = Aliases.ToList(),
            Expression = Expression,
            Suffix = Suffix,
            Kind = Kind,
            Property = Property
        };
    }
}
