using System;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Something the user has to do in a project, e.g. check a cue that could not be loaded
    /// completely. Saved with the project; two to-dos with the same ID are the same.
    /// </summary>
    [Serializable]
    public sealed class ProjectToDo
    {
        public ProjectToDo(string id, string name, string description)
        {
            ID = id;
            Name = name;
            Description = description;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public override bool Equals(object obj)
        {
            ProjectToDo other = obj as ProjectToDo;
            return other != null && string.Equals(ID, other.ID);
        }

        public override int GetHashCode()
        {
            return ID == null ? 0 : ID.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
