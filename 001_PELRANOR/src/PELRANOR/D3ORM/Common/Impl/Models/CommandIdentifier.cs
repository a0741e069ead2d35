/*
 * Builds a brace-wrapped text key for a command from an entity path and several identifier parts.
 */
#nullable enable
using PELRANOR.D3ORM.Common.Extensions;

namespace PELRANOR.D3ORM.Common.Impl.Models;
public struct CommandIdentifier
{
    public string? AnyContextFullEntityPathNotRooted { readonly get; set; }

    /// <summary>
    /// Path truth!
    /// </summary>
    public string FullEntityPath
    {
        get => AnyContextFullEntityPathNotRooted.RemoveFirstToken('.') ?? string.Empty;
    }
    public string? ParentIdefClmnId { readonly get; set; }
    public string? PropIdef { readonly get; set; }
    public string? ManyToOneParentPropId { readonly get; set; }

    public override string ToString()
    {
        // Returns empty when PropIdef is blank. Otherwise FullEntityPath "A.B", ParentIdefClmnId
        // "x", PropIdef "y" and no many-to-one id give "{A.Bxy}", and a many-to-one id "m" adds
        // ".m" before the closing brace.
        return PropIdef.IsNullOrWhiteSpace() ? string.Empty : $"{{{FullEntityPath}{ParentIdefClmnId ?? string.Empty}{PropIdef ?? string.Empty}{(ManyToOneParentPropId.IsNullOrWhiteSpace() ? string.Empty : $".{ManyToOneParentPropId}")}}}";
    }
}
