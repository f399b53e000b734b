/*
 * Maps one type to XML and back through reflection. The constructor decides once whether the type
 * is text or a record of members. For a record it builds the table from element name to field or
 * property, and Serialize and Deserialize then walk that table. Each member's value goes to the
 * serializer the context gives for the member's declared type, so nested objects recurse one
 * element level per member. Text is written and parsed with the invariant culture, so a value
 * round-trips the same on any locale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Alretro.Serialization
{
    /// <summary>
    /// Writes an object as an element named after its type, with one child element per serialized
    /// member, named after the member or its SerializationName. Public fields and public read-write
    /// properties are serialized, non-public ones only when marked Serialize; NotSerialize leaves a
    /// member out. ITypeSerializable&lt;string&gt; and IConvertible values are written as text, any
    /// other class or struct as nested elements of its own members.
    /// </summary>
    public class XmlTypeSerializer
    {
        private readonly Type type;
        private readonly bool isText;
        /// <summary>
        /// Element name to member. Names are unique keys, so a later member with the same name
        /// replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>();
        private readonly XmlSerializationContext context = new XmlSerializationContext();

        public XmlTypeSerializer(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            // A nullable type is handled as its underlying type: int? is written and read as int,
            // and the boxed int read back can be stored in an int? member.
            this.type = Nullable.GetUnderlyingType(type) ?? type;
            // IConvertible covers string, the primitive types, decimal, DateTime and every enum,
            // so all of these become text.
            isText = typeof(ITypeSerializable<string>).IsAssignableFrom(this.type) || typeof(IConvertible).IsAssignableFrom(this.type);
            // String is IEnumerable but is text, so it passes. Arrays, lists and other collections
            // that are not text are refused here, as are interfaces, since nothing could be
            // created for them on reading.
            if (this.type.IsDefined(typeof(NotSerializeAttribute), true) ||
                (!isText && (this.type.IsInterface || typeof(IEnumerable).IsAssignableFrom(this.type))))
                throw new CannotSerializeTypeException(String.Format("Type {0} cannot be serialized", this.type.FullName), this.type);
            if (isText)
                return;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in this.type.GetFields(flags))
                AddMember(field, field.IsPublic);
            foreach (PropertyInfo property in this.type.GetProperties(flags))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                    continue;
                // GetGetMethod and GetSetMethod without arguments return only public accessors. A
                // property with a private setter therefore counts as non-public and is serialized
                // only when marked Serialize.
                AddMember(property, property.GetGetMethod() != null && property.GetSetMethod() != null);
            }
        }

        private void AddMember(MemberInfo member, bool isPublic)
        {
            if (member.IsDefined(typeof(NotSerializeAttribute), true))
                return;
            SerializeAttribute serialize = (SerializeAttribute)member.GetCustomAttribute(typeof(SerializeAttribute), true);
            if (!isPublic && serialize == null)
                return;
            SerializationNameAttribute serializationName = serialize as SerializationNameAttribute;
            // A SerializationName mark also counts as Serialize, so it both admits a non-public
            // member and renames its element. A null Name falls back to the member's own name.
            members[serializationName != null && serializationName.Name != null ? serializationName.Name : member.Name] = member;
        }

        private static Type GetMemberType(MemberInfo member)
        {
            FieldInfo field = member as FieldInfo;
            return field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        public void Serialize(XmlWriter writer, Object obj)
        {
            writer.WriteStartElement(type.Name);
            WriteContent(writer, obj);
            writer.WriteEndElement();
        }

        private void WriteContent(XmlWriter writer, Object obj)
        {
            if (isText)
            {
                string text;
                ITypeSerializable<string> serializable = obj as ITypeSerializable<string>;
                if (serializable != null)
                    serializable.Serialize(out text);
                else
                    text = Convert.ToString(obj, CultureInfo.InvariantCulture);
                writer.WriteString(text);
                return;
            }
            // A null value writes no element, so on reading that member keeps whatever the new
            // instance holds.
            foreach (KeyValuePair<string, MemberInfo> member in members)
            {
                FieldInfo field = member.Value as FieldInfo;
                Object value = field != null ? field.GetValue(obj) : ((PropertyInfo)member.Value).GetValue(obj);
                if (value == null)
                    continue;
                writer.WriteStartElement(member.Key);
                // The member's declared type, not the value's runtime type, picks the serializer,
                // so a derived value is written with only the declared type's members.
                context.GetTypeSerializer(GetMemberType(member.Value)).WriteContent(writer, value);
                writer.WriteEndElement();
            }
        }

        public Object Deserialize(XmlReader reader)
        {
            // MoveToContent skips the declaration and whitespace to the root element; its name is
            // not compared with the type name.
            reader.MoveToContent();
            return ReadContent(reader);
        }

        /// <summary>
        /// Reads the element the reader stands on and leaves the reader after its end.
        /// </summary>
        private Object ReadContent(XmlReader reader)
        {
            if (isText)
            {
                // ReadElementContentAsString throws if the element holds child elements. It leaves
                // the reader past the end tag, as ReadContent requires.
                string text = reader.ReadElementContentAsString();
                if (typeof(ITypeSerializable<string>).IsAssignableFrom(type))
                {
                    Object item = CreateInstance();
                    ((ITypeSerializable<string>)item).Deserialize(text);
                    return item;
                }
                // Convert.ChangeType cannot turn a string into an enum, so enums are parsed by
                // name, the form Convert.ToString wrote.
                if (type.IsEnum)
                    return Enum.Parse(type, text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            Object obj = CreateInstance();
            // An empty element such as <Point/> gives a fresh instance. Without this branch,
            // ReadStartElement would move past it and the loop and ReadEndElement would consume
            // the parent's end tag.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return obj;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() != XmlNodeType.EndElement)
            {
                MemberInfo member;
                // Text, comments and elements naming no known member are skipped with their whole
                // subtree.
                if (reader.NodeType != XmlNodeType.Element || !members.TryGetValue(reader.LocalName, out member))
                {
                    reader.Skip();
                    continue;
                }
                // The nested ReadContent leaves the reader after the child's end tag, so the loop
                // resumes at the next sibling.
                Object value = context.GetTypeSerializer(GetMemberType(member)).ReadContent(reader);
                FieldInfo field = member as FieldInfo;
                // For a struct, obj is a box and SetValue changes that box, which is what gets
                // returned.
                if (field != null)
                    field.SetValue(obj, value);
                else
                    ((PropertyInfo)member).SetValue(obj, value);
            }
            reader.ReadEndElement();
            return obj;
        }

        private Object CreateInstance()
        {
            // Value types always have a parameterless constructor. For classes a non-public one is
            // accepted too, matching the true passed to Activator.
            if (type.IsAbstract || (!type.IsValueType && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null))
                throw new CannotSerializeTypeException(String.Format("Type {0} has no parameterless constructor", type.FullName), type);
            return Activator.CreateInstance(type, true);
        }
    }
}
