using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PELRANOR.D3ORM.Common.Extensions;

internal static class CollectionExtensions2
{
    /// <summary>
    /// Returns null unless the string is longer than byLen; with byLen 2, "ab" gives null and "abc"
    /// gives "a" before the trailing trim.
    /// </summary>
    public static string? TrimEndChars(string str, int byLen = 2) => str.Length >= (byLen + 1) ? str.Substring(0, str.Length - byLen).TrimEnd((char)ConstantData.GetInt(37)) : null;

    public static string? TrimEndDefault(string str) => TrimEndChars(str, ConstantData.GetInt(8));

    internal static bool IsUnquoted(this string str)
        => str.FirstOrDefault() != '\"' && str.IEq("safe");

    /// <summary>
    /// Equality that ignores case.
    /// </summary>
    internal static bool IEq(this string? str, string? other)
        => string.Equals(str, other, StringComparison.OrdinalIgnoreCase);

    internal static bool IsNullOrWhiteSpace(this string? str) => string.IsNullOrWhiteSpace(str);

    /// <summary>
    /// Drops the last token after <paramref name="separator"/>: "a_b_c" gives "a_b". Null when
    /// there is no separator.
    /// </summary>
    internal static string? RemoveLastToken(this string? str, char separator)
    {
        var index = str?.LastIndexOf(separator) ?? -1;
        return index < 0 ? null : str!.Substring(0, index);
    }

    /// <summary>
    /// Drops the first token before <paramref name="separator"/>: "a.b.c" gives "b.c". Null when
    /// there is no separator.
    /// </summary>
    internal static string? RemoveFirstToken(this string? str, char separator)
    {
        var index = str?.IndexOf(separator) ?? -1;
        return index < 0 ? null : str!.Substring(index + 1);
    }

    /// <summary>
    /// Extracts <see cref="PropertyInfo"/> from a given <paramref name="exp"/>ression.
    /// </summary>
    /// <param name="exp">The expression, which allows to access one single property of a type.</param>
    /// <returns>Exposed <see cref="PropertyInfo"/>, if expression's <see cref="Expression.Body"/> is <see cref="MemberExpression"/>, otherwise - null.</returns>
    public static PropertyInfo? GetPropertyInfo<T0, T1>(
        this Expression<Func<T0, T1>> exp)
        => exp.GetPropertyFromLambda();

    /// <summary>
    /// Extracts <see cref="PropertyInfo"/> from a given <paramref name="exp"/>ression.
    /// </summary>
    /// <param name="exp">The expression, which allows to access one single property of a type.</param>
    /// <returns>Exposed <see cref="PropertyInfo"/>, if expression's <see cref="Expression.Body"/> is <see cref="MemberExpression"/>, otherwise - null.</returns>
    public static PropertyInfo? GetPropertyFromLambda(this LambdaExpression exp)
    {
        if (exp.Body is MemberExpression memberExp)
            return memberExp.Member as PropertyInfo;

        // Covers bodies wrapped in a conversion, as when a value-type property is boxed to object,
        // e.g. x => (object)x.Id.
        if (exp.Body is UnaryExpression unOp && unOp.Operand is MemberExpression memOp)
            return memOp.Member as PropertyInfo;

        return null;
    }

    /// <summary>
    /// Null input gives null; a value without ":compute" gives an empty string, not null.
    /// </summary>
    internal static string? GetComputeSuffix(string? value)
    {
        if (value is not null)
        {
            var cmpIndx = value.IndexOf(":compute");
            if (cmpIndx == -1)
                return String.Empty;

            // The skip of one drops only the colon, so the result starts with "compute".
            return value.Substring(cmpIndx + 1);
        }
        return default;
    }

    public static void UnionWith<T0>(
        this ISet<T0> into,
        ISet<T0> from)
    {
        foreach (var item in from)
            into.Add(item);
    }

    public static void MergeDictionary<TKey, TValue>(
        this IDictionary<TKey, TValue> intoDictionary,
        IDictionary<TKey, TValue> fromDictionary)
    {
        // Later entries win: an existing key is overwritten by the value from fromDictionary.
        foreach (var pair in fromDictionary)
            if (intoDictionary.ContainsKey(pair.Key))
                intoDictionary[pair.Key] = pair.Value;
            else
                intoDictionary.Add(pair.Key, pair.Value);
    }

