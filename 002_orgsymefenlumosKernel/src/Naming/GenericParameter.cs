using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Naming {
    /// <summary>
    /// A named parameter of a kernel object, with the name shown to the user, its options and the
    /// values allowed for an enum parameter.
    /// </summary>
    [Serializable]
    public class GenericParameter : ParameterBase {
        public GenericParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type) {
            Options = options;
            EnumValues = enumValues ?? new object[0];
            DisplayName = name;
        }

        public string DisplayName { get; set; }
        public EGenericParameterOptions Options { get; private set; }
        public object[] EnumValues { get; private set; }

        public override string ToString() {
            return DisplayName ?? Name;
        }
    }
}
