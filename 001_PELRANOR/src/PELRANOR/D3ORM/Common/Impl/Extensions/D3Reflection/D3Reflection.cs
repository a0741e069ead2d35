using System.Reflection;

namespace PELRANOR.D3ORM.Common.Impl.Extensions.D3Reflection
{
    /// <summary>
    /// Reflection helpers for entity persistence.
    /// </summary>
    internal static class D3ReflectionExtensions
    {
        /// <summary>
        /// The entity name of the type, which is its class name (as D3BaseContext.GetEntityName).
        /// </summary>
        internal static string? GetTableName(this Type type) => type.Name;

        /// <summary>
        /// Null when the type has no public property of that name.
        /// </summary>
        internal static PropertyInfo? GetIdProp(this Type type, string idPropName) => type.GetProperty(idPropName);

        internal static object? GetSqlValue(this PropertyInfo prop, object? item) => prop.GetValue(item);

        internal static void SetSqlValue(this PropertyInfo prop, object? item, object? value) => prop.SetValue(item, value);
    }
}
