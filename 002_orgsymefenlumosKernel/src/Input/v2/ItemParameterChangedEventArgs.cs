using System;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A parameter of an item (e.g. a node of a graph) got a new value.
    /// </summary>
    [Serializable]
    public class ItemParameterChangedEventArgs : PropertyChangedEventArgs
    {
        public readonly string ItemID;
        public readonly GenericParameter Parameter;

        public ItemParameterChangedEventArgs(string propertyName, string itemId, GenericParameter parameter, object value)
            : base(propertyName, value)
        {
            ItemID = itemId;
            Parameter = parameter;
        }
    }
}
