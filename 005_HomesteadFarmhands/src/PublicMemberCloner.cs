/*
 * Copies an object's public writable properties and public fields into a new instance, so that a
 * game data entry can serve as a template without sharing the original object.
 */
using System.Reflection;

namespace HomesteadFarmhands;

internal static class PublicMemberCloner
{
    public static T ShallowClone<T>(T source) where T : new()
    {
        T clone = new();
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                property.SetValue(clone, property.GetValue(source));
        }
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!field.IsInitOnly)
                field.SetValue(clone, field.GetValue(source));
        }
        return clone;
    }
}
