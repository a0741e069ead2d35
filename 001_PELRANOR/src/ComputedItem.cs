/*
 * Holds an item's ordinal, label, rank, flags and optional category, and turns the category into a
 * shortcut text.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Impl.Models;
using PELRANOR.D3ORM.Common.Models;

internal class ComputedItem : ContextBaseItem
{
    public uint Ordinal { get; set; }
    internal string Label { get; set; }
    internal int Rank { get; set; }
    public CrossColumnSpec? Category { get; set; }

    public string ShortcutText
    {
        get
        {
            // There is no shortcut without a category or when its compute type is NONE.
            if (!Category.HasValue || Category.Value.Compute == ComputeType.NONE)
            {
                return null;
            }

            // A category alias, when set, takes the place of the compute type's own shortcut.
            return Category.Value.Alias ?? ComputeTypeExt.Shortcut(Category.Value.Compute);
        }
    }

    public bool IsRequired { get; set; }
    public bool IsHidden { get; set; }
}
