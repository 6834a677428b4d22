using System;
using System.Text.RegularExpressions;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// One trigger expression a scene trigger supports: its Name (as typed for a cue, e.g.
    /// "wait"), the Expression a trigger value has to match completely, and Examples of valid
    /// values for the GUI. Two objects are the same expression when their names are equal,
    /// ignoring case, as the SceneTriggerManager looks them up.
    /// </summary>
    [Serializable]
    public sealed class TriggerObject
    {
        public TriggerObject(Regex expression, string name, params string[] examples)
        {
            if (expression == null) throw new ArgumentNullException("expression");
            if (name == null) throw new ArgumentNullException("name");
            Expression = expression;
            Name = name;
            Examples = examples ?? new string[0];
        }

        public Regex Expression { get; private set; }

        public string Name { get; private set; }

        public string[] Examples { get; private set; }

        public override bool Equals(object obj)
        {
            TriggerObject other = obj as TriggerObject;
            return other != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name + " (" + Expression + ")";
        }
    }
}
