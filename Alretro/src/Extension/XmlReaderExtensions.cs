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
            // Landing on the element's own end tag moves past it; the parent's end tag means there
            // is no next sibling.
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == startDepth)
                reader.Read();
            return reader.NodeType != XmlNodeType.EndElement && !reader.EOF;
        }
    }
}
