using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// How the inputs and outputs of a graph are bound (see Graph.State); flags combine.
    /// </summary>
    [Flags]
    public enum EGraphState
    {
        None = 0,
        MissingExternalBindings = 1,
        ExternalInputProvidedFully = 2,
        MissingExternalConsumer = 4,
        ExternalOutputConsumedFully = 8,
        SyntheticEdges = 16
    }
}
