/*
 * A scene entry of type VALUE that keeps all its data in the base class. It adds only cloning
 * under a new GUID and a display string.
 */
using System;
using org.symefen.lumos.Kernel.Scene.Preset;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    public class SceneEntry : AbstractSceneEntry
    {
        internal SceneEntry(String id) : base(id, ESceneEntryType.VALUE) { }

        protected override AbstractSceneEntry CreateClonedInstance()
        {
            return new SceneEntry(Guid.NewGuid().ToString());
        }

        public override string ToString()
        {
            // Names the value's property when set, otherwise the bare type name.
            if (this.PropertyValue != null)
                return "SceneEntry (" + this.PropertyValue.Property.Name + ")";
            return "SceneEntry";
        }

        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(SceneEntry));
    }
}
