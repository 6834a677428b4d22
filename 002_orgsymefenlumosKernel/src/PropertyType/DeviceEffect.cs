using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// One slot of an effect (prism, frost, animation wheel...): its caption, the effect kind
    /// (Type, "open" for the slot without effect), the effect wheel and the slot index.
    /// </summary>
    [Serializable]
    public class DeviceEffect : IEnumObject
    {
        public DeviceEffect(string caption, int effectIndex, string type, int index)
        {
            Caption = caption;
            EffectIndex = effectIndex;
            Type = type;
            Index = index;
        }

        public string Caption { get; private set; }

        /// <summary>
        /// The effect wheel this slot belongs to.
        /// </summary>
        public int EffectIndex { get; private set; }

        public string Type { get; private set; }

        public int Index { get; private set; }

        /// <summary>
        /// Name of the image resource of this effect, or null.
        /// </summary>
        public string EffectImage { get; set; }

        public bool IsOpen => string.Equals(Type, "open", StringComparison.OrdinalIgnoreCase);

        public string ID => Type + ":" + Caption;

        string IEnumObject.ImageFile => EffectImage;

        public override bool Equals(object obj)
        {
            DeviceEffect other = obj as DeviceEffect;
            return other != null && other.EffectIndex == EffectIndex && other.Index == Index
                && string.Equals(other.Type, Type, StringComparison.OrdinalIgnoreCase) && Equals(other.Caption, Caption);
        }

        public override int GetHashCode()
        {
            return (Caption?.GetHashCode() ?? 0) ^ Index * 31 ^ EffectIndex;
        }

        public override string ToString()
        {
            return Caption;
        }
    }
}
