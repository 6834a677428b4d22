using System;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    /// <summary>
    /// Offers kernel objects of one class (scene lists, executors, masters...) as input elements
    /// that graphs can read from (sources) or write to (sinks).
    /// </summary>
    public interface IInputClassProvider
    {
        string ID { get; }

        string DisplayName { get; }

        IInputElement[] FlatSourceElements { get; }

        IInputElement[] FlatSinkElements { get; }

        /// <summary>
        /// True when the element ID was built by this provider.
        /// </summary>
        bool IsInputElementFrom(String elementId);
    }
}
