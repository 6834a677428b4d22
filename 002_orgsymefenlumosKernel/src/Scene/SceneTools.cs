/*
 * Static helpers that build or update one scene from another. CreateFromPreset and
 * CopyPropertiesTo place all their writes between SuspendEntryChangedEvent and
 * ResumeEntryChangedEvent on the scene being changed. CreateFromPreset turns a preset scene into a
 * plain scene, AttachComment appends text to a scene's GUI comment, and CopyPropertiesTo copies
 * name, timing and GUI flags, but not entries.
 */
using System;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Preset;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// Class for some scene helpers.
    /// </summary>
    public static class SceneTools
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (SceneTools));

        public static IScene CreateFromPreset(PresetScene presetScene)
        {
            IScene scene = SceneFactory.CreateScene(null);
            scene.SuspendEntryChangedEvent();
            scene.Replace(presetScene);
            scene.Fade = presetScene.Fade;
            scene.Delay = presetScene.Delay;
            // Down fade and down delay are copied only when the source has them explicitly set.
            // Otherwise the new scene keeps its own values.
            if (presetScene.IsFadeDownSet)
            {
                scene.FadeDown = presetScene.FadeDown;
            }

            if (presetScene.IsDelayDownSet)
            {
                scene.DelayDown = presetScene.DelayDown;
            }

            // The comment is added before the name is copied. Both writes still happen while
            // events are suspended.
            AttachComment(scene, "Merge from deleted Preset");
            scene.Name = presetScene.Name;
            scene.ResumeEntryChangedEvent();
            return scene;
        }


        public static void AttachComment(IScene s, String comment)
        {
            // Null or whitespace-only comments are ignored. Otherwise the trimmed text is either
            // set or appended after " |". For example, "A" followed by "  B " gives "A |B".
            if (String.IsNullOrWhiteSpace(comment))
                return;
            comment = comment.Trim();
            if (String.IsNullOrEmpty(s.GUIComment))
            {
                s.GUIComment = comment;
            }
            else
            {
                s.GUIComment += " |" + comment;
            }
        }

        /// <summary>
        /// Use this as an extension method on the source scene. DelayDown and FadeDown are copied
        /// only when set on the source, so any existing values on the target survive.
        /// </summary>
        public static void CopyPropertiesTo(this IScene source, IScene target)
        {
            target.SuspendEntryChangedEvent();

            target.Name = source.Name;

            target.Delay = source.Delay;
            target.Fade = source.Fade;

            if (source.IsDelayDownSet)
                target.DelayDown = source.DelayDown;
            if (source.IsFadeDownSet)
                target.FadeDown = source.FadeDown;
            target.GUIAutoprepareEnabled = source.GUIAutoprepareEnabled;
            target.GUIComment = source.GUIComment;
            target.GUISceneEnabled = source.GUISceneEnabled;
            target.TakeFades = source.TakeFades;

            target.ResumeEntryChangedEvent();
        }
    }
}
