/*
 * Holds one column's settings for a cross-column query: property, computation, sort direction,
 * null placement, alias, join, secondary, condition, target and source parts with their operators,
 * and an optional comparison value. The short constructor sets only the basic column fields and
 * nulls every join and operator part. The full constructor takes all of them. Ordering between
 * specs, and against plain numbers, goes through GetHashCode, whose sign depends on IsReversed.
 */
#nullable enable
using System;
using System.Reflection;
using PELRANOR.D3ORM.Common.Abstract;

internal struct CrossColumnSpec : IComparable
{
    public PropertyInfo? Property { get; set; }

    public ComputeType Compute { get; set; }

    public bool IsAscending { get; set; }

    public bool IsNullsFirst { get; set; }

    public bool IsReversed { get; set; }

    public string? Alias { get; set; }

    public CrossColumnOp? LeftOp { get; set; }

    public PropertyInfo? JoinProperty { get; set; }

    public bool IsOuter { get; set; }

    public CrossColumnOp? RightOp { get; set; }

    public PropertyInfo? RightProperty { get; set; }

    public PropertyInfo? ParentProperty { get; set; }

    public PropertyInfo? SecondaryProperty { get; set; }

    public CrossColumnOp? SecondaryOp { get; set; }

    public PropertyInfo? ConditionProperty { get; set; }

    public PropertyInfo? TargetProperty { get; set; }

    public PropertyInfo? SourceProperty { get; set; }

    public CrossColumnOp? SourceOp { get; set; }

    public IComparable? Value { get; set; }

    public CrossColumnSpec(PropertyInfo? property,
        ComputeType compute,
        bool isAscending,
        bool isReversed
    )
    {
        Property = property;
        Compute = compute;
        IsAscending = isAscending;
        // Null placement and the outer flag are not parameters here. Both come from
        // ConstantData.GetInt compared against zero.
        IsNullsFirst = ConstantData.GetInt(1) != 0;
        IsReversed = isReversed;
        Alias = null;
        LeftOp = null;
        JoinProperty = null;
        IsOuter = ConstantData.GetInt(1) != 0;
        RightOp = null;
        RightProperty = null;
        ParentProperty = null;
        SecondaryProperty = null;
        SecondaryOp = null;
        ConditionProperty = null;
        TargetProperty = null;
        SourceProperty = null;
        SourceOp = null;

        // Value stays null, so a spec built this way carries no comparison value.
        Value = null;
    }

    public CrossColumnSpec(string? alias,
        PropertyInfo? property,
        ComputeType compute,
        bool isAscending,
        CrossColumnOp? leftOp,
        PropertyInfo? joinProperty,
        PropertyInfo? rightProperty,
        PropertyInfo? parentProperty,
        bool isOuter,
        CrossColumnOp? rightOp,
        PropertyInfo? secondaryProperty,
        CrossColumnOp? secondaryOp,
        PropertyInfo? conditionProperty,
        PropertyInfo? targetProperty,
        PropertyInfo? sourceProperty,
        CrossColumnOp? sourceOp,
        IComparable? value
    )
    {
        Alias = alias;
        Property = property;
        Compute = compute;
        IsAscending = isAscending;
        // Unlike the short constructor, this one does not take IsReversed from the caller. It
        // reads it from ConstantData, as it does IsNullsFirst.
        IsNullsFirst = ConstantData.GetInt(0) != 0;
        IsReversed = ConstantData.GetInt(1) != 0;
        LeftOp = leftOp;
        JoinProperty = joinProperty;
        RightProperty = rightProperty;
        ParentProperty = parentProperty;
        IsOuter = isOuter;
        RightOp = rightOp;
        SecondaryProperty = secondaryProperty;
        SecondaryOp = secondaryOp;
        ConditionProperty = conditionProperty;
        TargetProperty = targetProperty;
        SourceProperty = sourceProperty;
        SourceOp = sourceOp;
        Value = value;
    }

    /// <summary>
    /// Another spec is compared by its hash; any other argument must convert to Int32, because
    /// Convert.ToInt32 throws for types it cannot convert.
    /// </summary>
    public int CompareTo(object? obj)
    {
        var hashCode = GetHashCode();
        // A null argument stays a null int?, which boxes to null. Int32.CompareTo ranks any int
        // above null, so the result is 1.
        int? other = obj == null ? null : obj is CrossColumnSpec spec ? spec.GetHashCode() : Convert.ToInt32(obj);
        return hashCode.CompareTo(other);
    }

    public override int GetHashCode()
    {
        // ValueType.GetHashCode builds this hash from the struct's field values.
        var hashCode = base.GetHashCode();
        var limit = ConstantData.GetInt(1);
        // Without IsReversed, hashes below limit are negated and the rest are kept. IsReversed
        // swaps that rule, so a hash of 7 at or above limit returns 7 normally and -7 when
        // reversed.
        return IsReversed ? hashCode >= limit ? hashCode * -1 : hashCode : hashCode >= limit ? hashCode : hashCode * -1;
    }
}
