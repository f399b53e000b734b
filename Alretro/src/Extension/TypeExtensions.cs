using System;
using System.Reflection;

namespace Alretro.Extension
{
    public static class TypeExtensions
    {
        public static bool IsNullable(this Type type)
        {
            // Every reference type counts as nullable; among value types only Nullable<T> does.
            if (!type.GetTypeInfo().IsValueType)
                return true; // ref-type
            if (Nullable.GetUnderlyingType(type) != null)
                return true; // Nullable<T>
            return false; // value-type
        }

        /// <summary>
        /// Checks whether current Type is a child of specified type.
        /// </summary>
        /// <param name="ext">Current type.</param>
        /// <param name="type">Type we want to check.</param>
        /// <returns>True if ext is a child of type, false otherwise.</returns>
        public static bool IsChildTypeOf(this Type ext, Type type)
        {
            // True also when both types are the same or ext implements the interface type.
            return type.GetTypeInfo().IsAssignableFrom(ext.GetTypeInfo());
        }
        /// <summary>
        /// Checks whether current Type is a parent of specified type.
        /// </summary>
        /// <param name="ext">Current type.</param>
        /// <param name="type">Type we want to check.</param>
        /// <returns>True if ext is a parent of type, false otherwise.</returns>
        public static bool IsParentTypeOf(this Type ext, Type type)
        {
            return ext.GetTypeInfo().IsAssignableFrom(type.GetTypeInfo());
        }
    }
}
