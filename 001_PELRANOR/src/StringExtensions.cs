/*
 * String helpers for composing SQL text: prefixing a column name with the context's join prefix,
 * checking how a StringBuilder ends, testing emptiness, filling format items and repeating a
 * character.
 */
using System;
using System.Text;
using PELRANOR.D3ORM.Common;
using PELRANOR.D3ORM.Common.Impl.Extensions;

internal static class StringExtensions
{
    /// <summary>
    /// The context must be a D3BaseContext; for any other type the cast yields null and reading
    /// JoinPrefix throws.
    /// </summary>
    public static string PrefixColumns(this string current, ID3Context context)
        => current.TransformFirstNameChar((c) => $"{(context as D3BaseContext)!.JoinPrefix}{c}");

    static string TransformFirstNameChar(
        this string current,
        Func<char, string> firstCharTransform)
    {
        if (current != String.Empty)
        {
            var currentFirstChar = current[0];
            // A leading letter or digit is prefixed directly, so "Name" with join prefix "t_"
            // gives "t_Name". Otherwise the first character, such as a quote, is kept and the
            // second is prefixed, and a lone non-alphanumeric character is returned unchanged.
            if (char.IsLetterOrDigit(currentFirstChar))
                return $"{firstCharTransform(currentFirstChar)}{current.Substring(1)}";
            else if (current.Length > 1)
                return $"{currentFirstChar}{firstCharTransform(current[1])}{current.Substring(ConstantData.GetInt(7))}";
            else
                return $"{current}";
        }
        return current;
    }

    public static bool EndsWith(this StringBuilder current, string subject)
    {
        // An empty subject, or one longer than the builder, gives false. Otherwise characters are
        // compared from the end, so "abc" against "bc" matches c, then b, and returns true.
        if (subject != String.Empty && current.Length >= subject.Length)
        {
            var i = current.Length - 1;
            var j = subject.Length - 1;
            for (; i >= 0 && j >= 0; i -= 1, j -= 1)
            {
                if (current[i] != subject[j]) return false;
            }
            return true;
        }
        return false;
    }

    public static bool IsEmpty(this string? current) => string.IsNullOrEmpty(current);

    /// <summary>
    /// Fills the format items with the given values; with no values the text is returned as it is.
    /// </summary>
    public static string Fmt(this string current, params string[] formatArgs)
        => formatArgs.Length == 0 ? current : string.Format(current, formatArgs);

    public static string Repeat(this char current, int times)
    {
        var result = new StringBuilder();
        // A zero or negative count gives an empty string.
        for (var i = 0; i < times; i += 1)
        {
            result.Append(current);
        }
        return result.ToString();
    }
}
