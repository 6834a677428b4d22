using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// An attachable of a property value together with the name of the sub-property it is attached
    /// to (null for the whole property). Two contexts are equal when they hold the same kind of
    /// attachable (type and name) on the same sub-property; parameter values are not compared.
    /// </summary>
    [Serializable]
    public sealed class GUIAttachableContext : IEquatable<GUIAttachableContext>
    {
        private readonly IGUIPropertyAttachable attachable;
        private readonly string attachedToSubProperty;

        public GUIAttachableContext(IGUIPropertyAttachable attachable, string attachedToSubProperty)
        {
            this.attachable = attachable;
            this.attachedToSubProperty = attachedToSubProperty;
        }

        public IGUIPropertyAttachable Attachable => attachable;

        public string AttachedToSubProperty => attachedToSubProperty;

        public override bool Equals(object obj)
        {
            return Equals(obj as GUIAttachableContext);
        }

        public bool Equals(GUIAttachableContext other)
        {
            if (other == null) return false;
            if (!Equals(attachedToSubProperty, other.attachedToSubProperty)) return false;
            if (attachable == null || other.attachable == null) return attachable == other.attachable;
            return Equals(attachable.Type, other.attachable.Type) && Equals(attachable.Name, other.attachable.Name);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = attachedToSubProperty != null ? attachedToSubProperty.GetHashCode() : 0;
                if (attachable != null && attachable.Name != null) hash = hash * 397 ^ attachable.Name.GetHashCode();
                return hash;
            }
        }
    }
}
