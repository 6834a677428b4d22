using System;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Time;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// The progress of a fade, of a wait before a scene or of a release in a scene list; a newer
    /// progress of the same scene replaces a waiting one.
    /// </summary>
    [Serializable]
    public class FadeChangedMessage : AbstractMessage {
        public FadeChangedMessage(double percent, long? fadeTime, long? delayTime, long? durationTime, string sceneListID, int sceneIndex)
            : this(sceneListID, sceneIndex) {
            FadePercent = percent;
            FadeTimeLeft = fadeTime;
            DelayTimeLeft = delayTime;
            SceneDurationLeft = durationTime;
        }

        /// <summary>
        /// A wait of msToWait ms, percentToWait of it passed.
        /// </summary>
        public FadeChangedMessage(long msToWait, double percentToWait, string sceneListID, int sceneIndex)
            : this(sceneListID, sceneIndex) {
            MsToWait = msToWait;
            FadePercent = percentToWait;
        }

        /// <summary>
        /// A wait described by a text (e.g. the trigger that is waited for).
        /// </summary>
        public FadeChangedMessage(string waitText, string sceneListID, int sceneIndex)
            : this(sceneListID, sceneIndex) {
            WaitText = waitText;
        }

        private FadeChangedMessage(string sceneListID, int sceneIndex) {
            SceneListID = sceneListID;
            SceneIndex = sceneIndex;
        }

        public EFadeType Type { get; set; }
        public string SceneListID { get; private set; }
        public int SceneIndex { get; private set; }
        public double FadePercent { get; private set; }
        public long? FadeTimeLeft { get; private set; }
        public long? DelayTimeLeft { get; private set; }
        public long? SceneDurationLeft { get; private set; }
        public long? MsToWait { get; private set; }
        public string WaitText { get; private set; }

        /// <summary>
        /// The progress as text: the wait text, the time still to wait or the percent.
        /// </summary>
        public string FadeValueFormated {
            get {
                if (WaitText != null) return WaitText;
                if (MsToWait.HasValue) return new TimeConverter().FormatTime(MsToWait.Value);
                return Math.Round(FadePercent).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            }
        }

        public override string UniqueID {
            get { return SceneListID + "/" + SceneIndex; }
        }
    }
}
