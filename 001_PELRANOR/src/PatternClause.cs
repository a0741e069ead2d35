/*
 * Holds a pattern string, its owner, parent clause, join and entity contexts and a negation flag,
 * and counts the pattern's percent signs, caching the count until the pattern changes.
 */
using PELRANOR.D3ORM.Common.Impl.Models;
using System;
using System.Linq;

internal class PatternClause : ICloneable
{
    private int? _percentCount = null;
    private string _pattern = string.Empty;

    public string Pattern
    {
        get => _pattern;
        set
        {
            // Clearing the cached count here makes the next PercentCount read count the new
            // pattern.
            _pattern = value;
            _percentCount = null;
        }
    }

    /// <summary>
    /// Counted once and then cached; for example, "%ab%" gives 2.
    /// </summary>
    internal int PercentCount => _percentCount ??= _pattern.Count(c => c == '%');
    public ContextNode Owner { get; set; }
    public PatternClause Parent { get; set; }
    public AggregateContext JoinContext { get; set; }
    public AggregateContext EntityContext { get; set; }
    public bool IsNegated { get; set; }

    public object Clone()
    {
        // The copy shares the same owner, parent and context objects; its count cache starts empty
        // and is rebuilt on first read.
        return new PatternClause
        {
            Pattern = Pattern,
            Owner = Owner,
            Parent = Parent,
            JoinContext = JoinContext,
            EntityContext = EntityContext,
            IsNegated = IsNegated
        };
    }

    public override string ToString()
    {
        // Reads JoinContext and its EntityMapping, so both must be set before this is called.
        return $"<{JoinContext.JoinPrefix}>{JoinContext.EntityMapping.Entity}";
    }
}
