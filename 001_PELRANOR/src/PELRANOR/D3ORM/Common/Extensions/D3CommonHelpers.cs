/*
 * Helpers that compare key values, build plural link-entity names, find model types by namespace
 * and name, sort CLR types for column mapping and conversion, and render values as SQL literal
 * text. Type lookup tries the given namespace, then each of the context's other model namespaces,
 * and within each one falls back to the assemblies captured when the class is first used.
 * ToSqlValueString depends on IsEnumerable excluding strings, so a string is quoted whole rather
 * than rendered as a character list, and it calls itself for each collection item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common.Extensions;

public static class D3CommonHelpers
{
    /// <summary>
    /// The static initializer runs once, so this list holds only the assemblies loaded at that
    /// moment; assemblies loaded later are not searched by getType.
    /// </summary>
    private static Assembly[] _D3Assemblies = AppDomain.CurrentDomain.GetAssemblies();
    /// <summary>
    /// Values of the same runtime type compare directly; otherwise a long on either side pulls the
    /// other side up to long. For example, int 5 against long 5 becomes long 5 against long 5 and
    /// gives true. Mixed types with no long, such as int against short, reach CompareTo with a
    /// foreign type, which the built-in numeric CompareTo rejects with an ArgumentException.
    /// </summary>
    internal static bool IsSameValue(this IComparable self, object? obj)
    {
        if (obj == null) return false;

        Type thisType = self.GetType();
        Type thatType = obj.GetType();

        if (thisType == thatType)
        {
            return self.CompareTo(obj) == 0;
        }

        if (self is long)
        {
            obj = Convert.ToInt64(obj);
        }
        else if (obj is long)
        {
            self = Convert.ToInt64(self);
        }

        return self.CompareTo(obj) == 0;
    }

    public static string GetPluralEntityNamePattern(string parentEntityName, string navigationPropertyName)
    {
        // An empty or one-character name comes back unchanged and without the parent prefix.
        if (navigationPropertyName.Length <= 1) return navigationPropertyName;

        var lastTwoChars = navigationPropertyName.Substring(navigationPropertyName.Length - 2);
        // Only the last two characters decide the suffix. "Leaf" ends in 'f', so "Lea" plus "ves"
        // gives "Leaves".
        var pattern = lastTwoChars.EndsWith("ss") ? "es" :
            lastTwoChars.EndsWith("ch") ? "es" :
            lastTwoChars.EndsWith("sh") ? "es" :
            lastTwoChars.LastOrDefault() == 'y' ? "ies" :
            lastTwoChars.LastOrDefault() == 'f' ? "ves" : "s";

        // "s" and "es" follow the whole name; "ies" and "ves" take the place of the last
        // character. Parent "Order" with "Box" gives "Order_Boxs", with "Class" gives
        // "Order_Classes", and with "City" gives "Order_Cities".
        var patternIndex = navigationPropertyName.Length - (pattern.Length == 3 ? 1 : 0);

        return $"{parentEntityName}_{navigationPropertyName.Substring(0, patternIndex)}{pattern}";
    }

    public static Type? GetType(this ID3Context d3Context, string nameSpace, string localName)
    {
        // The first namespace that yields a type wins, so the given namespace takes priority over
        // OtherModelNamespaces, which are tried in their enumeration order.
        var type = getType(nameSpace, localName);

        if (type != null) return type;

        foreach (var ns in d3Context.OtherModelNamespaces)
        {
            var synonymsType = getType(ns, localName);
            if (synonymsType != null) return synonymsType;
        }

        return null;
    }

    private static Type? getType(string nameSpace, string localName)
    {
        var fullName = nameSpace + '.' + localName;

        // Type.GetType with a name that has no assembly part looks only in the calling assembly
        // and the core library, which is why the captured assemblies are scanned next.
        var result = Type.GetType(fullName);

        if (result == null)
        {
            result = _D3Assemblies.Select(assembly => assembly.GetType(fullName)).FirstOrDefault(type => type != null);
        }

        return result;
    }

    public static bool IsEnumerable(this Type type)
    {
        // Every IEnumerable except string counts, so arrays, lists and dictionaries all return
        // true.
        if (typeof(IEnumerable).IsAssignableFrom(type))
            return type != typeof(string);

        return false;
    }

    public static bool CanBeDatabaseCellType(this Type type)
    {
        // Any value type qualifies, so enums, Guid, DateTime and user structs pass as well as the
        // primitives.
        return type.IsValueType || type.IsPrimitive || type == typeof(string);
    }

    public static Type? GetEntityUnderlyingType(this Type navigationType, out bool isCollection)
    {
        if (IsEnumerable(navigationType))
        {
            isCollection = true;
            // The first generic argument is taken as the element type, so List<Order> gives Order
            // with isCollection set to true.
            return navigationType.GetGenericArguments()[0];
        }

        isCollection = false;
        return navigationType;
    }

    internal static Type? GetEntityType(this PropertyInfo prop)
    {
        return GetEntityUnderlyingType(prop.PropertyType, out _);
    }

    internal static Type? ResolveNavigationType(
        this ID3Context d3Context, Type manyNavigationType, Type otherNavigationType, Type declaringType, out string localName)
    {
        // Every occurrence of the other type's name in the declaring type's name is replaced. For
        // example, "OrderProduct" with other "Order" and many "Invoice" gives "InvoiceProduct",
        // which is then looked up in the declaring type's namespace.
        localName = declaringType.Name.Replace(otherNavigationType.Name, manyNavigationType.Name);

        var nameSpace = declaringType.Namespace;

        return d3Context.GetType(nameSpace ?? string.Empty, localName);
    }

    /// <summary>
    /// Nullable wrappers on both sides are ignored. Integer to floating is ConvertToFloat, floating
    /// to integer is ConvertToInteger, and DateTime and DateTimeOffset convert either way.
    /// </summary>
    public static TypeConvertibility IsConvertibleFrom(this Type that, Type type)
    {
        var nullableUnderlyingType = Nullable.GetUnderlyingType(that);
        if (nullableUnderlyingType != null) that = nullableUnderlyingType;

        var typeUnderlyingType = Nullable.GetUnderlyingType(type);
        if (typeUnderlyingType != null) type = typeUnderlyingType;

        // Trace for that int? and type double: both are unwrapped, int is an integer type and
        // double is floating, so the result is ConvertToInteger.
        if (that.IsValueType && type.IsValueType)
        {
            if (that.IsFloatingOrDecimal())
            {
                if (type.IsFloatingOrDecimal()) return TypeConvertibility.Assignable;
                return type.IsIntegerType() ? TypeConvertibility.ConvertToFloat : TypeConvertibility.NotSupported;
            }

            if (that.IsIntegerType())
            {
                if (type.IsIntegerType()) return TypeConvertibility.Assignable;
                return type.IsFloatingOrDecimal() ? TypeConvertibility.ConvertToInteger : TypeConvertibility.NotSupported;
            }

            if ((that == typeof(DateTimeOffset) || that == typeof(DateTime)) &&
                (type == typeof(DateTimeOffset) || type == typeof(DateTime)))
            {
                return TypeConvertibility.Assignable;
            }
        }

        // Reference types and value types outside the numeric and date groups end up here. A bool
        // target with an int source is not assignable and so gives NotSupported.
        return that.IsAssignableFrom(type) ? TypeConvertibility.Assignable : TypeConvertibility.NotSupported;
    }

    internal static bool IsFloatingOrDecimal(this Type type)
    {
        return type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    internal static bool IsIntegerType(this Type type)
    {
        // The comparison is by exact type, so char, nint and enum types are not counted as
        // integers.
        return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) ||
               type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
    }

    /// <summary>
    /// Pairs a property expression with the value it is to take.
    /// </summary>
    public static Tuple<LambdaExpression, object?> AsTuple<TEntity, TProperty>(this Expression<Func<TEntity, TProperty>> prop, TProperty value)
        => Tuple.Create<LambdaExpression, object?>(prop, value);

    public static string? Reformat(this string str)
    {
        // Only strings with a dash or dot go through string.Format with no arguments, which turns
        // doubled braces into single ones. A placeholder such as "{0}" in such a string throws
        // FormatException.
        if (str.Contains('-') || str.Contains('.'))
        {
            return string.Format(str, new object[0]);
        }

        return str;
    }

    public static string? ToSqlValueString(this ID3Context d3Context, object? value)
    {
        // The literal string "NULL" is treated like a null value and returned unquoted.
        if (value == null 
            || value == DBNull.Value
            || Equals(value, "NULL")) return "NULL";

        var type = value.GetType();

        if (type == null)
            return "NULL";

        var nullableUnderlyingType = Nullable.GetUnderlyingType(type);

        if (nullableUnderlyingType != null) type = nullableUnderlyingType;

        // Collections become 'S', the comma-joined items, then 'E'. For example, new[] { 1, 2 }
        // gives "S1,2E", and a null item inside gives "NULL" in its place.
        if (type.IsEnumerable())
        {
            if (value is IEnumerable ienumerableValue)
            {
                var result = new StringBuilder();
                result.Append('S');
                var first = true;
                foreach (var item in ienumerableValue)
                {
                    if (first) first = false;
                    else result.Append(',');
                    result.Append(ToSqlValueString(d3Context, item));
                }
                result.Append('E');
                return result.ToString();
            }
        }

        if (type != typeof(string))
        {
            if (type == typeof(bool))
            {
                // Booleans are written as unquoted 1 or 0.
                return ((bool)value ? 1 : 0).ToString();
            }

            if (type == typeof(DateTime))
            {
                return D3Const.ValueStartEnd + ((DateTime)value).ToString(d3Context?.DateFormat ?? "yyyy-MM-dd") + D3Const.ValueStartEnd;
            }

            if (type == typeof(DateTimeOffset))
            {
                return D3Const.ValueStartEnd + ((DateTimeOffset)value).ToString(d3Context?.DateFormat ?? "yyyy-MM-dd") + D3Const.ValueStartEnd;
            }

            if (type == typeof(TimeSpan))
            {
                return D3Const.ValueStartEnd + ((TimeSpan)value).ToString(@"hh\:mm\:ss") + D3Const.ValueStartEnd;
            }

            // All eight integer types are written unquoted with their own ToString.
            if (type == typeof(int) ||
                type == typeof(long) ||
                type == typeof(short) ||
                type == typeof(byte) ||
                type == typeof(ulong) ||
                type == typeof(uint) ||
                type == typeof(ushort) ||
                type == typeof(sbyte))
            {
                var result = value?.ToString();
                if (result == null) result = "NULL";
                return result;
            }

            // Invariant culture keeps the decimal point a dot whatever the current culture is.
            // Float and decimal do not take this branch and fall through to the quoted form below.
            if (typeof(double) == type)
            {
                return ((double)value).ToString(CultureInfo.InvariantCulture);
            }
        }

        // Float and decimal are written with the invariant culture's decimal point too.
        var svalue = value is float or decimal ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();

        if (type == typeof(string))
        {
            // Only leading dashes are removed, and TrimStart removes every one of them, so "--x"
            // becomes "x".
            var firstChar = svalue?.FirstOrDefault();
            if (firstChar == '-')
            {
                svalue = svalue!.TrimStart('-');
            }

            // The value delimiter is doubled inside the text, so a delimiter within the string
            // cannot end the literal early.
            svalue = svalue == null ? null : svalue.Replace(",", D3Const.Dot).Replace(D3Const.LeftSqBk, D3Const.Quote).Replace(D3Const.ValueStartEnd, D3Const.ValueStartEnd + D3Const.ValueStartEnd);
        }

        // Strings, float, decimal and any type not handled above, such as Guid, char or an enum,
        // are wrapped in the value delimiter.
        return D3Const.ValueStartEnd + svalue + D3Const.ValueStartEnd;
    }
}
