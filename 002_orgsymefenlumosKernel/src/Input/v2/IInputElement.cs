using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Something a graph can read from or write to: a source, a sink or an input class element.
    /// </summary>
    public interface IInputElement
    {
        string ID { get; }

        string DisplayName { get; }

        ParameterCategory Category { get; }
    }
}
