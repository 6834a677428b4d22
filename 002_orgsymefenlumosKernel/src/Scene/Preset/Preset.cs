/*
 * Implements a preset as an entry container whose identity is its ID: equality and hashing use the
 * ID when it is set. A preset also counts as containing another when any of its entries does.
 * highlight wraps copies of the entries in a new scene with the preset's delay, fade and its own
 * timestamp, then pushes that scene into a mixer register.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.Scene.Preset
{
    public class Preset : AbstractEntryContainer, IPreset
    {
        /// <summary>
        /// Created once per preset from its ID and reused as the filter timestamp of every scene
        /// that highlight builds.
        /// </summary>
        private readonly RealtimeTimestamp presetTimestamp;

        public Preset(string id) : base(id)
        {
            presetTimestamp = new RealtimeTimestamp(id);
        }

        public override string FQN { get { return "/Preset/" + ID; } }

        public bool containsPreset(IPreset preset)
        {
            // Uses the ID-based Equals below, so a different instance with the same ID also
            // matches.
            if (preset.Equals(this)) return true;
            return SceneEntrys.Any(c => c.containsPreset(preset));
        }

        public org.symefen.lumos.Kernel.PropertyValue.IPropertyValue getPropertyValue(DeviceProperties.IDeviceProperty property)
        {
            // Returns the value of the first entry for this property, or null when no entry has
            // it.
            foreach(ISceneEntry entry in SceneEntrys)
                if(entry.DeviceProperty.Equals(property))
                    return entry.PropertyValue;
            return null;
        }

        public override bool Equals(object obj)
        {
            // Equals and GetHashCode both fall back to the base behaviour when ID is null, which
            // keeps the two consistent.
            if (obj is IPreset && this.ID != null)
                return ID.Equals(((IPreset)obj).ID);
            else
                return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            if (this.ID != null)
                return this.ID.GetHashCode();
            else
                return base.GetHashCode();
        }

        public IPreset copy()
        {
            // Returns this same instance, not a new preset.
            return this;
        }

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Preset));

        public object lookupPreset(string[] parts, int pointer)
        {
            return lookupEntryContainer(parts, pointer);
        }

        public void highlight(IMixerRegister targetRegister)
        {
            IScene scene = SceneFactory.CreateScene(null);
            // Events stay suspended while delay, fade, timestamp and entries are set, and are
            // resumed before the scene is pushed.
            scene.SuspendEntryChangedEvent();
            scene.Delay = Delay;
            scene.Fade = Fade;
            scene.FilterTimestamp = presetTimestamp;
            scene.addSceneEntrys(SceneEntrys.Select(c => c.copy()));
            scene.ResumeEntryChangedEvent();
            FadeTools.PushSceneInRegister(targetRegister, scene);
        }
    }
}
