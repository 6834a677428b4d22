/*
 * Event payload describing a scene fade at one moment: current and previous fade percentage,
 * remaining delay, fade and scene time, the scene index, its state and its direction. Every field
 * is readonly and set once by the constructor, so no handler can change what later handlers see.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    public class FadeEventArgs : EventArgs
    {
        public enum ESceneState { STARTED, FADING, STOPPED };

        public readonly double FadePercent;
        public readonly double OldFadePercent;
        public readonly long DelayTimeLeft;
        public readonly long FadeTimeLeft;
        public readonly long SceneDurationLeft;
        public readonly int SceneIndex;
        public readonly ESceneState State;
        public readonly bool FadeIn;

        public FadeEventArgs(double fadePercent, double oldFadePercent, long delayTimeLeft, long fadeTimeLeft, long sceneDurationLeft, int sceneIndex, ESceneState state, bool fadeIn)
        {
            this.FadePercent = fadePercent;
            this.OldFadePercent = oldFadePercent;
            this.DelayTimeLeft = delayTimeLeft;
            this.FadeTimeLeft = fadeTimeLeft;
            this.SceneDurationLeft = sceneDurationLeft;
            this.SceneIndex = sceneIndex;
            this.State = state;
            this.FadeIn = fadeIn;
        }
    }
}
