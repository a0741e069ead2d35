/*
 * Declares what a database context gives the rest of the ORM: entity mappings by CLR type, naming
 * formats for id properties, DTOs and dates, and the value conversion, name quoting, parameter
 * naming, last-inserted-id query and connection creation of one database.
 */
using System.Data;
using System.Reflection;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common
{
    /// <summary>
    /// A database context: the entity mappings and the naming rules of one database; implemented by
    /// <see cref="D3BaseContext"/>.
    /// </summary>
    public interface ID3Context
    {
        Dictionary<Type, EntityMapping> EntityMappings { get; }
        string EntityIdPropFormat { get; }
        string DateFormat { get; }
        List<string> OtherModelNamespaces { get; }
        bool UseAutoIncrement { get; }
        object ConvertsDbValue(object value, Type propertyType);
        string GetDbNameQuoted(string name);
        PropertyInfo GetEntityIdProp<TEntity>();
        string GetEntityName<TEntity>();
        string GetEntityNameFromDTO(string dto);
        /// <summary>
        /// ContextTests expects null, not an exception, when the name does not fit the id property
        /// format.
        /// </summary>
        string TryGetEntityNameFromIdProp(string propName);
        string GetIdPropName(string entityName);
        string GetLastInsertedRowIdCommandText(string entityName);
        string GetParameterName(string propName);
        IDbConnection CreateAnonymousConnection(Type connectionType, string connectionString);
    }
}
