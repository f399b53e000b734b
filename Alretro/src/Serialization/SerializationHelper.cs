/*
 * Static wrappers that build an XmlTypeSerializer for a type and run it over a Stream or a string,
 * creating and disposing the XmlWriter or XmlReader around each call. Writing overloads take the
 * type from obj.GetType(), while reading overloads need the target type, either as a Type argument
 * or as T. The writers without a settings argument fill in default XmlWriterSettings and delegate
 * to the overload that takes settings.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace Alretro.Serialization
{
    public class SerializationHelper
    {
        public static void XmlSerialization(Object obj, Stream stream)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            // UTF-16 little-endian without a byte order mark; the XML declaration is kept, so the
            // encoding is announced there.
            xmlSettings.Encoding = new UnicodeEncoding(false, false);
            xmlSettings.Indent = false;
            xmlSettings.OmitXmlDeclaration = false;
            XmlSerialization(obj, xmlSettings, stream);
        }
        public static void XmlSerialization(Object obj, XmlWriterSettings settings, Stream stream)
        {
            // The runtime type of obj picks the serializer, so a null obj throws here. Disposing
            // the writer flushes its output; by default XmlWriter leaves the stream itself open.
            XmlTypeSerializer serializer = new XmlTypeSerializer(obj.GetType());
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                serializer.Serialize(writer, obj);
            }
        }

        public static void XmlDeserialization(Type type, Stream stream, out Object obj)
        {
            // A null stream yields a null result rather than an exception.
            if (stream == null)
            {
                obj = null;
                return;
            }
            XmlTypeSerializer serializer = new XmlTypeSerializer(type);
            XmlReaderSettings settings = new XmlReaderSettings();
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                obj = serializer.Deserialize(reader);
            }
        }

        public static void XmlDeserialization<T>(Stream stream, out T obj)
        {
            if (stream == null)
            {
                obj = default(T);
                return;
            }
            XmlTypeSerializer serializer = new XmlTypeSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                // The cast throws InvalidCastException if the deserialized object is not a T.
                obj = (T)serializer.Deserialize(reader);
            }
        }

        public static void XmlSerialization(Object obj, out string xml)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Encoding = new UnicodeEncoding(false, false);
            xmlSettings.Indent = false;
            xmlSettings.OmitXmlDeclaration = false;
            XmlSerialization(obj, xmlSettings, out xml);
        }

        public static void XmlSerialization(Object obj, XmlWriterSettings settings, out string xml)
        {
            XmlTypeSerializer serializer = new XmlTypeSerializer(obj.GetType());
            // The Encoding from settings has no effect on a TextWriter target, so the declaration
            // names UTF-16, the StringWriter's encoding.
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(writer, obj);
                }
                // Read only after the inner using has disposed the XmlWriter, because buffered
                // output is flushed on dispose; read earlier, the string could be incomplete.
                xml = stringWriter.ToString();
            }
        }

        public static void XmlDeserialization<T>(string xml, out T obj)
        {
            // Null or empty text returns default(T), for example null for reference types and 0
            // for int, without parsing.
            if (String.IsNullOrEmpty(xml))
            {
                obj = default(T);
                return;
            }
            XmlTypeSerializer serializer = new XmlTypeSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();
            using (StringReader streamReader = new StringReader(xml))
            {
                using (XmlReader reader = XmlReader.Create(streamReader, settings))
                {
                    obj = (T)serializer.Deserialize(reader);
                    return;
                }
            }
        }

        public static void XmlDeserialization(Type type, string xml, out Object obj)
        {
            if (String.IsNullOrEmpty(xml))
            {
                obj = null;
                return;
            }
            XmlTypeSerializer serializer = new XmlTypeSerializer(type);
            XmlReaderSettings settings = new XmlReaderSettings();
            using (StringReader streamReader = new StringReader(xml))
            {
                using (XmlReader reader = XmlReader.Create(streamReader, settings))
                {
                    obj = serializer.Deserialize(reader);
                    return;
                }
            }
        }
    }
}
