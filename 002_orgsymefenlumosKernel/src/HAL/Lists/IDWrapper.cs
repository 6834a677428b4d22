using System;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// Names an item list by ID for parameter choices; the Name is shown, equality goes by ID.
    /// Empty (no ID) means "no list".
    /// </summary>
    [Serializable]
    public class IDWrapper : IEquatable<IDWrapper>
    {
        public static readonly IDWrapper Empty = new IDWrapper(null, string.Empty);

        public IDWrapper(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public bool Equals(IDWrapper other)
        {
            return other != null && Equals(ID, other.ID);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IDWrapper);
        }

        public override int GetHashCode()
        {
            return ID == null ? 0 : ID.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
