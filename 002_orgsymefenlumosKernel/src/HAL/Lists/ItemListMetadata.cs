using System;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// Describes a kind of item list a factory can create; Type is the list type name.
    /// </summary>
    [Serializable]
    public class ItemListMetadata
    {
        public ItemListMetadata(string type)
        {
            Type = type;
        }

        public string Type { get; private set; }

        public override string ToString()
        {
            return Type;
        }
    }
}