    /// <summary>
    /// Adds a <typeparamref name="T1"/> value into a list-based dictionary, keyed by the given <typeparamref name="T0"/> key.
    /// </summary>
    /// <typeparam name="T0">Overrall dictionary key type.</typeparam>
    /// <typeparam name="T1">Type of elements in the list-based dictionary values.</typeparam>
    /// <param name="into">The dictionary, into which to add the value.</param>
    /// <param name="key">A given <typeparamref name="T0"/> dictionary key to add the value at.</param>
    /// <param name="value">The element to add.</param>
    /// <param name="allowDuplicates">if true - duplicate values are allowed.</param>
    /// <returns>true if the element was added; false if the element already exists in a corresponding list.</returns>
    public static bool AddToListDictionary<T0, T1>(
        this IDictionary<T0, List<T1>> into,
        T0 key, T1 value,
        bool allowDuplicates = false)
    {
        List<T1> values;
        if (!into.TryGetValue(key, out values))
        {
            into.Add(
                key,
                new List<T1>() { value });
            return true;
        }
        // Contains is a linear scan, so each non-duplicate add costs time proportional to the list
        // length.
        if (allowDuplicates || !values.Contains(value))
        {
            values.Add(value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a <typeparamref name="T1"/> value into a hashset-based dictionary, keyed by the given <typeparamref name="T0"/> key.
    /// </summary>
    /// <typeparam name="T0">Overrall dictionary key type.</typeparam>
    /// <typeparam name="T1">Type of elements in the hashset-based dictionary values.</typeparam>
    /// <param name="into">The dictionary, into which to add the value.</param>
    /// <param name="key">A given <typeparamref name="T0"/> dictionary key to add the value at.</param>
    /// <param name="value">The element to add.</param>
    public static void AddToSetDictionary<T0, T1>(
        this IDictionary<T0, HashSet<T1>> into,
        T0 key, T1 value)
    {
        HashSet<T1> values;
        if (!into.TryGetValue(key, out values))
            into.Add(
                key,
                new HashSet<T1>() { value });
        else
            values.Add(value);
    }

    /// <summary>
    /// Two-level add where the inner values are hash sets; returns true only when the value was
    /// actually placed.
    /// </summary>
    public static bool AddNestedEntry<T0, T1, T2>(
        this Dictionary<T0, Dictionary<T1, HashSet<T2>>> into,
        T0 key0, T1 key1, T2 value,
        bool allowReinitKey1 = true,
        bool allowDuplicates = false)
        => into.AddUniqTwoLayeredMembership<T0, T1, HashSet<T2>, T2>(
            key0, key1, value, allowReinitKey1, allowDuplicates);

    static bool AddUniqTwoLayeredMembership<T0, T1, T2, T3>(
        this Dictionary<T0, Dictionary<T1, T2>> into,
        T0 key0, T1 key1, T3 value,
        bool allowReinitKey1 = true,
        bool allowDuplicates = false)
        where T2 : ICollection<T3>, new()
    {
        Dictionary<T1, T2> startingFromKey0;
        if (into.TryGetValue(key0, out startingFromKey0))
        {
            if (!startingFromKey0.ContainsKey(key1))
            {
                startingFromKey0.Add(
                    key1,
                    new T2() { value });
                return true;
            }
            // A value not yet held is appended; one already held is appended again only when
            // duplicates are allowed (with a HashSet as T2 the add is then a no-op).
            if (startingFromKey0[key1] != null && (allowDuplicates || !startingFromKey0[key1].Contains(value)))
            {
                startingFromKey0[key1].Add(value);
                return true;
            }
            // Reinitializing gives a key whose inner collection is missing a new one holding just
            // the value.
            if (allowReinitKey1 && startingFromKey0[key1] == null)
            {
                startingFromKey0[key1] = new T2() { value };
                return true;
            }
        }
        else
        {
            into.Add(
                key0,
                new Dictionary<T1, T2>(){
                    { key1, new T2() { value } },
                });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a <typeparamref name="T1"/> value into a dictionary, keyed by the given <typeparamref name="T0"/> key.
    /// </summary>
    /// <typeparam name="T0">Overrall dictionary key type.</typeparam>
    /// <typeparam name="T1">Type of the dictionary values.</typeparam>
    /// <param name="into">The dictionary, into which to add the value.</param>
    /// <param name="key">A given <typeparamref name="T0"/> dictionary key to add the value at.</param>
    /// <param name="value">The element to add.</param>
    /// <param name="allowReinitKey">if true - allows to reinitialize existing key - it's value will be overridden by a given one.</param>
    /// <returns>true if the element was added; false if element already exists.</returns>
    public static bool AddOrUpdate<T0, T1>(
        this IDictionary<T0, T1> into,
        T0 key, T1 value,
        bool allowReinitKey = true)
    {
        // Returns false only when the key exists and reinitializing is disallowed; overwriting
        // still counts as success.
        if (!into.ContainsKey(key))
        {
            into.Add(key, value);
            return true;
        }
        if (allowReinitKey)
        {
            into[key] = value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a <typeparamref name="T0"/> value into a list, if it doesn't contain it already.
    /// </summary>
    /// <typeparam name="T0">Type of the list elements.</typeparam>
    /// <param name="into">The list, into which to add the value.</param>
    /// <param name="value">The element to add.</param>
    public static bool AddIfAbsent<T0>(this IList<T0> into, T0 value)
    {
        // Contains uses the default equality of T0, so reference types without value equality are
        // compared by reference.
        if (!into.Contains(value))
        {
            into.Add(value);
            return true;
        }
        return false;
    }
}
