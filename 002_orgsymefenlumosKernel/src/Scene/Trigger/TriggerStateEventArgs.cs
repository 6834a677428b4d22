using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// Passes the state of a trigger on a scene list to listeners. SceneID may be absent when no
    /// scene is current.
    /// </summary>
    public class TriggerStateEventArgs : EventArgs
    {
        /// <summary>
        /// Die ID der SceneList auf der der Trigger definiert ist.
        /// </summary>
        public readonly String SceneListID;

        /// <summary>
        /// Die ID der aktuellen Szene (wenn der Wert vorhanden bzw. belegt ist).
        /// </summary>
        public readonly String SceneID;

        /// <summary>
        /// Weiterführende Informationen zum Zustand des Triggers.
        /// </summary>
        public readonly ETriggerState TriggerState;

        public TriggerStateEventArgs(String sceneListId, String sceneId, ETriggerState triggerState)
        {
            SceneListID = sceneListId;
            SceneID = sceneId;
            TriggerState = triggerState;
        }
    }
}
