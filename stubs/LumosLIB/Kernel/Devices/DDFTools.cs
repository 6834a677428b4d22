// Stand-in for the maker's shared library (LumosLIB): reads the information part of a device description file (DDF).
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace LumosLIB.Kernel.Devices
{
    /// <summary>
    /// A DDF's root element holds an "information" element with vendor, model (or modell), mode
    /// and ddf-library-id.
    /// </summary>
    public static class DDFTools
    {
        public static string ReadDDFVendorFromDDF(string ddf)
        {
            return ReadInformation(Load(ddf), "vendor");
        }

        public static string ReadDDFModelFromDDF(string ddf)
        {
            return ReadInformation(Load(ddf), "model", "modell");
        }

        public static string ReadDDFModeFromDDF(string ddf)
        {
            return ReadInformation(Load(ddf), "mode");
        }

        public static string ReadDDFLibIDFromDDF(Stream ddf)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(ddf);
            }
            catch (XmlException)
            {
                return null;
            }
            return ReadInformation(doc, "ddf-library-id");
        }

        private static XmlDocument Load(string ddf)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(ddf);
            }
            catch (XmlException)
            {
                return null;
            }
            return doc;
        }

        /// <summary>
        /// Trimmed text of the first information child with one of the names (any case), or null.
        /// </summary>
        private static string ReadInformation(XmlDocument doc, params string[] names)
        {
            XmlElement information = doc?.DocumentElement?.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(c => string.Equals(c.Name, "information", StringComparison.OrdinalIgnoreCase));
            XmlElement node = information?.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(c => names.Any(n => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)));
            return node?.InnerText.Trim();
        }
    }
}
