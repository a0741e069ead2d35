/*
 * Describes a property by name, type and declaring type, taken either from a wrapped PropertyInfo
 * or from values set directly, and compares instances by those three values.
 */
using System;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Abstract;

public class SerializableProperty
{
    private string? name = null;
    private Type? propertyType = null;
    private Type? declaringType = null;

    /// <summary>
    /// When set, the wrapped PropertyInfo's name and type take precedence over the backing fields,
    /// so setting Name or PropertyType has no visible effect; the fields are read only when it is
    /// null.
    /// </summary>
    private PropertyInfo? Prop { get; set; }

    public string Name
    {
        get => Prop?.Name ?? name ?? string.Empty;
        set => name = value;
    }

    public Type PropertyType
    {
        get => Prop?.PropertyType ?? propertyType ?? typeof(object);
        set => propertyType = value;
    }

    public Type? DeclaringType
    {
        get => Prop?.DeclaringType ?? declaringType;
        set => declaringType = value;
    }

    public SerializableProperty() => Prop = null;
    public SerializableProperty(PropertyInfo Prop) => this.Prop = Prop;

    public PropertyInfo? GetPropertyInfo() => Prop;

    public override bool Equals(object? obj) => obj is SerializableProperty prop &&
               Name == prop.Name &&
               PropertyType == prop.PropertyType &&
               DeclaringType == prop.DeclaringType;

    /// <summary>
    /// Hashes the same three values that Equals compares, so equal instances hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, PropertyType, DeclaringType);

    /// <summary>
    /// Two nulls are equal; a null against a non-null is unequal, since prop1?.Equals then yields
    /// null or false.
    /// </summary>
    public static bool operator ==(SerializableProperty? prop1, SerializableProperty? prop2) =>
        prop1 is not null || prop2 is not null
            ? prop1?.Equals(prop2) == true
            : true;
    public static bool operator !=(SerializableProperty? prop1, SerializableProperty? prop2) =>
        prop1 is not null || prop2 is not null
            ? prop1?.Equals(prop2) != true
            : false;
}
