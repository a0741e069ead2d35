#nullable enable

using PELRANOR.D3ORM.Common.Extensions;
using System;
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl.Models;
public abstract class ContextBaseItem : BranchStructureItem
{
    public string? RelatedAggTreeKey { get; set; }
    public string? NewRelatedAggTreeKey { get; set; }
    public string? FinalDbColumnNameTemp { get; set; }

    private PropertyInfo? _property;

    /// <summary>
    /// Member reflection on owner type or on mapped entity type directly.
    /// </summary>
    public PropertyInfo? Property
    {
        get => _property;
        set
        {
            _property = value;
            // The temporary column name and the resolved type belong to the previous property, so
            // they are cleared.
            FinalDbColumnNameTemp = null;
            _propertyType = null;
        }
    }

    private Type? _propertyType;
    internal Type PropertyClrType
    {
        get
        {
            // Resolved on the first read after Property is set. Falls back to object when no
            // property is set.
            if (_propertyType is null)
            {
                _propertyType = Property?.GetEntityType() ?? typeof(object);
            }

            return _propertyType;
        }
    }

    protected ContextBaseItem() { }
}
