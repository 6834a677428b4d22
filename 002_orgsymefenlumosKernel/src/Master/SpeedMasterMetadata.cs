/*
 * Takes a serializable snapshot of a speed master for the GUI. The setters are private and only
 * the constructor sets them, so the copy stays as it was when taken.
 */
using System;

namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// A copy of a speed master's state for the GUI.
    /// </summary>
    [Serializable]
    public class SpeedMasterMetadata : ISpeedMaster
    {
        public SpeedMasterMetadata(SpeedMaster master)
        {
            ID = master.ID;
            Name = master.Name;
            Number = master.Number;
            // SpeedMaster clamps FaderValue to 0..1, so the GUI can get the speed in Hz as
            // FaderValue times TopBound. A new master gives 0.5 × 4 = 2 Hz.
            FaderValue = master.FaderValue;
            TopBound = master.TopBound;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public uint Number { get; private set; }

        public double FaderValue { get; private set; }

        public double TopBound { get; private set; }
    }
}
