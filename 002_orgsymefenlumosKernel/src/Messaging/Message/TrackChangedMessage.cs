using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A track of a timecode was added, removed or changed.
    /// </summary>
    [Serializable]
    public class TrackChangedMessage : AbstractChangedMessage {
        public TrackChangedMessage(string trackID, EChangeType type) : base(type) {
            TrackID = trackID;
        }

        public string TrackID { get; private set; }
    }
}
