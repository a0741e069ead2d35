/*
 * Copies an object graph into a new DTO instance by reflection, checking for collections first,
 * then string-keyed dictionaries, then plain objects. Scalars, strings and byte arrays are
 * converted and assigned, while other reference properties recurse. A stack of name sets travels
 * through the recursion: each navigation pushes a copy of its parent's set plus its own name and
 * pops it afterwards. Any navigation whose name is already in the set is left at its default, so a
 * nested property that repeats an ancestor's name, such as Customer inside Customer, is not
 * followed.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json.Serialization;

namespace PELRANOR.D3ORM.Common.Abstract;

public static class DtoExtensions
{
    /// <summary>
    /// Starts the stack with one empty set; a null result, such as from an unmappable collection,
    /// becomes a fresh TDTO.
    /// </summary>
    public static TDTO ToDTO<TDTO>(this object entity) where TDTO : class, new() =>
        ToDTO(entity, typeof(TDTO), new Stack<HashSet<string>>(new[] { new HashSet<string>() })) as TDTO ?? new TDTO();

    private static object? ToDTO(this object objEntity, Type dtoType, Stack<HashSet<string>> navigationPropStack)
    {
        // Collections are rebuilt as the target collection type, or as List of the first generic
        // argument when that type is an interface; non-generic ones or types without Add map to
        // null. Value and string items are copied as they are.
        if (typeof(IEnumerable).IsAssignableFrom(dtoType))
        {
            if (objEntity is IEnumerable enumerable
                && dtoType.GetGenericArguments().FirstOrDefault() is Type itemType
                && dtoType.GetMethod("Add") is MethodInfo methodInfo)
            {
                var list = Activator.CreateInstance(dtoType.IsInterface ? typeof(List<>).MakeGenericType(itemType) : dtoType);
                foreach (var item in enumerable)
                    methodInfo.Invoke(list, new[] { itemType.IsValueType || itemType == typeof(string) ? item : item!.ToDTO(itemType, navigationPropStack) });

                return list;
            }

            return null;
        }

        if (objEntity is IDictionary<string, object?> sourceDictionary)
        {
            var dictProps = dtoType.GetProperties();
            var domainObj = Activator.CreateInstance(dtoType);
            var parentKnownPropNames = navigationPropStack.Peek();
            foreach (var prop in sourceDictionary)
            {
                // Dictionary keys must equal DTO property names exactly, and keys with no matching
                // property are ignored.
                if (dictProps.FirstOrDefault(x => x.Name == prop.Key) is PropertyInfo property)
                {
                    sourceDictionary.TryGetValue(prop.Key, out object? value);
                    SetValue(domainObj, property, value, navigationPropStack, parentKnownPropNames);
                }
            }

            return domainObj;
        }

        var entityProps = objEntity.GetType().GetProperties();
        var dtoProps = dtoType.GetProperties();
        var dtoObj = Activator.CreateInstance(dtoType);
        var parentKnownPropertyNames = navigationPropStack.Peek();

        foreach (var prop in entityProps)
        {
            // Compares only the attribute's simple type name, so any attribute named
            // JsonIgnoreAttribute hides the property, whatever its namespace.
            if (prop.CustomAttributes.Any(x => x.AttributeType.Name == typeof(JsonIgnoreAttribute).Name))
                continue;

            var propInfo = prop.GetDtoProp(objEntity, dtoObj, dtoProps);
            if (propInfo != null)
                SetValue(dtoObj, propInfo, prop.GetValue(objEntity), navigationPropStack, parentKnownPropertyNames);
        }

        return dtoObj;
    }

    /// <summary>
    /// Matches a DTO property by exact name, or after removing every occurrence of the type name
    /// from both sides: entity Customer.CustomerName becomes Name and matches
    /// CustomerDto.CustomerDtoName or CustomerDto.Name.
    /// </summary>
    private static PropertyInfo? GetDtoProp(this PropertyInfo entityPropInfo, object entity, object dtoObj, PropertyInfo[] dtoProps)
    {
        var dtoTypeName = dtoObj.GetType().Name;
        var declaringTypeName = entityPropInfo.DeclaringType?.Name;
        var extractedPropName = entityPropInfo.Name.Replace(declaringTypeName, string.Empty);

        return dtoProps.FirstOrDefault(x => x.Name == entityPropInfo.Name || x.Name.Replace(dtoTypeName, string.Empty) == extractedPropName);
    }

    private static void SetValue(object obj, PropertyInfo prop, object? value, Stack<HashSet<string>> navigationPropStack, HashSet<string> parentKnownPropertyNames)
    {
        // Reference types other than string and byte array are navigations and are mapped
        // recursively.
        if (!prop.PropertyType.IsValueType && prop.PropertyType != typeof(string) && prop.PropertyType != typeof(byte[]))
        {
            if (!parentKnownPropertyNames.Contains(prop.Name))
            {
                // Copies the set so sibling navigations never see each other's names; the pop
                // below restores the parent's set for the next property.
                var knownPropNamesFromChild = new HashSet<string>(parentKnownPropertyNames) { prop.Name };
                navigationPropStack.Push(knownPropNamesFromChild);
                // A null source value assigns null without recursing.
                prop.SetValue(obj, value?.ToDTO(prop.PropertyType, navigationPropStack));
                _ = navigationPropStack.Pop();
            }
        }
        else
        {
            var propType = prop.PropertyType;
            if (Nullable.GetUnderlyingType(propType) is Type underlyingType)
                propType = underlyingType;

            // Converts only when types differ, e.g. a long 5 into an int property, an int into a
            // nullable int via its underlying type, or an int into an enum.
            if (value is IComparable comparable && comparable.GetType() != propType)
                value = propType.IsEnum ? Enum.ToObject(propType, value) : Convert.ChangeType(value, propType);

            // Null values and values already of the target type are assigned unchanged.
            prop.SetValue(obj, value);
        }
    }
}
