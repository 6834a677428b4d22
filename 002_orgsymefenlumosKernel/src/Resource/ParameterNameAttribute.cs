using System;

namespace LumosLIB.Tools {
    /// <summary>
    /// The name of the parameter that ParameterTools makes from an enum (for a flags enum the
    /// prefix of its flag parameters); without it the enum's name without its leading E is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public sealed class ParameterNameAttribute : Attribute {
        public ParameterNameAttribute(string name) {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
