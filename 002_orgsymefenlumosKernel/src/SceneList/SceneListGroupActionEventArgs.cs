using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Repräsentiert die Information über die betroffenen Scenelisten einer Gruppen-Operation, wie C-14K.
    /// </summary>
    public class SceneListGroupActionEventArgs : EventArgs
    {
        /// <summary>
        /// Die ID der Scenelist von der die Operation ausgelöst wurde.
        /// </summary>
        public readonly string SourceSceneListID;

        /// <summary>
        /// Liste der Scenelists, auf die die Operation angewendet wird.
        /// </summary>
        public readonly IEnumerable<ISceneList> ProcessedSceneLists;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="SceneListGroupActionEventArgs"/>-Klasse.
        /// </summary>
        /// <param name="source">Die ID der Scenelist von der die Operation ausgelöst wurde.</param>
        /// <param name="lists">Liste der betroffenen Scenelists.</param>
        public SceneListGroupActionEventArgs(string source, IEnumerable<ISceneList> lists)
        {
            SourceSceneListID = source;
            ProcessedSceneLists = lists;
        }
    }
}
