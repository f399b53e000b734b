/*
 * Marker attribute with no data, allowed on fields, properties, classes and structs; its meaning
 * lies with the code that reads it.
 */
using System;

namespace Alretro.Serialization
{
    [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property|AttributeTargets.Class|AttributeTargets.Struct)]
    public sealed class NotSerializeAttribute : Attribute
    {
        public NotSerializeAttribute()
        {

        }
    }
}
