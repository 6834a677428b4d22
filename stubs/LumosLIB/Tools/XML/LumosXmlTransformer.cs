// Stand-in for the maker's shared library (LumosLIB): turns objects into XML and that through an XSLT template.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace LumosLIB.Tools.XML
{
    /// <summary>
    /// The object is written as XML (an element per object named after its type, simple public
    /// properties as attributes, collections as child elements), then transformed by the template.
    /// </summary>
    public sealed class LumosXmlTransformer
    {
        private const int MAX_DEPTH = 4;
        private readonly XslCompiledTransform transform = new XslCompiledTransform();

        public LumosXmlTransformer(Stream xsltTemplate)
        {
            using (XmlReader reader = XmlReader.Create(xsltTemplate))
                transform.Load(reader);
        }

        public XDocument Convert(object source)
        {
            var input = new XDocument(ToElement("Root", source, 0));
            var output = new XDocument();
            using (XmlWriter writer = output.CreateWriter())
                transform.Transform(input.CreateReader(), writer);
            return output;
        }

        private static bool IsSimple(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                   || t == typeof(TimeSpan) || t == typeof(Guid);
        }

        private static string Text(object value)
        {
            return value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static XElement ToElement(string name, object value, int depth)
        {
            var element = new XElement(XmlConvert.EncodeLocalName(name));
            if (value == null) return element;
            Type t = value.GetType();
            if (IsSimple(t))
            {
                element.Value = Text(value);
                return element;
            }
            if (value is IEnumerable)
            {
                foreach (object item in (IEnumerable)value)
                    element.Add(ToElement(item == null ? "Item" : ItemName(item.GetType()), item, depth + 1));
                return element;
            }
            if (depth > MAX_DEPTH) return element;
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(c => c.CanRead && c.GetIndexParameters().Length == 0))
            {
                object v;
                try
                {
                    v = p.GetValue(value);
                }
                catch (Exception)
                {
                    continue;
                }
                if (v == null) continue;
                if (IsSimple(v.GetType())) element.SetAttributeValue(XmlConvert.EncodeLocalName(p.Name), Text(v));
                else if (v is IEnumerable) element.Add(ToElement(p.Name, v, depth + 1));
            }
            return element;
        }

        private static string ItemName(Type t)
        {
            string name = t.Name;
            int tick = name.IndexOf('`');
            return tick > 0 ? name.Substring(0, tick) : name;
        }
    }
}
