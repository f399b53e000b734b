/*
 * Encodes values as brace-wrapped text boxes that can be concatenated and split again. Serialize
 * escapes '{', '}' and backslash with a backslash and wraps the result in braces. BoxValues joins
 * several such boxes, and GetBoxedValues finds the top-level boxes and returns their still-escaped
 * contents. Deserialize strips the outer braces, removes the escapes and rebuilds the value
 * through ITypeSerializable<string> or Convert.
 */
using Alretro.Extension;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alretro.Serialization
{
    public sealed class StringSerializationHelper
    {
        const char BoxPrefix = '{';
        const char BoxPostfix = '}';
        const char Slash = '\\';

        /// <summary>
        /// Slashes string, so every conflicting character has backslash placed before it
        /// </summary>
        /// <param name="value">String to slash</param>
        /// <returns>Slashed String</returns>
        static private string SlashString(string value)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0;i < value.Length;i++)
            {
                // Example: a{b becomes a\{b, so the inner brace can no longer close the box.
                if (value[i] == BoxPrefix || value[i] == BoxPostfix || value[i] == Slash)
                {
                    builder.Append(Slash);
                }
                builder.Append(value[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Unslashes string, so every conflicting character (prepended with backslash) may be used
        /// </summary>
        /// <param name="value">String to unslash</param>
        /// <returns>Unslashed String</returns>
        static private string UnslashString(string value)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                // Skipping the backslash makes the next character literal, so a\\b yields a\b and
                // a\{b yields a{b.
                if (value[i] == Slash) i++;
                builder.Append(value[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Serializes item into string, which will be wrapped into "{}"
        /// </summary>
        /// <typeparam name="T"><see cref="Type"/> of item</typeparam>
        /// <param name="item">Item to serialize</param>
        /// <returns>Serialized wrapped into "{}"</returns>
        public static string Serialize<T>(T item)
        {
            string tempSerialization;
            // ITypeSerializable<string> takes precedence, then IConvertible formatted with the
            // invariant culture, so 3.5 becomes "3.5" whatever the current culture. Anything else
            // uses ToString, and a null item throws there.
            if (item is ITypeSerializable<string>) ((ITypeSerializable<string>)item).Serialize(out tempSerialization);
            else if (item is IConvertible) tempSerialization = Convert.ToString(item, CultureInfo.InvariantCulture);
            else
            {
                tempSerialization = item.ToString();
            }
            tempSerialization = SlashString(tempSerialization);
            return BoxPrefix.ToString() + tempSerialization + BoxPostfix.ToString();
        }

        public static string[] GetBoxedValues(string stringSerialization)
        {
            List<string> tempValues = new List<string>();
            int backslashCount = 0;
            int position = 0;
            while (position < stringSerialization.Length)
            {
                // An odd backslash count means the current character is escaped: it is skipped and
                // the count resets, so an escaped brace neither opens nor closes a box.
                if (stringSerialization[position] == Slash) backslashCount++;
                else if (backslashCount % 2 == 1) backslashCount = 0;
                else if (stringSerialization[position] == BoxPrefix)
                {
                    // depth counts unescaped '{' inside the box, so nested boxes stay in one
                    // value: {x{y}z} gives x{y}z. A box with no matching '}' is dropped, and
                    // scanning resumes just after its '{'.
                    int depth = 0;
                    int z = position + 1;
                    while (z < stringSerialization.Length)
                    {
                        if (stringSerialization[z] == Slash) backslashCount++;
                        else if (backslashCount % 2 == 1) backslashCount = 0;
                        else if (stringSerialization[z] == BoxPrefix) depth++;
                        else if (stringSerialization[z] == BoxPostfix)
                        {
                            if (depth == 0)
                            {
                                // Example: {1}{a\{b} yields 1 and then a\{b. Contents keep their
                                // escapes, and moving position to the closing brace makes scanning
                                // resume after it.
                                tempValues.Add(stringSerialization.Substring(position+1, z-position-1));
                                position = z;
                                break;
                            }
                            else
                            {
                                depth--;
                            }
                        }
                        z++;
                    }
                }
                position++;
            }
            return tempValues.ToArray();
        }

        public static string BoxValues(params object[] values)
        {
            StringBuilder builder = new StringBuilder();
            foreach(var tempValue in values)
            {
                builder.Append(Serialize(tempValue));
            }
            return builder.ToString();
        }

        public static void Deserialize(ITypeSerializable<string> item, string stringSerialization)
        {
            // Drops the first and last characters, so the input must be a whole box as Serialize
            // returns it, not a GetBoxedValues element; input shorter than two characters throws.
            stringSerialization = stringSerialization.Substring(1, stringSerialization.Length - 2);
            item.Deserialize(UnslashString(stringSerialization));
        }

        public static T Deserialize<T>(string stringSerialization)
        {
            stringSerialization = stringSerialization.Substring(1, stringSerialization.Length - 2);
            stringSerialization = UnslashString(stringSerialization);
            Type type = typeof(T);
            T item;
            // ITypeSerializable<string> types are created with their parameterless constructor and
            // fill themselves from the text. IConvertible types are converted, so {42} becomes int
            // 42, and other types get default(T).
            if (type.IsChildTypeOf(typeof(ITypeSerializable<string>)))
            {
                item = Activator.CreateInstance<T>();
                ((ITypeSerializable<string>)item).Deserialize(stringSerialization);
            }
            else if (type.IsChildTypeOf(typeof(IConvertible))) item = (T)Convert.ChangeType(stringSerialization, type, CultureInfo.InvariantCulture);
            else item = default(T);

            return item;
        }
    }
}
