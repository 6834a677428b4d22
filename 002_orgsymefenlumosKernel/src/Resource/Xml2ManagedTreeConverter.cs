/*
 * Converts a ManagedTreeItem to indented UTF-8 XML and back. Writing recurses through writeItem,
 * which emits an Item element with its Value elements and child Items, and writeValue, which picks
 * one encoding per value. Reading mirrors this through readItem and readValue, keyed on the format
 * and serializer attributes. The resource manager given to the constructor supplies
 * IResourceSerializer instances in both directions. Problems are logged, and when reading they are
 * also collected as warnings, so one bad value doesn't lose the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Resource.Serializer;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Writes a ManagedTreeItem as XML and reads it back. Values of the DirectTypes are written as
    /// text, values of types with a registered IResourceSerializer as its tree, other serializable
    /// values in binary form (base64).
    /// </summary>
    public class Xml2ManagedTreeConverter {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Xml2ManagedTreeConverter));

        /// <summary>
        /// Element and attribute names of the XML layout; writer and reader must agree on them, so
        /// changing one makes existing data unreadable.
        /// </summary>
        private const string ITEM = "Item";
        private const string VALUE = "Value";
        private const string ELEMENT = "Element";
        private const string NAME = "name";
        private const string TYPE = "type";
        private const string FORMAT = "format";
        private const string SERIALIZER = "serializer";
        private const string TREE = "tree";
        private const string BINARY = "binary";
        private const string NULL = "null";

        /// <summary>
        /// Types written as plain text (enums included).
        /// </summary>
        public static readonly ReadOnlyCollection<Type> DirectTypes = new List<Type> {
            typeof(string), typeof(bool), typeof(char), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort),
            typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
            typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(Enum)
        }.AsReadOnly();

        /// <summary>
        /// May be null; each lookup checks for that, and values are then never written or decoded
        /// through a serializer.
        /// </summary>
        private readonly IResourceManager resourceManager;

        public Xml2ManagedTreeConverter(IResourceManager resourceManager) {
            this.resourceManager = resourceManager;
        }

        public MemoryStream GenerateData(ManagedTreeItem item) {
            MemoryStream ms = new MemoryStream();
            // CloseOutput false keeps the MemoryStream open after the writer is disposed, and this
            // encoding writes no byte-order mark.
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false })) {
                w.WriteStartDocument();
                writeItem(w, item);
                w.WriteEndDocument();
            }
            // Rewound so the caller reads the document from its start.
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Reads a tree; values that can't be read are left out and reported in errors.
        /// </summary>
        public ManagedTreeItem GenerateManagedTree(byte[] data, ELoadFlags flags, out IEnumerable<IOError> errors) {
            List<IOError> errorList = new List<IOError>();
            // errors is the same list the readers fill, so it is assigned before any reading can
            // throw.
            errors = errorList;
            XmlDocument doc = new XmlDocument();
            using (MemoryStream ms = new MemoryStream(data))
                doc.Load(ms);
            // A root other than Item means some other XML; malformed XML has already thrown from
            // Load.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != ITEM)
                throw new XmlException("Not a managed tree");
            return readItem(doc.DocumentElement, flags, errorList);
        }

        /// <summary>
        /// True when the data is a tree written by this converter.
        /// </summary>
        public bool IsManagedTree(byte[] data) {
            if (data == null || data.Length == 0) return false;
            try {
                using (XmlReader r = XmlReader.Create(new MemoryStream(data))) {
                    // Reads only up to the root start tag: MoveToContent skips the declaration and
                    // whitespace, and the root must be an Item that carries a name attribute.
                    return r.MoveToContent() == XmlNodeType.Element && r.Name == ITEM && r.GetAttribute(NAME) != null;
                }
            } catch (XmlException) {
                return false;
            }
        }

        private void writeItem(XmlWriter w, ManagedTreeItem item) {
            w.WriteStartElement(ITEM);
            w.WriteAttributeString(NAME, item.Name);
            // A value that fails is logged and skipped; its siblings and the child items are still
            // written.
            foreach (string name in item.ValueNames) {
                try {
                    writeValue(w, VALUE, name, item.getValue(name));
                } catch (Exception e) {
                    log.Error("Unable to write Value {0} of {1}: {2}", e, name, item.Name, e.Message);
                }
            }
            foreach (ManagedTreeItem child in item.Children)
                writeItem(w, child);
            w.WriteEndElement();
        }

        private void writeValue(XmlWriter w, string element, string name, object value) {
            // Null is marked by format null with no type attribute, so readValue returns it before
            // resolving any type.
            if (value == null) {
                w.WriteStartElement(element);
                if (name != null) w.WriteAttributeString(NAME, name);
                w.WriteAttributeString(FORMAT, NULL);
                w.WriteEndElement();
                return;
            }
            Type t = value.GetType();
            IResourceSerializer serializer;
            // Built in full before writing, so a value that can't be written leaves no element.
            string text = null;
            ManagedTreeItem tree = null;
            string format = null;
            // Checked first so a Type value is stored as its name under type System.Type, not
            // under the runtime class of the Type object.
            if (value is Type) {
                text = typeName((Type)value);
                t = typeof(Type);
            } else if (isDirect(t)) {
                text = toText(value);
            } else if (t.IsArray && t.GetElementType() == typeof(byte)) {
                text = Convert.ToBase64String((byte[])value);
            } else if (value is ManagedTreeItem) {
                tree = (ManagedTreeItem)value;
                format = TREE;
            } else if ((serializer = resourceManager == null ? null : resourceManager.getResourceSerializer(t)) != null) {
                tree = serializer.serialize(value);
                format = serializer.SerializerName;
            } else if (t.IsArray) {
                format = ELEMENT;
            } else if (t.IsSerializable) {
                using (MemoryStream ms = new MemoryStream()) {
                    new BinaryFormatter().Serialize(ms, value);
                    text = Convert.ToBase64String(ms.ToArray());
                }
                format = BINARY;
            } else throw new NotSupportedException("Type " + t + " can't be saved");

            w.WriteStartElement(element);
            if (name != null) w.WriteAttributeString(NAME, name);
            w.WriteAttributeString(TYPE, typeName(t));
            // The three built-in formats go in the format attribute, while a serializer's name
            // goes in the serializer attribute instead, which is how readValue tells them apart.
            if (format == TREE || format == BINARY || format == ELEMENT) w.WriteAttributeString(FORMAT, format);
            else if (format != null) w.WriteAttributeString(SERIALIZER, format);
            if (text != null) w.WriteString(text);
            if (tree != null) writeItem(w, tree);
            if (format == ELEMENT)
                foreach (object o in (Array)value) writeValue(w, ELEMENT, null, o);
            w.WriteEndElement();
        }

        private ManagedTreeItem readItem(XmlElement e, ELoadFlags flags, List<IOError> errors) {
            ManagedTreeItem item = new ManagedTreeItem(e.GetAttribute(NAME));
            // Only Item and Value children are read here; any other element is ignored.
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>()) {
                if (c.Name == ITEM) item.AddChild(readItem(c, flags, errors));
                else if (c.Name == VALUE) {
                    string name = c.GetAttribute(NAME);
                    try {
                        item.setValue(name, readValue(c, flags, errors));
                    } catch (Exception ex) {
                        log.Warn("Unable to read Value {0} of {1}: {2}", name, item.Name, ex.Message);
                        errors.Add(new IOError(EErrorType.WARNING, "Unable to read Value " + name + ": " + ex.Message, item.Name, ex));
                    }
                }
            }
            return item;
        }

        private object readValue(XmlElement e, ELoadFlags flags, List<IOError> errors) {
            string format = e.GetAttribute(FORMAT);
            if (format == NULL) return null;
            // Tree-valued and serializer-valued values keep their data in a nested Item child.
            XmlElement tree = e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == ITEM);
            if (format == TREE) return readItem(tree, flags, errors);
            string serializerName = e.GetAttribute(SERIALIZER);
            if (!string.IsNullOrEmpty(serializerName)) {
                ManagedTreeItem item = readItem(tree, flags, errors);
                // Without the Managed flag the serializer's raw tree is returned instead of the
                // object it encodes, and no serializer needs to be registered.
                if ((flags & ELoadFlags.Managed) == 0) return item;
                IResourceSerializer serializer = resourceManager == null ? null : resourceManager.getResourceSerializer(serializerName);
                if (serializer == null) throw new InvalidOperationException("No Serializer " + serializerName + " registered");
                return serializer.deserialize(item, errors);
            }
            // Throws TypeLoadException for an unknown type, which readItem turns into a warning.
            Type t = resolveType(e.GetAttribute(TYPE));
            if (format == BINARY)
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(e.InnerText)))
                    return new BinaryFormatter().Deserialize(ms);
            if (format == ELEMENT) {
                List<XmlElement> elements = e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == ELEMENT).ToList();
                Array array = Array.CreateInstance(t.GetElementType(), elements.Count);
                // A failing element throws out of the whole array, so the enclosing Value is
                // dropped, not just that element.
                for (int i = 0; i < elements.Count; i++) array.SetValue(readValue(elements[i], flags, errors), i);
                return array;
            }
            if (t == typeof(byte[])) return Convert.FromBase64String(e.InnerText);
            if (t == typeof(Type)) return resolveType(e.InnerText);
            return fromText(t, e.InnerText);
        }

        private static bool isDirect(Type t) {
            return t.IsEnum || DirectTypes.Contains(t);
        }

        private static string toText(object value) {
            // Round-trip formats: o keeps the DateTime kind, R keeps every bit of float and
            // double, c is the culture-free TimeSpan form; fromText parses each with the matching
            // setting.
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is TimeSpan) return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object fromText(Type t, string text) {
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t == typeof(string)) return text;
            if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(TimeSpan)) return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return new Guid(text);
            // The remaining direct types (bool, char, the integers, decimal) are parsed through
            // Convert; bool was written as True or False.
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string typeName(Type t) {
            // Core library types are written by full name alone; others add the assembly's simple
            // name, as in Namespace.Type, AssemblyName, so no version is written.
            return t.Assembly == typeof(object).Assembly ? t.FullName : t.FullName + ", " + t.Assembly.GetName().Name;
        }

        private static Type resolveType(string name) {
            // Type.GetType finds core types and types whose named assembly can be loaded;
            // otherwise the part before the first comma is looked up in every assembly already
            // loaded, and the first match wins.
            Type t = Type.GetType(name);
            if (t != null) return t;
            string fullName = name.Split(',')[0].Trim();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                t = assembly.GetType(fullName);
                if (t != null) return t;
            }
            throw new TypeLoadException("Unknown Type " + name);
        }
    }
}
