// Stand-in for the maker's shared library (LumosLIB): handlers of the parameters fanned values may refer to ("{SpeedMaster 1}").
using System;
using Lumos.GUI.UICustomization;

namespace LumosLIB.Kernel.Scene.Fanning.Parameter
{
    public interface IParameterHandler
    {
        string HandlerName { get; }

        /// <summary>
        /// Prefix of the names of the parameters this handler creates.
        /// </summary>
        string ParameterName { get; }

        /// <summary>
        /// The value types a parameter of this handler may be used for.
        /// </summary>
        EUiValueType[] SupportetValueTypes { get; }

        /// <summary>
        /// Type of the value a parameter hands out.
        /// </summary>
        Type ConvertetValueType { get; }

        /// <summary>
        /// Type of the parameters created.
        /// </summary>
        Type Type { get; }

        void Initialize();

        IParameter CreateInstance(string name, string id = null);
    }

    public interface IParameter
    {
        IParameterHandler Handler { get; }

        /// <summary>
        /// The value converted for the data type ("Hz", "ms", ...); null gives the parameter itself.
        /// </summary>
        object GetValue(string parameterDataType);
    }

    /// <summary>
    /// A registered handler: hands every call on to the handler.
    /// </summary>
    public sealed class ParameterHandlerMetadata : IParameterHandler
    {
        public ParameterHandlerMetadata(IParameterHandler handler)
        {
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public IParameterHandler Handler { get; }

        public string HandlerName => Handler.HandlerName;
        public string ParameterName => Handler.ParameterName;
        public EUiValueType[] SupportetValueTypes => Handler.SupportetValueTypes;
        public Type ConvertetValueType => Handler.ConvertetValueType;
        public Type Type => Handler.Type;

        public void Initialize()
        {
            Handler.Initialize();
        }

        public IParameter CreateInstance(string name, string id = null)
        {
            return Handler.CreateInstance(name, id);
        }
    }
}
