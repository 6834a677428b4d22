using System;
using System.Xml;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when an XML file (e.g. a DDF) has an error; names the nodes with the error.
    /// </summary>
    [Serializable]
    public class XmlParseException : Exception {
        public XmlParseException(string message, params XmlNode[] errorNodes) : base(message) {
            ErrorNodes = errorNodes ?? new XmlNode[0];
        }

        public XmlNode[] ErrorNodes { get; private set; }

        /// <summary>
        /// The file the error is in, when known.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// The line of each error node in the file, when known.
        /// </summary>
        public int[] Linenumbers { get; set; }

        public override string Message {
            get {
                string m = base.Message;
                if (Filename != null) m += " File: " + Filename;
                if (Linenumbers != null && Linenumbers.Length > 0) m += " Line: " + string.Join(", ", Linenumbers);
                return m;
            }
        }
    }
}
