/*
 * Holds the XML node being parsed together with two settable flags that callers can consult during
 * parsing.
 */
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL
{
    public class DDFParseContext
    {
        public readonly XmlNode Node;

        public DDFParseContext(XmlNode node)
        {
            Node = node;
        }

        public bool IgnoreMissingHALNodes { get; set; }

        public bool NotPropagateXMLParseException { get; set; }
    }
}
