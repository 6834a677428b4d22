/*
 * Holds the region patches of a Rows x Columns matrix in a list guarded by a lock on the list;
 * reads return copies. Rows and Columns are applied only when FilteredPatches is read, so patches
 * outside a smaller matrix are kept and are served again once it grows. Nulls are dropped on add,
 * but duplicates are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.HAL.Handler.Matrix;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// The patching of a matrix of Rows x Columns pixels: each patch places a device (one pixel or
    /// a sub-matrix) on a region. Only patches that lie inside the matrix are served.
    /// </summary>
    [Serializable]
    public class MatrixPatching : IDevicePatching<MatrixPatch>
    {
        private readonly List<MatrixPatch> _patches = new List<MatrixPatch>();

        public MatrixPatching(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
        }

        public int Rows { get; set; }

        public int Columns { get; set; }

        public IEnumerable<MatrixPatch> AllPatches
        {
            get { lock (_patches) return _patches.ToList(); }
        }

        public IEnumerable<MatrixPatch> FilteredPatches
        {
            get
            {
                // Columns bound X and Right, Rows bound Y and Bottom; with 4 rows and 8 columns, a
                // region whose Right is 8 passes, while one whose Right is 9 is left out.
                lock (_patches)
                    return _patches.Where(c => c.Region.X >= 0 && c.Region.Y >= 0 && c.Region.Right <= Columns && c.Region.Bottom <= Rows).ToList();
            }
        }

        public void ClearPatches()
        {
            lock (_patches) _patches.Clear();
        }

        public void AddPatches(IEnumerable<MatrixPatch> patches)
        {
            lock (_patches) _patches.AddRange(patches.Where(c => c != null));
        }

        public bool RemovePatch(string deviceID)
        {
            // Removes every patch of that device, as one device can hold several regions; returns
            // true if at least one was removed.
            lock (_patches) return _patches.RemoveAll(c => Equals(c.DeviceID, deviceID)) > 0;
        }

        public void RemovePatches(IEnumerable<string> deviceIDs)
        {
            HashSet<string> ids = new HashSet<string>(deviceIDs);
            lock (_patches) _patches.RemoveAll(c => ids.Contains(c.DeviceID));
        }

        public override string ToString()
        {
            return Rows + "x" + Columns + ": " + string.Join(", ", AllPatches);
        }
    }
}
