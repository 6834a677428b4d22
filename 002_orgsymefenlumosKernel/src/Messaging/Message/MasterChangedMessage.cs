using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A master (grand, group, speed or parameter master) was added, removed or changed.
    /// </summary>
    [Serializable]
    public class MasterChangedMessage : AbstractChangedMessage {
        /// <summary>
        /// The kind of master. Several names stand for the same kind.
        /// </summary>
        public enum EMasterChangeType {
            GRAND,
            GRANDMASTER = GRAND,
            INTENSITY = GRAND,
            GROUP,
            GroupMaster = GROUP,
            SPEED,
            SpeedMaster = SPEED,
            PARAMETER,
            ParameterMaster = PARAMETER
        }

        public MasterChangedMessage(string masterID, EMasterChangeType masterType, EChangeType type) : base(type) {
            MasterID = masterID;
            MasterType = masterType;
        }

        public string MasterID { get; private set; }
        public EMasterChangeType MasterType { get; private set; }
    }
}
