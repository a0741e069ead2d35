/*
 * Stores the naming formats and operators a database-specific context is built with, and derives
 * what later name lookups rely on: the fixed part of the id property format, which end holds the
 * entity placeholder, the join prefixes and the entity namespace.
 */
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Extensions;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common
{
    public abstract partial class D3BaseContext : ID3Context
    {
        public D3BaseContext(Dictionary<Type, EntityMapping> EntityMappings, string EntityIdPropFormat, string DbIdColumnFormat,
            string DtoPatternFormat, string NotEqualOperator, char JoinPrefixChar, string DateFormat, char ParameterPrefix)
        {
            this.EntityMappings = EntityMappings;
            this._notEqualOperator = NotEqualOperator;
            this.DbIdColumnFormat = DbIdColumnFormat;
            this._parameterPrefix = ParameterPrefix;
            // EntityIdPropPermPart is the format with the {0} placeholder removed, so
            // "{0}Id" gives "Id".
            _entityIdPropPermPart = EntityIdPropFormat.Replace(EntityPlaceholder, string.Empty);
            this.DateFormat = DateFormat;
            this.EntityIdPropFormat = EntityIdPropFormat;
            // The placeholder must sit at one end: "{0}Id" sets the flag false, "Id{0}" sets it
            // true, and a format such as "Ent{0}Id" throws.
            if (EntityIdPropFormat.StartsWith(EntityPlaceholder))
            {
                _startsWithEntityIdPermPart = false;
            }
            else if (EntityIdPropFormat.EndsWith(EntityPlaceholder))
            {
                _startsWithEntityIdPermPart = true;
            }
            else
            {
                throw ExceptionFactory.CreateArgumentException(EntityIdPropFormat);
            }
            this.JoinPrefixChar = JoinPrefixChar;
            // With the default '[' and ']' and a JoinPrefixChar of 't', JoinPrefix is "[t]" and
            // InnerJoinPrefix is "ttt]".
            this.JoinPrefix = $"{IdefStart}{JoinPrefixChar}{IdefEnd}";
            this.InnerJoinPrefix = $"{JoinPrefixChar}{JoinPrefixChar}{JoinPrefixChar}{IdefEnd}";
            // An empty mapping dictionary yields a default pair whose key is null, so it throws
            // here; otherwise the namespace comes from the first key alone.
            var entityType = EntityMappings.FirstOrDefault().Key;
            if (entityType?.Namespace is null)
            {
                throw ExceptionFactory.NullKeyException;
            }
            _entitiesNameSpace = entityType.Namespace;
            _useEntityIdProperty = this.EntityIdPropFormat.StartsWith(EntityPlaceholder) || this.EntityIdPropFormat.EndsWith(EntityPlaceholder);
            _innerJoinTableIdefStart = IdefStart + InnerJoinPrefix + ".";
            this.DtoPatternFormat = DtoPatternFormat;
        }
    }
}
