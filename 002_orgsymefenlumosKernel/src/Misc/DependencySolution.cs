using System;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// One way to resolve a dependency, as offered to the user: an ID the engine acts on, a name
    /// and a description.
    /// </summary>
    [Serializable]
    public class DependencySolution
    {
        public DependencySolution(string id, string name, string description)
        {
            ID = id;
            Name = name;
            Description = description;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
