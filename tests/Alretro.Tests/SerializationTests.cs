/*
 * Exercises the serialization library: XmlSerializationHelper for whole objects, attributes and
 * typed elements, the attribute-driven XmlTypeSerializer behind SerializationHelper, and
 * StringSerializationHelper's brace-boxed strings. The model types supply the cases: Coordinates
 * converts itself to and from one string, Shape mixes renamed, private, excluded, nested, struct,
 * enum and nullable members, and Unserializable is excluded as a whole type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Alretro.Serialization;
using Xunit;

namespace Alretro.Tests
{
    public class Coordinates : ITypeSerializable<string>
    {
        public int X;
        public int Y;

        public void Serialize(out string value)
        {
            // X and Y are joined with a '{', so (3, -4) becomes 3{-4; Deserialize splits on the
            // same character, which is why the string helper must escape braces when boxing.
            value = X + "{" + Y;
        }

        public void Deserialize(string value)
        {
            string[] parts = value.Split('{');
            X = int.Parse(parts[0]);
            Y = int.Parse(parts[1]);
        }
    }

    public class Animal
    {
        public string Name { get; set; }
    }

    public class Dog : Animal
    {
        public int Legs { get; set; }
    }

    public struct Size
    {
        public double Width;
        public double Height;
    }

    public enum Shade { Light, Dark }

    public class Shape
    {
        public Shape() { }

        /// <summary>
        /// Only WithSecret reaches this constructor, so a round trip that brings secret back shows
        /// the private field was written and read.
        /// </summary>
        private Shape(int secret)
        {
            this.secret = secret;
        }

        public static Shape WithSecret(int secret)
        {
            return new Shape(secret);
        }

        /// <summary>
        /// The element is written as label instead of Title.
        /// </summary>
        [SerializationName("label")]
        public string Title;

        /// <summary>
        /// A private field taken in by the Serialize attribute, while NotSerialize below keeps a
        /// public field out.
        /// </summary>
        [Serialize]
        private int secret;

        [NotSerialize]
        public string Transient;

        public Size Size;

        public Shape Inner { get; set; }

        public Coordinates Origin { get; set; }

        public Shade Shade { get; set; }

        public int? Optional { get; set; }

        public int Secret { get { return secret; } }
    }

    /// <summary>
    /// Marking the whole class keeps the serializer from handling it; serializing one throws
    /// CannotSerializeTypeException naming this type.
    /// </summary>
    [NotSerialize]
    public class Unserializable
    {
        public int Value;
    }

    public class SerializationTests
    {
        private static XmlReader Reader(string xml)
        {
            return XmlReader.Create(new StringReader(xml));
        }

        [Fact]
        public void XmlSerializationHelperRoundTripsThroughItsCachedSerializers()
        {
            XmlSerializationHelper helper = new XmlSerializationHelper();
            MemoryStream stream = new MemoryStream();
            helper.Serialize(stream, new Dog { Name = "Rex", Legs = 3 });
            // Rewinding makes reading start at the written document.
            stream.Position = 0;
            Dog dog = helper.Deserialize<Dog>(stream);
            Assert.Equal("Rex", dog.Name);
            Assert.Equal(3, dog.Legs);
        }

        [Fact]
        public void XmlSerializationHelperWritesAndReadsElements()
        {
            XmlSerializationHelper helper = new XmlSerializationHelper();
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                writer.WriteStartElement("root");
                helper.WriteAttribute(writer, "ratio", 1.5);
                helper.WriteAttribute(writer, "origin", new Coordinates { X = 1, Y = 2 });
                helper.WriteCastedElement(writer, "casted", new Animal { Name = "Cat" });
                helper.WriteGenericElement(writer, "generic", new Dog { Name = "Rex", Legs = 4 });
                writer.WriteEndElement();
            }

            XmlReader reader = Reader(xml.ToString());
            reader.MoveToContent();
            // Attributes are read while the reader is on root, before ReadStartElement moves
            // inside to the child elements.
            Assert.Equal(1.5, helper.ReadAttribute<double>(reader, "ratio"));
            Assert.Equal("1{2", reader.GetAttribute("origin"));
            reader.ReadStartElement("root");
            Assert.Equal("Cat", helper.ReadCastedElement<Animal>(reader, "casted").Name);
            // Written from a Dog, the generic element is expected to come back as a Dog with Legs
            // intact even when read as Animal.
            Animal animal = helper.ReadGenericElement<Animal>(reader, "generic");
            Assert.IsType<Dog>(animal);
            Assert.Equal(4, ((Dog)animal).Legs);
        }

        [Fact]
        public void ValuesReadBackUnderAnotherCulture()
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            // German culture uses a comma as decimal separator, so 12.5 comes back only if writing
            // and reading do not depend on the current culture; the finally block restores the
            // thread's culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XmlSerializationHelper helper = new XmlSerializationHelper();
                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml))
                {
                    writer.WriteStartElement("root");
                    helper.WriteAttribute(writer, "ratio", 12.5);
                    writer.WriteEndElement();
                }
                XmlReader reader = Reader(xml.ToString());
                reader.MoveToContent();
                Assert.Equal(12.5, helper.ReadAttribute<double>(reader, "ratio"));
                Assert.Equal(1.5, StringSerializationHelper.Deserialize<double>(StringSerializationHelper.Serialize(1.5)));
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void ReadGenericElementRefusesAnUnrelatedType()
        {
            XmlSerializationHelper helper = new XmlSerializationHelper();
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
                helper.WriteGenericElement(writer, "generic", new Coordinates { X = 1, Y = 2 });
            // Coordinates is no Animal, so reading it as one must throw.
            Assert.Throws<InvalidOperationException>(() => helper.ReadGenericElement<Animal>(Reader(xml.ToString()), "generic"));
        }

        [Fact]
        public void SerializationHelperRoundTripsThroughXmlTypeSerializer()
        {
            Shape shape = Shape.WithSecret(7);
            shape.Title = "outer";
            shape.Transient = "lost";
            shape.Size = new Size { Width = 1.25, Height = 2 };
            shape.Inner = new Shape { Title = "inner" };
            shape.Origin = new Coordinates { X = 3, Y = -4 };
            shape.Shade = Shade.Dark;
            shape.Optional = 5;

            string xml;
            SerializationHelper.XmlSerialization(shape, out xml);
            Assert.Contains("<Shape>", xml);
            Assert.Contains("<label>outer</label>", xml);
            Assert.Contains("<Origin>3{-4</Origin>", xml);
            Assert.DoesNotContain("Transient", xml);

            Shape copy;
            // An unknown element with a child and text is slipped in before Shade; reading must
            // skip it whole and still pick up Shade and the members after it.
            SerializationHelper.XmlDeserialization(xml.Replace("<Shade>", "<Unknown><a/>x</Unknown><Shade>"), out copy);
            Assert.Equal("outer", copy.Title);
            Assert.Equal(7, copy.Secret);
            Assert.Null(copy.Transient);
            Assert.Equal(1.25, copy.Size.Width);
            Assert.Equal(2, copy.Size.Height);
            Assert.Equal("inner", copy.Inner.Title);
            // Null members of the inner shape stay null after the round trip.
            Assert.Null(copy.Inner.Inner);
            Assert.Null(copy.Inner.Optional);
            Assert.Equal(-4, copy.Origin.Y);
            Assert.Equal(Shade.Dark, copy.Shade);
            Assert.Equal(5, copy.Optional);

            MemoryStream stream = new MemoryStream();
            SerializationHelper.XmlSerialization(shape, stream);
            stream.Position = 0;
            object read;
            SerializationHelper.XmlDeserialization(typeof(Shape), stream, out read);
            Assert.Equal(7, ((Shape)read).Secret);
        }

        [Fact]
        public void XmlTypeSerializerRefusesTypesItCannotHandle()
        {
            string xml;
            CannotSerializeTypeException refused = Assert.Throws<CannotSerializeTypeException>(
                () => SerializationHelper.XmlSerialization(new Unserializable(), out xml));
            Assert.Equal(typeof(Unserializable), refused.Type);
            // Arrays and interfaces are refused when the serializer is built, while Uri is only
            // refused once deserialization is tried.
            Assert.Throws<CannotSerializeTypeException>(() => new XmlTypeSerializer(typeof(int[])));
            Assert.Throws<CannotSerializeTypeException>(() => new XmlTypeSerializer(typeof(IDisposable)));
            Assert.Throws<CannotSerializeTypeException>(() => new XmlTypeSerializer(typeof(Uri)).Deserialize(Reader("<Uri/>")));
        }

        [Fact]
        public void StringSerializationKeepsBracesAndBackslashes()
        {
            string boxed = StringSerializationHelper.BoxValues("a{b}\\", 12, new Coordinates { X = 1, Y = 2 });
            // Each value is wrapped in braces, and '{', '}' and '\' inside are escaped with a
            // backslash: a{b}\ becomes {a\{b\}\\}, 12 becomes {12} and Coordinates (1, 2) becomes
            // {1\{2}.
            Assert.Equal("{a\\{b\\}\\\\}{12}{1\\{2}", boxed);

            // GetBoxedValues returns the contents without their outer braces, so each is wrapped
            // again before Deserialize.
            string[] values = StringSerializationHelper.GetBoxedValues(boxed);
            Assert.Equal(3, values.Length);
            Assert.Equal("a{b}\\", StringSerializationHelper.Deserialize<string>("{" + values[0] + "}"));
            Assert.Equal(12, StringSerializationHelper.Deserialize<int>("{" + values[1] + "}"));
            Coordinates coordinates = StringSerializationHelper.Deserialize<Coordinates>("{" + values[2] + "}");
            Assert.Equal(2, coordinates.Y);
            Coordinates item = new Coordinates();
            // This overload fills an existing instance instead of creating one.
            StringSerializationHelper.Deserialize(item, "{" + values[2] + "}");
            Assert.Equal(2, item.Y);
            // Animal, which does not implement ITypeSerializable, is expected to deserialize to
            // null.
            Assert.Null(StringSerializationHelper.Deserialize<Animal>("{x}"));
        }
    }
}
