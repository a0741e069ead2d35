/*
 * Maps one entity property to a database column together with its parent table and entity names.
 * Every flag defaults to false.
 */
using System.Reflection;

namespace PELRANOR.D3ORM.Common.Models
{
    public class PropertyMapping
    {
        public PropertyMapping() { }
        public string ParentTableName { get; set; }
        public string ParentEntityName { get; set; }
        public string Property { get; set; }
        public string DbColumn { get; set; }
        public bool IsPrimaryKey { get; set; } = false;
        public bool IsNullable { get; set; } = false;
        public bool IsEnumerable { get; set; } = false;
        public bool IsComplexType { get; set; } = false;
        /// <summary>
        /// EntityMapping.PrimaryKeyProp returns this value for the mapping named by
        /// PrimaryKeyPropName.
        /// </summary>
        public PropertyInfo PropertyInfo { get; set; }
    }
}
