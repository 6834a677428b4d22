/*
 * Scores how well an input source can be wired to an input sink, and packs the result into a
 * QualityContext for FillGraph. The public GetGraphQuality reads each end's well-known type and
 * Min/Max. It takes them from the element itself or, failing that, through a class provider and
 * graph node. It then hands the type pair to the derived class's protected scoring overload.
 * Derived factories supply both that score and FillGraph, which receives the same context to build
 * the adaptor between the two ports.
 */
namespace org.symefen.lumos.Kernel.Input.v2.Adaptor
{

    public abstract class AbstractAdaptorGraphFactory : IAdaptorGraphFactory
    {
        protected AbstractAdaptorGraphFactory()
        { }

        protected abstract int GetGraphQuality(EWellKnownInputType sourceType, EWellKnownInputType sinkType);

        public abstract void FillGraph(QualityContext ctx, IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, bool addFeedbackIfPossible);


        public QualityContext GetGraphQuality(IInputSource source, IInputSink sink, bool feedbackRequested)
        {
            // Passes no providers or nodes, so an end that does not implement its interface is
            // scored as Unknown with null limits.
            return GetGraphQuality(source, sink, feedbackRequested, null, null, null, null);
        }

        public QualityContext GetGraphQuality(IInputElement source, IInputElement sink, bool feedbackRequested, InputClass.IKernelInputClassProvider sourceProvider, IGraphNode sourceNode, InputClass.IKernelInputClassProvider sinkProvider, IGraphNode sinkNode)
        {

            // Unknown and null stay in place when an end neither implements its interface nor
            // comes with both a provider and a node.
            EWellKnownInputType sourceType = EWellKnownInputType.Unknown;
            EWellKnownInputType sinkType = EWellKnownInputType.Unknown;

            object sourceMin = null;
            object sourceMax = null;
            object sinkMin = null;
            object sinkMax = null;

            var isource = source as IInputSource;
            if (isource is IInputSource)
            {
                sourceType = isource.AutoGraphIOType;
                sourceMin = isource.Min;
                sourceMax = isource.Max;
            }
            else if (sourceProvider != null && sourceNode != null)
            {
                sourceType = sourceProvider.GetAutoGraphIOType(sourceNode, source);
                sourceMin = sourceProvider.GetMin(sourceNode, source);
                sourceMax = sourceProvider.GetMax(sourceNode, source);
            }

            var isink = sink as IInputSink;
            if (isink is IInputSink)
            {
                sinkType = isink.AutoGraphIOType;
                sinkMin = isink.Min;
                sinkMax = isink.Max;
            }
            else if (sinkProvider != null && sinkNode != null)
            {
                sinkType = sinkProvider.GetAutoGraphIOType(sinkNode, sink);
                sinkMin = sinkProvider.GetMin(sinkNode, sink);
                sinkMax = sinkProvider.GetMax(sinkNode, sink);
            }

            var qu = GetGraphQuality(sourceType, sinkType);
            var ctx = new QualityContext(qu, sourceType, sinkType);
            ctx.SourceMin = sourceMin;
            ctx.SourceMax = sourceMax;
            ctx.SinkMin = sinkMin;
            ctx.SinkMax = sinkMax;

            return ctx;
        }
    }
}
