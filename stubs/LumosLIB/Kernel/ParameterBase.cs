// Stand-in for the maker's shared library (LumosLIB): base of every parameter description.
using System;
using Lumos.GUI.UICustomization;

namespace LumosLIB.Kernel
{
    [Serializable]
    public abstract class ParameterBase
    {
        /// <summary>
        /// Name of the parameter every IParameterable has for its name.
        /// </summary>
        public const string PARA_NAME = "Name";

        protected ParameterBase(string name, Type parameterType)
        {
            Name = name;
            ParameterType = parameterType;
        }

        public string Name { get; }

        public Type ParameterType { get; }

        /// <summary>
        /// How the GUI shows and edits the value.
        /// </summary>
        public EUiValueType ValueType { get; set; }

        public bool IsNullable { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
