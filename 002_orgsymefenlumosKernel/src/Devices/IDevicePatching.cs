using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// Which devices a wrapping device (matrix, colour bridge) drives, as a list of patches.
    /// </summary>
    public interface IDevicePatching<TPatch>
    {
        IEnumerable<TPatch> AllPatches { get; }

        /// <summary>
        /// The patches that can be served now (e.g. inside the matrix).
        /// </summary>
        IEnumerable<TPatch> FilteredPatches { get; }

        void ClearPatches();

        void AddPatches(IEnumerable<TPatch> patches);

        /// <summary>
        /// Removes the patches of the device; true if there were any.
        /// </summary>
        bool RemovePatch(string deviceID);

        void RemovePatches(IEnumerable<string> deviceIDs);
    }
}
