/*
 * Builds XmlParseExceptions with fixed English texts for the usual DDF node errors, so parsers
 * report the same error the same way. Each method formats its text with string.Format and hands
 * the nodes on as the exception's error nodes. Overloads that take one node or an enumerable turn
 * it into an array first and then use the array form, so one text serves every overload.
 * XmlParseException swaps a null node array for an empty one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Creates the XmlParseExceptions for the usual errors of DDF nodes.
    /// </summary>
    public static class XmlParseExceptionFactory {
        public static XmlParseException NodeAlreadyDefined(string nodeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Node \"{0}\" is already defined.", nodeName), nodes);
        }

        public static XmlParseException NodeNotDefined(string nodeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Node \"{0}\" is not defined.", nodeName), nodes);
        }

        public static XmlParseException NotAllNodesDefined(string nodeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Not all \"{0}\" Nodes are defined.", nodeName), nodes);
        }

        public static XmlParseException MissingAttribute(string attributeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Attribute \"{0}\" is missing.", attributeName), nodes);
        }

        /// <summary>
        /// ToArray copies the sequence once; a null sequence throws ArgumentNullException here
        /// instead of giving an exception with no nodes. A List&lt;XmlNode&gt; argument comes here,
        /// because it does not match the params XmlNode[] form.
        /// </summary>
        public static XmlParseException MissingAttribute(string attributeName, IEnumerable<XmlNode> nodes) {
            return MissingAttribute(attributeName, nodes.ToArray());
        }

        /// <summary>
        /// A call whose second argument is a string, such as InvalidAttribute("x", "5", node),
        /// resolves to the overload below that quotes the value, not to this one.
        /// </summary>
        public static XmlParseException InvalidAttribute(string attributeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Attribute \"{0}\" is invalid.", attributeName), nodes);
        }

        /// <summary>
        /// Format puts the name in {0} and the value in {1}: InvalidAttribute("min", "abc") gives
        /// Value "abc" of Attribute "min" is invalid.
        /// </summary>
        public static XmlParseException InvalidAttribute(string attributeName, string value, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Value \"{1}\" of Attribute \"{0}\" is invalid.", attributeName, value), nodes);
        }

        /// <summary>
        /// Join puts quote-comma-quote between the names, and the format adds the outer quotes:
        /// ["a", "b"] gives Attributes "a", "b" are invalid. An empty array gives Attributes "" are
        /// invalid.
        /// </summary>
        public static XmlParseException InvalidAttributes(string[] attributeNames, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Attributes \"{0}\" are invalid.", string.Join("\", \"", attributeNames)), nodes);
        }

        /// <summary>
        /// Min and max come in as text and only appear in the message. Nothing here compares them
        /// with the value.
        /// </summary>
        public static XmlParseException InvalidAttributeMinMax(string attributeName, string value, string min, string max, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Value \"{1}\" of Attribute \"{0}\" is not between {2} and {3}.", attributeName, value, min, max), nodes);
        }

        public static XmlParseException NotUniqueAttribute(string attributeName, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Attribute \"{0}\" is not unique.", attributeName), nodes);
        }

        public static XmlParseException NotUniqueRangeStep(string type, params XmlNode[] nodes) {
            return new XmlParseException(string.Format("Range or Step \"{0}\" is not unique.", type), nodes);
        }

        /// <summary>
        /// The single node fills the params array of XmlParseException, so ErrorNodes holds exactly
        /// that node.
        /// </summary>
        public static XmlParseException InvalidRangeStep(XmlNode node, string value) {
            return new XmlParseException(string.Format("Range or Step \"{0}\" is invalid.", value), node);
        }

        public static XmlParseException InvalidRangeStepMinMax(XmlNode node, string value, string min, string max) {
            return new XmlParseException(string.Format("Range or Step \"{0}\" is not between {1} and {2}.", value, min, max), node);
        }

        /// <summary>
        /// Wraps the node in a one-element array and delegates, so both overloads share the text
        /// choice below.
        /// </summary>
        public static XmlParseException RangeStepMissing(XmlNode node, params string[] types) {
            return RangeStepMissing(new[] { node }, types);
        }

        /// <summary>
        /// With no types the text stays generic. With types "A" and "B" it reads Range or Step of
        /// type "A", "B" is missing.
        /// </summary>
        public static XmlParseException RangeStepMissing(XmlNode[] nodes, params string[] types) {
            return new XmlParseException(types.Length == 0 ? "Range or Step is missing."
                : string.Format("Range or Step of type \"{0}\" is missing.", string.Join("\", \"", types)), nodes);
        }

        /// <summary>
        /// There is no separate text for an empty types list, so no types gives type "".
        /// </summary>
        public static XmlParseException RangeStepNotAllowed(XmlNode[] nodes, params string[] types) {
            return new XmlParseException(string.Format("Range or Step of type \"{0}\" is not allowed.", string.Join("\", \"", types)), nodes);
        }

        /// <summary>
        /// Values are joined like the names above: ["1", "2"] gives Step with value "1", "2" is
        /// missing.
        /// </summary>
        public static XmlParseException StepWithValueMissing(XmlNode[] nodes, params string[] values) {
            return new XmlParseException(string.Format("Step with value \"{0}\" is missing.", string.Join("\", \"", values)), nodes);
        }
    }
}
