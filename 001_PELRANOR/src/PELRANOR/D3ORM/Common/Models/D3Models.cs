/*
 * Holds the data that carries generated SQL and mapping information between query-building steps.
 * D3SQLAdapter keeps the SQL text in two pieces, the main query and a skip/take tail, together
 * with the parameters keyed by int and the column lists for each piece. EntityMapping ties an
 * entity to its table and resolves its primary key lazily from its Props dictionary. The nested
 * Metadata types describe filter criteria grouped into nodes and branches, column descriptors,
 * call arguments and batches of arguments; D3SQLAdapter holds a root batch and a direct batch of
 * these.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using System.Linq.Expressions;
namespace PELRANOR.D3ORM.Common.Models
{
    public class D3SQLAdapter
    {
        public D3SQLAdapter()
        {
            Parameters = new Dictionary<int, object>();
        }
        /// <summary>
        /// Keeps the caller's dictionary instance instead of creating one, so the caller and the
        /// adapter see each other's later parameter additions.
        /// </summary>
        internal D3SQLAdapter(
D3CoreSpecification specification, IDictionary<int, object> parameters)
        {

            // The entity type comes from the specification, with a flag argument that is true when
            // ConstantData.GetInt(1) is nonzero.
            EntityType = specification.ResolveType(ConstantData.GetInt(1) != 0);
            Parameters = parameters;
        }
        internal Type EntityType { get; set; }
        internal string MainSql { get; set; }
        internal string SkipTakeSql { get; set; }
        /// <summary>
        /// String concatenation treats null as empty, so when only MainSql is set, for example
        /// "SELECT a FROM t", FullSQL returns just "SELECT a FROM t".
        /// </summary>
        public string FullSQL => MainSql + SkipTakeSql;
        public IDictionary<int, object> Parameters { get; internal set; } = new Dictionary<int, object>();
        public PropertyInfo InverseRootCollectionProperty { get; set; }
        public PropertyInfo InverseRootDirectProperty { get; set; }
        internal List<string> SkipAndTakeColumns { get; set; } = new List<string>();
        internal List<string> MainSqlColumns { get; set; } = new List<string>();
        /// <summary>
        /// Returns the list instance itself rather than a copy, so callers that add to it change
        /// the adapter's skip/take columns.
        /// </summary>
        public List<string> AsIdentifiersSkipAndTake
        {
            get
            {
                return SkipAndTakeColumns;
            }
        }
        /// <summary>
        /// Like AsIdentifiersSkipAndTake, this exposes the live MainSqlColumns list.
        /// </summary>
        public List<string> AsIdentifiersMainSQL
        {
            get
            {
                return MainSqlColumns;
            }
        }
        internal Metadata.ParameterBatch RootBatch { get; set; }
        internal Metadata.ParameterBatch DirectBatch { get; set; }
    }
}
namespace PELRANOR.D3ORM.Common.Models
{
    public class EntityMapping
    {
        public string Entity { get; set; }
        public string Table { get; set; }
        public string PrimaryKeyPropName { get; set; }
        string primaryKeyColumnName;
        /// <summary>
        /// On first read this looks up Props by PrimaryKeyPropName and caches the column name. It
        /// throws if that name is null or missing from Props, and the cached value stays the same
        /// even if Props or PrimaryKeyPropName change later.
        /// </summary>
        public string PrimaryKeyColumnName
        {
            get
            {
                if (primaryKeyColumnName == null)
                {
                    primaryKeyColumnName = Props[PrimaryKeyPropName].DbColumn;
                }
                return primaryKeyColumnName;
            }
        }
        PropertyInfo primaryKeyProp;
        /// <summary>
        /// Uses the same lazy lookup as PrimaryKeyColumnName, so Props must already contain the
        /// primary key entry before the first read.
        /// </summary>
        public PropertyInfo PrimaryKeyProp
        {
            get
            {
                if (primaryKeyProp == null)
                {
                    primaryKeyProp = Props[PrimaryKeyPropName].PropertyInfo;
                }
                return primaryKeyProp;
            }
        }
        PropertyMapping primaryKeyPropertyMapping;
        public PropertyMapping PrimaryKeyPropertyMapping
        {
            get
            {
                if (primaryKeyPropertyMapping == null)
                {
                    primaryKeyPropertyMapping = Props[PrimaryKeyPropName];
                }
                return primaryKeyPropertyMapping;
            }
        }
        public Dictionary<string, string> ForeignKeys { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, PropertyMapping> Props { get; set; } = new Dictionary<string, PropertyMapping>();
    }
}
internal class Metadata
{
    /// <summary>
    /// One filter item. ToString needs Column and its ClrType to be set, and it labels the
    /// criterion "PrimaryKey" whenever Value is null.
    /// </summary>
    internal class Criterion
    {
        public int? Index { get; set; }
        public IComparable Key { get; set; }
        public object Value { get; set; }
        public object Fallback { get; set; }
        public TypeDescriptor Column { get; set; }
        public bool IsNegated { get; set; }
        public Dictionary<int, HashSet<IComparable>> ValueSets { get; }
            = new Dictionary<int, HashSet<IComparable>>();
        public override string ToString()
        {
            var typeName = Column.ClrType.Name;
            var fieldEntityProp = Value == null ? "PrimaryKey" : "FieldProp";
            return typeName + ", " + fieldEntityProp;
        }
    }
    /// <summary>
    /// A conjunction level that holds branches of grouped criteria plus direct criteria, both keyed
    /// by int. Id defaults to the boxed int -1 until it is assigned.
    /// </summary>
    internal class QueryNode
    {
        public IComparable Id { get; set; } = -1;
        public Dictionary<int, QueryBranch> Groups { get; } = new Dictionary<int, QueryBranch>();
        public Dictionary<int, Criterion> Items { get; } = new Dictionary<int, Criterion>();
        public override string ToString()
        {
            return $"ConjunctionClassifier:{Id}, groups count :{Groups.Count}";
        }
    }
    internal class QueryBranch
    {
        /// <summary>
        /// Entries are keyed by IComparable, so keys of different runtime types count as distinct
        /// entries even when their values look equal.
        /// </summary>
        public Dictionary<IComparable, Criterion> Entries { get; }
            = new Dictionary<IComparable, Criterion>();
        public override string ToString()
        {
            return $"D3GroupTerms, nodes count :{Entries.Count}";
        }
    }
    internal class TypeDescriptor
    {
        private string alias;
        public virtual Type ClrType { get; set; }
        public PropertyInfo PropertyInfo { get; set; }
        public MethodInfo MethodInfo { get; set; }
        public int? Precision { get; set; }
        public int? Scale { get; set; }
        public int? Length { get; set; }
        public string Alias
        {
            set
            {
                alias = value;
            }
        }
        public ArgumentSpec Argument { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// Order starts at -1 until a position is assigned.
        /// </summary>
        public int Order { get; set; } = -1;
        public int Depth { get; set; }
        public bool IsKey { get; set; }
        public override string ToString()
        {
            return ClrType.Name ?? string.Empty;
        }
    }
    internal class ArgumentSpec
    {
        private Type elementType;
        private string suffix;
        public string Name { get; set; }
        public string Alias { get; set; }
        public Type ElementType
        {
            set
            {
                elementType = value;
            }
        }
        public string Expression { get; set; }
        public string Suffix
        {
            set
            {
                suffix = value;
            }
        }
    }
    internal class SqlFragment
    {
        public string Text { get; set; }
        public List<string> Parts { get; set; }
    }
    /// <summary>
    /// A set of arguments plus a lookup of column descriptors keyed by int. D3SQLAdapter uses two
    /// of these, RootBatch and DirectBatch.
    /// </summary>
    internal class ParameterBatch
    {
        public bool IsPaged { get; set; }
        public int? Offset { get; set; }
        public List<ArgumentSpec> Arguments { get; set; } = new List<ArgumentSpec>();
        public Dictionary<int, TypeDescriptor> Lookup { get; internal set; } = new Dictionary<int, TypeDescriptor>();
    }
}
