/*
 * Declares a factory that rates a source-to-sink connection as a QualityContext and then fills a
 * graph between two ports from that context.
 */
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Adaptor
{
    public interface IAdaptorGraphFactory
    {
        QualityContext GetGraphQuality(IInputSource source, IInputSink sink, bool feedbackRequested);

        /// <summary>
        /// This overload works on raw input elements and also takes the class provider and graph
        /// node for each side.
        /// </summary>
        QualityContext GetGraphQuality(IInputElement source, IInputElement sink, bool feedbackRequested, IKernelInputClassProvider sourceProvider, IGraphNode sourceNode, IKernelInputClassProvider sinkProvider, IGraphNode sinkNode);

        void FillGraph(QualityContext ctx, IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, bool addFeedbackIfPossible);
    }
}
