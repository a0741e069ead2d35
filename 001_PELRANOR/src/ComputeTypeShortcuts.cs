/*
 * Builds, once when the class is first used, a reflected static property lookup on this class and
 * the set of shortcut strings of every ComputeType value.
 */
using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;

internal static class ComputeTypeShortcuts
{
    private static readonly PropertyInfo noPropertyInfo = typeof(ComputeTypeShortcuts).GetProperty("PROPERTY_NAME", BindingFlags.Public | BindingFlags.Static);

    private static readonly HashSet<string> shortcuts = Enum.GetValues<ComputeType>().Select(computeType => computeType.Shortcut()).ToHashSet();

    public static PropertyInfo NoPropertyInfo => noPropertyInfo;
}
