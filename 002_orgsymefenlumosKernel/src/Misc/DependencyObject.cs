using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// An object that depends on another one (e.g. a cue using a device), with the solutions its
    /// engine offers. The user picks one as Solution and the object goes back to the engine
    /// named by EngineID.
    /// </summary>
    [Serializable]
    public class DependencyObject
    {
        private readonly List<DependencySolution> possibleSolutions = new List<DependencySolution>();

        public DependencyObject(string id, string type, string name, string engineID, string fqn)
        {
            ID = id;
            Type = type;
            Name = name;
            EngineID = engineID;
            FQN = fqn;
        }

        public string ID { get; private set; }

        /// <summary>
        /// What kind of object this is, for the user (e.g. "Cue").
        /// </summary>
        public string Type { get; private set; }

        public string Name { get; private set; }

        public string EngineID { get; private set; }

        public string FQN { get; private set; }

        public ReadOnlyCollection<DependencySolution> PossibleSolutions
        {
            get { return possibleSolutions.AsReadOnly(); }
        }

        /// <summary>
        /// The chosen solution; null while none is chosen.
        /// </summary>
        public DependencySolution Solution { get; set; }

        public void AddPossibleSolution(DependencySolution solution)
        {
            possibleSolutions.Add(solution);
        }

        public override string ToString()
        {
            return Type + " " + Name;
        }
    }
}
