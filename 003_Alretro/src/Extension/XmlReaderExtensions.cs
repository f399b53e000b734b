using System.Xml;

namespace Alretro.Extension
{
    public static class XmlReaderExtensions
    {
        /// <summary>
        /// Moves to next sibling node inside xml document, omitting all child nodes of current position.
        /// </summary>
        /// <param name="reader">XmlReader to move.</param>
        /// <returns>True if succesfully moved to next sibling node, false otherwise.</returns>
        public static bool ReadToNextSibling(this XmlReader reader)
        {
            int startDepth = reader.Depth;
            // Need to move forward in all conditions
            reader.Read();
            // If we at parent element we are finished
            while (reader.Depth > startDepth)
            {
                // Skips all descendants; running out of input returns false.
                if (!reader.Read())
                    return false;
            }
            // Landing on the parent's end tag moves past it, so the result reflects the read after
            // that end tag.
            if (reader.NodeType == XmlNodeType.EndElement)
                return reader.Read();
            return true;
        }
    }
}
