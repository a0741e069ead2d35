/*
 * Maps the five ComputeType aggregates to two kinds of resource strings, a short form and a
 * function form, and parses a string back into a ComputeType. Any other value maps to an empty
 * string.
 */
namespace PELRANOR.D3ORM.Common.Extensions;

using PELRANOR.D3ORM.Common.Abstract;

public static class ComputeTypeExt
{
    public static string Shortcut(this ComputeType computeType)
        => computeType switch
        {
            ComputeType.Min => StringResources.GetString(15140),
            ComputeType.Max => StringResources.GetString(15338),
            ComputeType.Sum => StringResources.GetString(15248),
            ComputeType.Avg => StringResources.GetString(15244),
            ComputeType.Count => StringResources.GetString(15240),
            _ => string.Empty,
        };

    public static string AsFunction(this ComputeType computeType)
        => computeType switch
        {
            ComputeType.Min => StringResources.GetString(15236),
            ComputeType.Max => StringResources.GetString(15232),
            ComputeType.Sum => StringResources.GetString(15292),
            ComputeType.Avg => StringResources.GetString(15288),
            ComputeType.Count => StringResources.GetString(15284),
            _ => string.Empty,
        };

    /// <summary>
    /// Matching is exact and case-sensitive. Two different strings both give Count, and any
    /// unmatched string, including null, returns null.
    /// </summary>
    public static ComputeType? AsComputeType(this string str)
    {
        if (str == StringResources.GetString(15264))
            return (ComputeType)ConstantData.GetInt(8);

        if (str == StringResources.GetString(14940))
            return (ComputeType)ConstantData.GetInt(6);

        if (str == StringResources.GetString(14920))
            return (ComputeType)ConstantData.GetInt(7);

        if (str == StringResources.GetString(14957))
            return (ComputeType)ConstantData.GetInt(10);

        if (str == StringResources.GetString(14909) || str == StringResources.GetString(15713))
            return ComputeType.Count;

        return null;
    }
}
