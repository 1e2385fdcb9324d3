/*
 * Returns the first attribute of type T placed on an enum member, or null when that member has
 * none.
 */
using System;

namespace RenneZa.Device.Common;

public static class AttributeExtensions
{
    public static T? GetAttribute<T>(this Enum enumVal) where T : Attribute
    {
        // The value must be a single named member. For an undefined or combined value GetMember
        // finds no match, and [0] throws.
        object[] attributes = enumVal.GetType().GetMember(enumVal.ToString())[0].GetCustomAttributes(typeof(T), false);
        return (attributes.Length > 0) ? (T)attributes[0] : null;
    }
}
