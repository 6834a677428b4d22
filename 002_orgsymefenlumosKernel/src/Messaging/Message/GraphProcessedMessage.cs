using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A graph was processed; holds the preview texts of the ports that got values. A newer
    /// result of the same graph replaces a waiting one.
    /// </summary>
    [Serializable]
    public class GraphProcessedMessage : AbstractMessage {
        public GraphProcessedMessage(string graphID, Dictionary<GraphNodePortID, string> previewValues) {
            GraphID = graphID;
            PreviewValues = previewValues;
        }

        public string GraphID { get; private set; }
        public Dictionary<GraphNodePortID, string> PreviewValues { get; private set; }

        public override string UniqueID {
            get { return GraphID; }
        }
    }
}
