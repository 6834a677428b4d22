using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// An input source fed from outside (a GUI session): its metadata and value are set through
    /// this interface.
    /// </summary>
    public interface IInputSourceProxy : IInputSource
    {
        void SetDisplayName(String displayName);

        void SetCurrentValue(Object value, String sourceSession);

        void SetCategory(ParameterCategory category);

        void SetAutoGraphIOType(EWellKnownInputType type);

        void SetAdditionallySupportedIOTypes(EWellKnownInputType[] types);

        void SetMin(Object min);

        void SetMax(Object max);
    }
}
