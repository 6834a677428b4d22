/*
 * Wraps a fanned value container with a fixture count and lets children, one per index, read their
 * own entry. The constructor resolves the container through FannedValueManager and keeps the
 * result as a snapshot. GetFannedValue on the root or on the last child resolves it again with the
 * given data type and replaces the parent's snapshot, which children read by index.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Scene.Fanning.Parameter
{
    public class FannedParameter
    {

        public FannedParameter Parent { get; private set; }

        public Boolean IsChild { get; private set; } = false;

        public Int32 Index { get; private set; } = -1;

        public IFannedValueContainer FannedValue { get; }

        public Int32 Count { get; }

        public object[] SnapshotFannedValue { get; private set; }

        public FannedParameter(IFannedValueContainer fannedValue, int count)
        {
            FannedValue = fannedValue;
            Count = count;
            SnapshotFannedValue = FannedValueManager.getInstance().convertToValueInstanceReplaceParameter(FannedValue, Count).getFannedValues(Count);
        }

        public FannedParameter GetChild(int index)
        {
            // The child builds its own snapshot from the same container and count, but
            // GetFannedValue reads the parent's.
            FannedParameter child = new FannedParameter(FannedValue, Count);
            child.IsChild = true;
            child.Index = index;
            child.Parent = this;
            return child;
        }

        public Object GetFannedValue(String parameterDataType = "Hz")
        {
            // The root (Index −1) and the last child resolve again. The root returns the resolved
            // instance, and the last child falls through to read the refreshed snapshot.
            if (Index == -1 || Index == Count -1)
            {
                var af = FannedValueManager.getInstance().convertToValueInstanceReplaceParameter(FannedValue, Count, parameterDataType);
                if (Parent != null)
                    Parent.SnapshotFannedValue = af.getFannedValues(Parent.Count);
                if (Index == -1) return af;
            }
            // The index wraps by the snapshot length: with 4 entries, index 5 reads entry 1.
            return Parent.SnapshotFannedValue[Index % Parent.SnapshotFannedValue.Length];
        }
    }
}
