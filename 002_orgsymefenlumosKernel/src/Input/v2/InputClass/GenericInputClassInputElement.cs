using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    /// <summary>
    /// An input element of an input class. Its ID joins the class ID, the kernel object's ID (if
    /// any) and the port name; ParseIDs splits it again.
    /// </summary>
    [Serializable]
    public class GenericInputClassInputElement : IInputElement
    {
        private const char SEPARATOR = '|';

        public GenericInputClassInputElement(string id, string displayName, ParameterCategory category)
        {
            ID = id;
            DisplayName = displayName;
            Category = category;
        }

        public string ID { get; }

        public string DisplayName { get; }

        public ParameterCategory Category { get; }

        public static string BuildID(params string[] parts)
        {
            return string.Join(SEPARATOR.ToString(), parts);
        }

        /// <summary>
        /// A null ID gives no parts; an ID without separator gives itself.
        /// </summary>
        public static IEnumerable<string> ParseIDs(string id)
        {
            return id == null ? Enumerable.Empty<string>() : id.Split(SEPARATOR);
        }

        public override string ToString()
        {
            return ID;
        }
    }
}
