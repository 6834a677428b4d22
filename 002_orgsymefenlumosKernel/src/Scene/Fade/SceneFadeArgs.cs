/*
 * Event payload for scene fade progress. Percent, scene index and fade type are fixed at
 * construction, while the optional timing properties stay null unless the sender sets them.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    public class SceneFadeArgs : EventArgs
    {
        /// <summary>
        /// From 0 - 1
        /// </summary>
        public readonly double Percent;
        public readonly int SceneIndex;
        public readonly EFadeType Type;

        public SceneFadeArgs(double p, int index, EFadeType type)
        {
            this.Percent = p;
            this.SceneIndex = index;
            this.Type = type;
        }

        /// <summary>
        /// For CrossFade
        /// </summary>
        public Int64? FadeTimeLeft { get; set; }

        public Int64? DelayTimeLeft { get; set; }
        public Int64? DurationTimeLeft { get; set; }
        public Int64? ItemOffset { get; set; }
        public Int64? ItemDuration { get; set; }
    }
}
