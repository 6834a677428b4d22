using System;

namespace org.symefen.lumos.Kernel.Resource.Serializer {
    /// <summary>
    /// Names the value type a fanned value container supports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class SupportsTypeAttribute : Attribute {
        public SupportsTypeAttribute(Type type) {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
