/*
 * Describes a slice of a property by name, component count and start index, and compares two
 * slices by value on top of the base context's equality.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    [Serializable]
    public class SubPropertyContext : PropertyContext, IEquatable<SubPropertyContext>
    {
        public SubPropertyContext() : base()
        {
            Cardinality = 1;
            Name = string.Empty;
            // -1 marks a context whose start position has not been given; the default cardinality
            // is 1.
            StartIndex = -1;
        }

        public SubPropertyContext(String name, int cardinality, int startIndex) : base()
        {
            Cardinality = cardinality;
            StartIndex = startIndex;
            Name = name;
        }

        public int Cardinality { get; set; }
        public int StartIndex { get; set; }
        public String Name { get; set;  }

        public override bool Equals(object obj)
        {
            if (obj is SubPropertyContext) return this.Equals((SubPropertyContext)obj);
            return false;
        }

        public bool Equals(SubPropertyContext other)
        {
            // A null argument is never equal; the base equality must hold before the three fields
            // are compared.
            if (other == null) return false;
            if (!base.Equals(other)) return false;
            return Cardinality == other.Cardinality && StartIndex == other.StartIndex && Name == other.Name;
        }
    }
}
