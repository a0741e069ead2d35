/*
 * Turns entity property and DTO names into database names. GetDbName first consults the
 * ExceptionalDbColumnNames overrides. It then spots id properties through
 * TryGetEntityNameFromIdProp and IsEntityIdProp and formats them with DbIdColumnFormat. All other
 * names go to the derived class's GetDbNameInner, and QuoteName wraps the result in IdefStart and
 * IdefEnd. The remaining methods pull entity names out of DTO names with the regexes that
 * DtoPatternFormat builds, convert database values and create connections.
 */
using PELRANOR.D3ORM.Common.Extensions;
using System.Data;
using System.Text.RegularExpressions;

namespace PELRANOR.D3ORM.Common
{
    public partial class D3BaseContext
    {
        #region Db
        public string GetDbNameQuoted(string name) => this.QuoteName(name);

        internal string QuoteName(string name) => name is null ? null : IdefStart + GetDbName(name) + IdefEnd;

        /// <summary>
        /// <paramref name="name"/> is a 'name.'
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetDbName(string name)
        {

            if (ExceptionalDbColumnNames.Count > 0 && ExceptionalDbColumnNames.TryGetValue(name, out string result)) { return result; }
            string entityName = TryGetEntityNameFromIdProp(name);
            // With "{0}Id", "OrderId" becomes "Order", whose db name fills DbIdColumnFormat; a
            // bare "Id" passes an empty entity name to GetDbNameInner.
            return entityName is null ? GetDbNameInner(name) : string.Format(DbIdColumnFormat, GetDbNameInner(entityName));
        }
        #endregion
        #region TypeName

        public string GetEntityNameFromDTO(string dto)
        {
            if (DtoPatternRegex.IsMatch(dto))
            {
                // The entity name starts after a prefix match, or at 0, and ends where the suffix
                // match begins, or at the end: with "{0}DTO", "OrderDTO" gives start 0 and length
                // 5, so "Order".
                int startIndex = DtoPatternPrefixRegex?.Match(dto) is Match startMatch && startMatch.Success ? startMatch.Index + startMatch.Length : 0;
                int length = DtoPatternSufixRegex?.Match(dto) is Match endMatch && endMatch.Success ? endMatch.Index - startIndex : dto.Length - startIndex;
                // With "Get{0}", "Getorder" has start 3 and a lowercase 'o', so the whole name,
                // prefix included, is returned.
                if (startIndex > 0 && char.IsLower(dto[startIndex]))
                {
                    return dto[..(length + startIndex)];
                }
                return dto.Substring(startIndex, length);
            }

            return null;
        }

        #endregion

        #region Entity,Property,Table

        /// <summary>
        /// Get name of id property by <paramref name="entityName"/>.</br>
        /// <br></br>[note]: <paramref name="entityName"/> must have the same model's typeName.
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public string GetIdPropName(string entityName) => string.Format(this.EntityIdPropFormat, entityName);

        /// <summary>
        /// Index 1 and Length - 1 fall just inside the delimiters of a quoted name: "[Order]" with
        /// "x" gives "[xOrder]" as a prefix and "[Orderx]" otherwise.
        /// </summary>
        public virtual string ConcatDbName(string name, string text, bool asPrefix = false) => asPrefix 
                ? name.Insert(1, text)
                : name.Insert(name.Length - 1, text);
        public bool IsEntityIdProp(string propName)
        {
            if (!this.UseEntityIdProperty) {return false; }
            if (this.UseEntityIdProperty)
            {
                // With "{0}Id", "Id" and "OrderId" match while "Identity" does not.
                return string.Equals(propName, this.EntityIdPropPermPart, StringComparison.Ordinal) 
                    ? true 
                    : this.StartsWithEntityIdPermPart 
                        ? propName.StartsWith(this.EntityIdPropPermPart)
                        : propName.EndsWith(this.EntityIdPropPermPart);
            }
            return true;
        }

        /// <summary>
        /// Trả về tên Model từ <paramref name="propName"/>, 
        /// nếu tên không thỏa quy tắc đặt tên trả về null.
        /// </summary>
        /// <param name="propName"></param>
        /// <returns></returns>
        public string TryGetEntityNameFromIdProp(string propName)
        {
            if (IsEntityIdProp(propName))
            {
                // This strips the fixed part, so with "{0}Id", "OrderId" gives "Order". A
                // bare "Id" gives an empty string.
                return this.StartsWithEntityIdPermPart
                    ? propName[EntityIdPropPermPart.Length..]
                    : propName[..^EntityIdPropPermPart.Length];
            }

            return null;
        }

        /// <summary>
        /// Nullable targets are unwrapped first, so a value bound for an int? property is converted
        /// to int.
        /// </summary>
        public virtual object ConvertsDbValue(object value, Type propertyType) => Convert.ChangeType(value, Nullable.GetUnderlyingType(propertyType) ?? propertyType);

        public IDbConnection CreateAnonymousConnection(Type connectionType, string connectionString) =>
            Activator.CreateInstance(connectionType, connectionString) is not IDbConnection connection
                ? throw ExceptionFactory.CreateTypeFailedException(connectionType)
                : connection;
        #endregion

        public string GetParameterName(string propName) => $"{ParameterPrefix}{propName}";
    }
}
