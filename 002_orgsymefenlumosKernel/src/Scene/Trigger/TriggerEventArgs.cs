using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// Stellt Informationen über einen anstehenden Trigger zur Verfügung.
    /// </summary>
    public class TriggerEventArgs : EventArgs
    {
        /// <summary>
        /// Die ID der aktuellen Szene
        /// </summary>
        public readonly String SceneID;

        /// <summary>
        /// Der Index der aktuellen Szene (in der Liste!)
        /// </summary>
        public readonly int SceneIndex;

        /// <summary>
        /// Der Timestamp des Triggers
        /// </summary>
        public readonly long TriggerOffset;

        /// <summary>
        /// Gibt an, wie mit TriggerOffset umzugehen ist.
        /// </summary>
        [Flags]
        public enum EOffsetOptions
        {
            /// <summary>
            /// Interpretiere TriggerOffset als relativen Wert. D.h. die Eigenschaft darf nicht 
            ///  konstant verändert werden, sondern muss sich wie eine Geschwindigkeitsänderung
            ///  verhalten.
            /// </summary>
            NONE = 0,
            /// <summary>
            /// Interpretiere TriggerOffset als absoluten Wert. D.h. die Eigenschaft darf konstant
            /// verändert werden. Alle bereits vorhandenen Sequenzen sind zu löschen und durch die
            /// neue zu ersetzen.
            /// </summary>
            ABSOLUTE = 1,
            /// <summary>
            /// Verschiebe den TriggerOffset um den aktuellen Fadezeit.
            /// </summary>
            PLUS_FADETIME = 2
        }

        /// <summary>
        /// Tells the receiver how to use TriggerOffset. The values are flags, so ABSOLUTE and
        /// PLUS_FADETIME can be combined.
        /// </summary>
        public readonly EOffsetOptions Options;

        /// <summary>
        /// The initial reason that the scene was triggered
        /// </summary>
        public readonly ETriggerReason Reason;

        /// <summary>
        /// Initialisiert ein neues TriggerEventArgs (alle Parameter sind Pflicht).
        /// </summary>
        /// <param name="sceneId"></param>
        /// <param name="sceneIndex"></param>
        /// <param name="triggerOffset"></param>
        public TriggerEventArgs(String sceneId, int sceneIndex, long triggerOffset, EOffsetOptions options)
            : this(sceneId, sceneIndex, triggerOffset, options, ETriggerReason.UNKNOWN)
        { }

        /// <summary>
        /// Initialisiert ein neues TriggerEventArgs (alle Parameter sind Pflicht).
        /// </summary>
        /// <param name="sceneId"></param>
        /// <param name="sceneIndex"></param>
        /// <param name="triggerOffset"></param>
        public TriggerEventArgs(String sceneId, int sceneIndex, long triggerOffset, EOffsetOptions options, ETriggerReason reason)
        {
            // All fields are readonly and are set only here, so the arguments cannot change after
            // they are built.
            SceneID = sceneId;
            SceneIndex = sceneIndex;
            TriggerOffset = triggerOffset;
            Options = options;
            Reason = reason;
        }
    }
}
