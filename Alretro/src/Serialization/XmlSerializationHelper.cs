/*
 * Wraps XmlSerializer with a per-instance cache holding one serializer per type, so repeated calls
 * for a type reuse the same object. The Serialize and Deserialize overloads pick the serializer by
 * the generic argument, or by a runtime type in the Object overload and the typed Deserialize. The
 * attribute and element helpers build on them to write a value as an invariant-culture attribute
 * string, as the content of a named wrapper element, or as a wrapper that records the value's
 * assembly-qualified type in a __type__ attribute. ReadGenericElement reads that attribute back to
 * choose the serializer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Alretro.Serialization
{
    public sealed class XmlSerializationHelper
    {
        // https://stackoverflow.com/questions/3713985/preventing-xmlserializer-memory-leaks
        public XmlSerializationHelper()
        {
            typesSerializers = new Dictionary<Type, XmlSerializer>();
        }

        /// <summary>
        /// Keyed by the exact type; a derived type gets its own entry.
        /// </summary>
        private Dictionary<Type, XmlSerializer> typesSerializers = null;

        /// <summary>
        /// Builds a serializer the first time a type is asked for and returns that same instance
        /// afterwards.
        /// </summary>
        private XmlSerializer GetSerializer(Type t)
        {
            XmlSerializer xs = null;
            if (!typesSerializers.ContainsKey(t))
            {
                xs = new XmlSerializer(t); // since XmlSerializer(Type) will cache serializer assemblies
                typesSerializers[t] = xs;
            }
            else
                xs = typesSerializers[t];

            return xs;
        }

        #region Serialization

        /// <summary>
        /// Uses the runtime type of item, so a derived instance is written with its own members;
        /// item must not be null.
        /// </summary>
        public void Serialize(XmlWriter xmlWriter, Object item)
        {
            var xs = GetSerializer(item.GetType());

            xs.Serialize(xmlWriter, item);
        }

        /// <summary>
        /// Chooses the serializer by T, not by the runtime type of item.
        /// </summary>
        public void Serialize<T>(Stream stream, T item)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(stream, item);
        }

        public void Serialize<T>(XmlWriter xmlWriter, T item)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(xmlWriter, item);
        }

        public void Serialize<T>(TextWriter textWriter, T item)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(textWriter, item);
        }

        public void Serialize<T>(XmlWriter xmlWriter, T item, XmlSerializerNamespaces namespaces)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(xmlWriter, item, namespaces);
        }

        public void Serialize<T>(Stream stream, T item, XmlSerializerNamespaces namespaces)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(stream, item, namespaces);
        }

        public void Serialize<T>(TextWriter textWriter, T item, XmlSerializerNamespaces namespaces)
        {
            var xs = GetSerializer(typeof(T));

            xs.Serialize(textWriter, item, namespaces);
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// Reads with the serializer for type and casts the result to T, so type must be T or
        /// assignable to it.
        /// </summary>
        public T Deserialize<T>(XmlReader xmlReader, Type type)
        {
            var xs = GetSerializer(type);
            return (T)xs.Deserialize(xmlReader);
        }

        public T Deserialize<T>(TextReader textReader)
        {
            var xs = GetSerializer(typeof(T));
            return (T)xs.Deserialize(textReader);
        }
        
        public T Deserialize<T>(XmlReader xmlReader)
        {
            var xs = GetSerializer(typeof(T));
            return (T)xs.Deserialize(xmlReader);
        }

        public T Deserialize<T>(Stream stream)
        {
            var xs = GetSerializer(typeof(T));
            return (T)xs.Deserialize(stream);
        }
 

        #endregion

        #region Writing

        /// <summary>
        /// Prefers the value's own ITypeSerializable&lt;String&gt; output. Otherwise it converts
        /// with the invariant culture, so 1.5 becomes "1.5" rather than "1,5" under a comma-decimal
        /// culture, and falls back to ToString if the conversion throws.
        /// </summary>
        private String  GetStringValue<T>(T value)
        {
            String stringValue = null;
            var serializable = value as ITypeSerializable<String>;
            if (serializable != null)
                serializable.Serialize(out stringValue);
            else
            {
                try
                {
                    stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    stringValue = value.ToString();
                }
            }
            return stringValue;
        }

        public void WriteAttribute<T>(XmlWriter writer, String name, T value)
        {
            String stringValue = GetStringValue(value);

            writer.WriteAttributeString( name, stringValue);
        }

        /// <summary>
        /// Serialize(writer, value) binds to the generic overload here, so the content is written
        /// with T's serializer and must be read back with the same T.
        /// </summary>
        public void WriteCastedElement<T>(XmlWriter writer, String name, T value)
        {
            writer.WriteStartElement(name);
            Serialize(writer, value);
            writer.WriteEndElement();
        }

        public void WriteGenericElement(XmlWriter writer, String name, Object value)
        {
            Type t = value.GetType();

            writer.WriteStartElement(name);
            // With an Object argument, the Serialize call below binds to the non-generic overload,
            // so the runtime type that is recorded here is also the one used for writing.
            writer.WriteAttributeString("__type__", t.AssemblyQualifiedName);
            this.Serialize(writer, value);
            writer.WriteEndElement();
        }

        #endregion

        #region Reading

        /// <summary>
        /// A missing attribute yields null, which ChangeType returns as null for reference types
        /// and rejects for value types.
        /// </summary>
        public T ReadAttribute<T>(XmlReader reader, String name)
        {
            String attributeValue = reader.GetAttribute(name);
            return (T)Convert.ChangeType(attributeValue, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reader must be on the &lt;name&gt; start element; the inner content is read with T's
        /// serializer before the end tag.
        /// </summary>
        public T ReadCastedElement<T>(XmlReader reader, String name)
        {
            reader.ReadStartElement(name);
            T value = Deserialize<T>(reader);
            reader.ReadEndElement();

            return value;
        }

        public T ReadGenericElement<T>(XmlReader reader, String name)
        {
            // Moves past whitespace and declarations to the element, so GetAttribute sees the
            // wrapper's attributes before ReadStartElement steps inside.
            reader.MoveToContent();
            String typeString = reader.GetAttribute("__type__");

            reader.ReadStartElement(name);

            // Type.GetType returns null when the name can't be resolved, for example when its
            // assembly isn't loaded.
            Type t = typeString == null ? null : Type.GetType(typeString);

            Type expectedType = typeof(T);
            T value;
            // A sealed T has no subclasses, so the recorded type is not consulted.
            if(expectedType.GetTypeInfo().IsSealed) value = Deserialize<T>(reader);
            else
            {
                // A resolvable recorded type must be T or derive from it, otherwise the cast after
                // deserializing would fail.
                if (t != null && !expectedType.GetTypeInfo().IsAssignableFrom(t.GetTypeInfo()))
                    throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "The element '{0}' declares type '{1}', which is not assignable to '{2}'.", name, typeString, expectedType.FullName));
                // A missing or unknown recorded type is read as the expected type.
                value = Deserialize<T>(reader, t ?? expectedType);
            }
            
            reader.ReadEndElement();                

            return value;
        }
        #endregion

    }

}
