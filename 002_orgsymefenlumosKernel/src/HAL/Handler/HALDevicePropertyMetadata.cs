using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    /// <summary>
    /// Which DMX channels (offsets in the device, -1 = unused) a handler uses for a property. A
    /// handler without own channels groups the metadata of its nested handlers as children.
    /// </summary>
    [Serializable]
    public class HALDevicePropertyMetadata
    {
        private readonly List<HALDevicePropertyMetadata> _childMetadata = new List<HALDevicePropertyMetadata>();

        public HALDevicePropertyMetadata() : this(-1, -1, -1, -1)
        {
        }

        public HALDevicePropertyMetadata(int dmxOffset, int fineDmxOffset, int ultraDmxOffset, int ultraFineDmxOffset)
        {
            DMXOffset = dmxOffset;
            FineDMXOffset = fineDmxOffset;
            UltraDMXOffset = ultraDmxOffset;
            UltraFineDMXOffset = ultraFineDmxOffset;
        }

        public string Name { get; set; }

        public int DMXOffset { get; private set; }
        public int FineDMXOffset { get; private set; }
        public int UltraDMXOffset { get; private set; }
        public int UltraFineDMXOffset { get; private set; }

        public ReadOnlyCollection<HALDevicePropertyMetadata> ChildMetadata
        {
            get { return _childMetadata.AsReadOnly(); }
        }

        /// <summary>
        /// Null is ignored, so nested handlers without metadata can be passed as they are.
        /// </summary>
        public void AddChildMetadata(HALDevicePropertyMetadata child)
        {
            if (child != null)
                _childMetadata.Add(child);
        }

        public void AddChildMetadata(IEnumerable<HALDevicePropertyMetadata> children)
        {
            if (children == null) return;
            foreach (var child in children)
                AddChildMetadata(child);
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}/{2}/{3}/{4}] +{5}", Name, DMXOffset, FineDMXOffset, UltraDMXOffset, UltraFineDMXOffset, _childMetadata.Count);
        }
    }
}
