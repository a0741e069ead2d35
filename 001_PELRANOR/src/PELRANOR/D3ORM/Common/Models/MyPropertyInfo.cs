/*
 * Describes a property by name, type and declaring type, with an optional underlying-type
 * override. UnderlyingType prefers the override. Without one, it passes PropertyType to
 * D3CommonHelpers.GetEntityUnderlyingType, or DeclaringType when PropertyType is null.
 */
using System;
using System.Reflection;
using PELRANOR.D3ORM.Common.Extensions;

namespace PELRANOR.D3ORM.Common.Models
{
    public class MyPropertyInfo
    {
        public MyPropertyInfo() { }        
        public string Name { get; set; }
        public Type PropertyType { get; set; }
        Type UnderlyingTypeOverride { get; set; }
        public Type UnderlyingType
        {
            get
            {
                return UnderlyingTypeOverride == null
                    ? PropertyType != null
                ? D3CommonHelpers.GetEntityUnderlyingType(PropertyType, out _)
                : D3CommonHelpers.GetEntityUnderlyingType(DeclaringType, out _)
                    : UnderlyingTypeOverride;
            }
        }
        /// <summary>
        /// Once set, this override takes precedence over both PropertyType and DeclaringType;
        /// setting it to null restores the computed type.
        /// </summary>
        internal void SetUnderlyingType(Type type)
        {
            UnderlyingTypeOverride = type;
        }
        public Type DeclaringType { get; set; }
        public PropertyInfo Property { get; set; }
    }
}
