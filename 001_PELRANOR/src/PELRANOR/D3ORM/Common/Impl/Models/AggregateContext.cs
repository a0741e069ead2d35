/*
 * Holds one node of a query's context tree, keyed by an underscore-separated tree key, along with
 * its entity mapping, local paths, aliases and join flags. Depth and parent key are computed
 * lazily from TreeKey and reset whenever TreeKey is set. EntityLocalPathAliasRegex exists only
 * after SetAllLocalPaths has seen both paths.
 */
#nullable enable
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELRANOR.D3ORM.Common.Impl.Models;
public class AggregateContext : ITreeKeyItem
{
    private string _treeKey = string.Empty;
    private int _treeKeyLength;

    /// <summary>
    /// Contexts items tree / mapping.Path.Join("_").
    /// </summary>
    public string TreeKey
    {
        get => _treeKey;
        // Clearing both caches keeps TreeKeyLength and ParentTreeKey in step with the new key.
        set
        {
            _treeKey = value;
            _parentTreeKey = null;
            _treeKeyLength = default;
        }
    }
    internal int TreeKeyLength
    {
        get
        {
            // Zero doubles as "not yet computed", so a key with no underscores is recounted on
            // every read; "a_b_c" gives 2.
            if (_treeKeyLength == default)
            {
                _treeKeyLength = TreeKey.Count(x => x == '_');
            }

            return _treeKeyLength;
        }
    }
    public int ChildrenCount { get; set; }
    private string? _parentTreeKey;
    public string? ParentTreeKey
    {
        get
        {
            // Cached once the result is non-null; a null result is recomputed on the next read.
            if (_parentTreeKey == null)
            {
                _parentTreeKey = TreeKey.RemoveLastToken('_');
            }

            return _parentTreeKey;
        }
    }

    internal string? AliasLocalPath { get; set; }

    private int _commandIndex;
    public int CommandIndex
    {
        get => _commandIndex;
        set
        {
            if (_commandIndex == value) return;
            _commandIndex = value;
        }
    }

    public EntityMapping? EntityMapping { get; set; }
    public string? EntityLocalPath { get; private set; }
    public Regex? EntityLocalPathAliasRegex { get; private set; }
    internal string? DtoLocalPath { get; private set; }
    internal string? JoinAlias { get; set; }
    internal string? TableAlias { get; set; } = string.Empty;
    public bool Ignored { get; set; }

    private bool? _oneToMany;
    public bool OneToMany
    {
        get
        {
            // Without an override from SetOneToManyOverride, the value comes from Property's type
            // on every read and is never cached, so Property must be set first.
            if (_oneToMany == null)
            {
                Type? type = Property!.PropertyType;
                if (type == null)
                {
                    return false;
                }

                return type.IsEnumerable();
            }

            return _oneToMany.Value;
        }
    }

    public MyPropertyInfo? Property { get; set; }
    public string JoinPrefix { get; internal set; } = string.Empty;
    public bool HasDuplicity { get; set; }
    public bool SQLForceInnerJoin { get; set; }
    public bool SQLForceLeftJoin { get; set; }
    public uint PushDownInJoinContextUnsafe { get; set; }
    public string? OneToManyReverseFkProp { get; set; }
    internal void SetOneToManyOverride(bool oneToMany) => _oneToMany = oneToMany;
    internal void SetEntityLocalPath(string entityLocalPath) => EntityLocalPath = entityLocalPath;

    /// <summary>
    /// Sets both pathes for the builder to work comfortably with
    /// </summary>
    public void SetAllLocalPaths(string? entityLocalPath, string? dtoLocalPath)
    {
        // The DTO path is always replaced, even by null, while a null entity path keeps the
        // earlier one.
        DtoLocalPath = dtoLocalPath;

        if (entityLocalPath is not null)
        {
            EntityLocalPath = entityLocalPath;
        }

        // If either path is null, the previous regex is left unchanged.
        if (EntityLocalPath is not null && DtoLocalPath is not null)
        {
            // Matches the entity path only after whitespace, the start, a dot or a parenthesis,
            // and only up to a word boundary; dots and parentheses are escaped so they match
            // literally.
            EntityLocalPathAliasRegex = new Regex($"(?<=\\s|^|\\.|\\(|\\)){EntityLocalPath.Replace("'", "''").Replace(".", "\\.").Replace("(", "\\(").Replace(")", "\\)")}\\b");
        }
    }

    /// <summary>
    /// Just some central readable format to find all the frequent information.
    /// </summary>
    public override string ToString() => $"TreeKey: {TreeKey}, Path: {EntityLocalPath}";
}
