/*
 * Event payload for a scene wait, built either from a time and percentage to wait for or from a
 * wait text. Both public constructors chain to the private one for scene index and ID; fields the
 * chosen constructor leaves unset keep their initial null, empty or false values.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    public class WaitEventArgs : EventArgs
    {
        public readonly int SceneIndex;
        public readonly string SceneID;
        public readonly long? MsToWait = null;
        public readonly double? PercentToWait = null;
        public readonly string WaitText = "";
        public readonly bool Absolute = false;

        private WaitEventArgs(int sceneIndex, string sceneId)
        {
            this.SceneIndex = sceneIndex;
            this.SceneID = sceneId;
        }

        public WaitEventArgs(long msToWait, double percentToWait, bool absolute, string sceneId, int sceneIndex) : this (sceneIndex, sceneId)
        {
            this.MsToWait = msToWait;
            this.PercentToWait = percentToWait;
            this.Absolute = absolute;

        }

        public WaitEventArgs(String WaitText, string sceneId, int sceneIndex) : this (sceneIndex, sceneId)
        {
            this.WaitText = WaitText;
        }
    }
}
