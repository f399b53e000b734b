/*
 * Parameterless marker attribute for fields and properties; SerializationNameAttribute extends it.
 */
using System;

namespace Alretro.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializeAttribute : Attribute
    {
        public SerializeAttribute()
        {

        }
    }
}
