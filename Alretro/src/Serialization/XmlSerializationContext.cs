/*
 * Caches one XmlTypeSerializer per Type: the first request for a type creates it, and later
 * requests return that same instance.
 */
using System;
using System.Collections.Generic;

namespace Alretro.Serialization
{
    public sealed class XmlSerializationContext
    {
        private Dictionary<Type, XmlTypeSerializer> typesSerializers;

        public XmlSerializationContext()
        {
            typesSerializers = new Dictionary<Type, XmlTypeSerializer>();
        }

        public XmlTypeSerializer GetTypeSerializer(Type type)
        {
            // A null type throws ArgumentNullException from the dictionary.
            if(!typesSerializers.ContainsKey(type))
            {
                typesSerializers[type] = new XmlTypeSerializer(type);
            }
            return typesSerializers[type];
        }
    }
}
