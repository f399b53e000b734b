/*
 * Extends SerializeAttribute with a name string for a field or property; the constructor sets it,
 * Name can change it later, and null is accepted unchecked.
 */
using System;

namespace Alretro.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializationNameAttribute : SerializeAttribute
    {
        private string name;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public SerializationNameAttribute(string name)
        {
            this.name = name;
        }
    }
}
