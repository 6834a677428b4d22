using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// What depends on an object: the dependent objects directly below it and child metadata that
    /// group further ones (e.g. the cues of one cue list).
    /// </summary>
    [Serializable]
    public class DependencyMetadata
    {
        private readonly List<DependencyObject> dependencys = new List<DependencyObject>();
        private readonly List<DependencyMetadata> children = new List<DependencyMetadata>();

        public DependencyMetadata(string id, string type, string name, string fqn)
        {
            ID = id;
            Type = type;
            Name = name;
            FQN = fqn;
        }

        public string ID { get; private set; }

        /// <summary>
        /// What kind of object this is, for the user (e.g. "Cuelist").
        /// </summary>
        public string Type { get; private set; }

        public string Name { get; private set; }

        public string FQN { get; private set; }

        public ReadOnlyCollection<DependencyObject> Dependencys
        {
            get { return dependencys.AsReadOnly(); }
        }

        public ReadOnlyCollection<DependencyMetadata> Children
        {
            get { return children.AsReadOnly(); }
        }

        public void AddDependency(DependencyObject dependency)
        {
            dependencys.Add(dependency);
        }

        public void AddChild(DependencyMetadata child)
        {
            children.Add(child);
        }

        /// <summary>
        /// Removes the dependent objects the predicate matches, here and in all children.
        /// </summary>
        public void RemoveDependencys(Predicate<DependencyObject> match)
        {
            dependencys.RemoveAll(match);
            children.ForEach(c => c.RemoveDependencys(match));
        }

        public override string ToString()
        {
            return Type + " " + Name;
        }
    }
}
