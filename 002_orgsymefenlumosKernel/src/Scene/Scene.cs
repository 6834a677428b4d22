/*
 * Defines the ordinary scene type, which adds no state of its own. A clone gets only a new GUID id
 * here, and ToString labels it as a cue with its name and GUI number.
 */
using System;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene
{
    public sealed class Scene : AbstractScene
    {
        private readonly static ILumosLog log = LumosLogger.getInstance(typeof(Scene));

        internal Scene(String id) : base(id, ESceneType.SCENE) { }

        protected override AbstractScene CreateClonedInstance()
        {
            Scene cloned = new Scene(Guid.NewGuid().ToString());
            return cloned;
        }

        public override String ToString()
        {
            return String.Format("Cue: {0}, {1}", Name, GUINumber.ToString());
        }
    }
}
