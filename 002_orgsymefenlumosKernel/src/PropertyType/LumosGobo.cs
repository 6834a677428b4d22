using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// The gobo value of a beam with several gobo wheels: either one generic gobo that the HAL
    /// matches to a wheel, or a gobo per wheel (by wheel index). As an enum entry it stands for its
    /// generic (or first) gobo.
    /// </summary>
    [Serializable]
    public class LumosGobo : IEnumObject, ILumosValue
    {
        /// <summary>
        /// Sub-properties of the gobo wheels are named "Gobowheel n" (n = wheel index + 1).
        /// </summary>
        public const string GOBOWHEEL_SUB_NAME = "Gobowheel";

        private Gobo _generic;
        private readonly SortedDictionary<int, Gobo> _wheelGobos = new SortedDictionary<int, Gobo>();

        [Obsolete("only intended for cloning and empty values")]
        public LumosGobo()
        {
        }

        /// <summary>
        /// A gobo of a wheel fills that wheel, a wheelless gobo becomes the generic one.
        /// </summary>
        public static implicit operator LumosGobo(Gobo gobo)
        {
            if (gobo == null) return null;
#pragma warning disable CS0618
            LumosGobo lg = new LumosGobo();
#pragma warning restore CS0618
            if (gobo.GobowheelIndex >= 0)
                lg._wheelGobos[gobo.GobowheelIndex] = gobo;
            else
                lg._generic = gobo;
            return lg;
        }

        public static int GetGobowheelIndex(string subName)
        {
            return LumosDouble.WheelIndexFromSubName(subName);
        }

        public Gobo GenericGobowheelGobo => _generic;

        public bool HasOnlyGenericGobowheelGobo => _generic != null && _wheelGobos.Count == 0;

        /// <summary>
        /// The gobo set for the given wheel, or null.
        /// </summary>
        public Gobo GetValueFor(int gobowheelIndex)
        {
            Gobo g;
            return _wheelGobos.TryGetValue(gobowheelIndex, out g) ? g : null;
        }

        /// <summary>
        /// Sets (null: removes) the gobo of a wheel; returns true if it changed.
        /// </summary>
        public bool SetGobowheelValue(int gobowheelIndex, Gobo gobo)
        {
            Gobo old = GetValueFor(gobowheelIndex);
            if (Equals(old, gobo)) return false;
            if (gobo == null)
                _wheelGobos.Remove(gobowheelIndex);
            else
                _wheelGobos[gobowheelIndex] = gobo;
            return true;
        }

        /// <summary>
        /// The generic gobo, or else the first gobo that isn't open, or else the first one.
        /// </summary>
        public Gobo ToGobo(bool clone)
        {
            Gobo g = _generic ?? _wheelGobos.Values.FirstOrDefault(c => !c.IsOpen) ?? _wheelGobos.Values.FirstOrDefault();
            return clone ? g?.Clone() : g;
        }

        public object Clone()
        {
#pragma warning disable CS0618
            LumosGobo lg = new LumosGobo();
#pragma warning restore CS0618
            lg._generic = _generic?.Clone();
            foreach (var kvp in _wheelGobos) lg._wheelGobos[kvp.Key] = kvp.Value.Clone();
            return lg;
        }

        public object GetSubValue(string subName)
        {
            int index = GetGobowheelIndex(subName);
            return index < 0 ? null : GetValueFor(index);
        }

        public bool SetSubValue(string subName, object value)
        {
            int index = GetGobowheelIndex(subName);
            if (index < 0) return false;
            Gobo g = value as Gobo ?? (value as LumosGobo)?.ToGobo(false);
            if (g == null) return false;
            return SetGobowheelValue(index, g);
        }

        string IEnumObject.ID => ToGobo(false)?.ID;

        int IEnumObject.Index => ToGobo(false)?.Index ?? -1;

        public string Caption => ToGobo(false)?.Caption;

        string IEnumObject.ImageFile => ToGobo(false)?.ImageFile;

        public override bool Equals(object obj)
        {
            LumosGobo other = obj as LumosGobo;
            return other != null && Equals(other._generic, _generic) && other._wheelGobos.Count == _wheelGobos.Count
                && _wheelGobos.All(kvp => Equals(other.GetValueFor(kvp.Key), kvp.Value));
        }

        public override int GetHashCode()
        {
            return _wheelGobos.Values.Aggregate(_generic?.GetHashCode() ?? 0, (h, g) => h * 31 + g.GetHashCode());
        }

        public override string ToString()
        {
            if (_wheelGobos.Count == 0) return _generic?.ToString() ?? string.Empty;
            return string.Join(" | ", _wheelGobos.Values.Select(c => c.ToString()));
        }
    }
}
