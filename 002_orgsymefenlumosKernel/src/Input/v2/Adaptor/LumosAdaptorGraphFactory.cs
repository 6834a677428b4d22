/*
 * Builds conversion graphs that connect an input source port to a sink port whose value kind or
 * range differs. GetGraphQuality rates a source and sink type pair, and FillGraph chooses a
 * conversion using the same numeric, bool and color groupings. It then uses the InputManager
 * singleton to add converter nodes to the given graph and to link ports. Numeric ranges are
 * rescaled by a rule-of-three node, numeric and bool values meet through a binary switcher, and
 * numeric values reach a color by driving hue. Range bounds come from the QualityContext and are
 * converted to double where a branch needs them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using LumosLIB.Tools;
using log4net;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Input.v2.Worker;

namespace org.symefen.lumos.Kernel.Input.v2.Adaptor
{
    public class LumosAdaptorGraphFactory : AbstractAdaptorGraphFactory
    {
        /// <summary>
        /// Tolerance for treating two numeric bounds as equal, so tiny float differences do not add
        /// a converter node.
        /// </summary>
        private const double EPSILON_NUMERIC_TO_NUMERIC = 0.001;

        private static bool IsNumeric(EWellKnownInputType t) => t == EWellKnownInputType.SINGLE || t == EWellKnownInputType.DOUBLE;

        private static bool IsBool(EWellKnownInputType t) => t == EWellKnownInputType.BOOL || t == EWellKnownInputType.TRIGGER;

        /// <summary>
        /// NONE and UNKNOWN on either side get no automatic graph (-1); equal kinds rate highest,
        /// converter chains lower.
        /// </summary>
        protected override int GetGraphQuality(EWellKnownInputType sourceType, EWellKnownInputType sinkType)
        {
            if (sourceType == EWellKnownInputType.NONE || sourceType == EWellKnownInputType.UNKNOWN ||
                sinkType == EWellKnownInputType.NONE || sinkType == EWellKnownInputType.UNKNOWN) return -1;
            // Because the numeric and bool pairs are tested first, SINGLE to SINGLE or BOOL to
            // BOOL scores 90; the 100 result only applies to other equal kinds, such as COLOR to
            // COLOR.
            if (IsNumeric(sourceType) && IsNumeric(sinkType)) return 90;
            if (IsBool(sourceType) && IsBool(sinkType)) return 90;
            if (sourceType == sinkType) return 100;
            // A numeric source can feed a bool or COLOR sink, but a bool source cannot feed COLOR,
            // so that pair falls through to -1.
            if (IsNumeric(sourceType) && (IsBool(sinkType) || sinkType == EWellKnownInputType.COLOR)) return 50;
            if (IsBool(sourceType) && IsNumeric(sinkType)) return 50;
            return -1;
        }

        /// <summary>
        /// Type combinations that match no branch below add no nodes and make no link.
        /// </summary>
        public override void FillGraph(QualityContext ctx, IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, bool addFeedbackIfPossible)
        {
            if (IsNumeric(ctx.SourceType))
            {
                if (IsNumeric(ctx.SinkType)) FillNumericToNumeric(graph, sourcePortId, sinkPortId, ctx);
                else if (IsBool(ctx.SinkType)) FillNumericToBool(graph, sourcePortId, sinkPortId, ctx);
                else if (ctx.SinkType == EWellKnownInputType.COLOR) FillNumericToColor(graph, sourcePortId, sinkPortId, ctx);
            }
            else if (IsBool(ctx.SourceType) && IsNumeric(ctx.SinkType))
                FillBoolToNumeric(graph, sourcePortId, sinkPortId, ctx);
            // Same kind on both sides: no conversion needed
            else if (IsBool(ctx.SourceType) && IsBool(ctx.SinkType) || ctx.SourceType == ctx.SinkType)
                InputManager.getInstance().LinkNodes(sourcePortId, sinkPortId);
        }

        private void FillNumericToNumeric(IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, QualityContext ctx)
        {
            double srcMin, srcMax, snkMin, snkMax;
            // If any of the four bounds cannot be converted to double, nothing is added and the
            // ports stay unlinked.
            if (!LumosTools.TryConvertToDouble(ctx.SourceMin, out srcMin) ||
                !LumosTools.TryConvertToDouble(ctx.SourceMax, out srcMax) ||
                !LumosTools.TryConvertToDouble(ctx.SinkMin, out snkMin) ||
                !LumosTools.TryConvertToDouble(ctx.SinkMax, out snkMax)) return;

            // Example: a source of 0..1 and a sink of 0..1.0005 are linked directly, while a
            // source of 0..1 and a sink of 0..255 get a rule-of-three node.
            if (Math.Abs(srcMin - snkMin) < EPSILON_NUMERIC_TO_NUMERIC && Math.Abs(srcMax - snkMax) < EPSILON_NUMERIC_TO_NUMERIC)
            {
                // Just link ... no conversion needed
                InputManager.getInstance().LinkNodes(sourcePortId, sinkPortId);
            }
            else
            {
                // The new node's first input and first output are used as its ports, giving the
                // chain source, converter input, converter output, sink.
                var nodeId = InputManager.getInstance().CreateAndAddNode(graph.ID, RuleOfTree.RULEOFTHREE_TYPE);
                var srcNode = InputManager.getInstance().GetNodeInputs(nodeId).First();
                var snkNode = InputManager.getInstance().GetNodeOutputs(nodeId).First();
                InputManager.getInstance().LinkNodes(sourcePortId, srcNode.ID);
                InputManager.getInstance().LinkNodes(snkNode.ID, sinkPortId);
                // Setup converter
                var nodeParams = InputManager.getInstance().GetNodeParameters(nodeId).ToListIfRequired();
                // Parameters are looked up by their display names, so the names must match those
                // the rule-of-three node exposes.
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Input Min"), srcMin);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Input Max"), srcMax);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Output Min"), snkMin);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Output Max"), snkMax);
            }
        }

        private void FillNumericToBool(IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, QualityContext ctx)
        {
            double srcMin, srcMax;
            // Only the source bounds need to be numeric, because the sink bounds go to the
            // switcher as they are.
            if (!LumosTools.TryConvertToDouble(ctx.SourceMin, out srcMin) ||
                !LumosTools.TryConvertToDouble(ctx.SourceMax, out srcMax)) return;

            var nodeId = InputManager.getInstance().CreateAndAddNode(graph.ID, BinarySwitcher.BINARY_SWITCHER_TYPE);
            var srcNode = InputManager.getInstance().GetNodeInputs(nodeId).First();
            var snkNode = InputManager.getInstance().GetNodeOutputs(nodeId).First();
            InputManager.getInstance().LinkNodes(sourcePortId, srcNode.ID);
            InputManager.getInstance().LinkNodes(snkNode.ID, sinkPortId);
            // Setup converter
            var nodeParams = InputManager.getInstance().GetNodeParameters(nodeId).ToListIfRequired();
            // The sink's max becomes the switcher's on value and its min the off value, passed on
            // without conversion.
            InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("On Value"), ctx.SinkMax);
            InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Off Value"), ctx.SinkMin);
            // The threshold is the middle of the source range; for example, 0..255 gives 0 + 255/2
            // = 127.5.
            InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Switch threshold"), srcMin + (srcMax - srcMin)/2);
        }

        private void FillNumericToColor(IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, QualityContext ctx)
        {
            double srcMin, srcMax;
            if (!LumosTools.TryConvertToDouble(ctx.SourceMin, out srcMin) ||
                !LumosTools.TryConvertToDouble(ctx.SourceMax, out srcMax)) return;

            var hSrcSink = sourcePortId;
            // The exact comparison means only a source range of exactly 0..360 feeds hue directly;
            // for example, 0..1 is first rescaled to 0..360.
            if (srcMin != 0.0 || srcMax != 360.0)
            {
                var nodeId = InputManager.getInstance().CreateAndAddNode(graph.ID, RuleOfTree.RULEOFTHREE_TYPE);
                var srcNode = InputManager.getInstance().GetNodeInputs(nodeId).First();
                var snkNode = InputManager.getInstance().GetNodeOutputs(nodeId).First();
                InputManager.getInstance().LinkNodes(sourcePortId, srcNode.ID);
                // Once the rescaling node exists, its output replaces the original source as the
                // port that drives hue.
                hSrcSink = snkNode.ID;
                // Setup converter
                var nodeParams = InputManager.getInstance().GetNodeParameters(nodeId).ToListIfRequired();
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Input Min"), srcMin);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Input Max"), srcMax);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Output Min"), 0d);
                InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Output Max"), 360d);
            }
            // This is done outside of the source min/max check to do the conversion that is needed in any case!
            {
                var nodeId = InputManager.getInstance().CreateAndAddNode(graph.ID, HSVToColor.HSV2COLOR_TYPE);
                // Only the input named H is linked, so the other inputs of the HSV node keep
                // whatever values it has by default.
                var hSrcNode = InputManager.getInstance().GetNodeInputs(nodeId).First(c => c.Name == "H");
                var snkNode = InputManager.getInstance().GetNodeOutputs(nodeId).First();
                InputManager.getInstance().LinkNodes(hSrcSink, hSrcNode.ID);
                InputManager.getInstance().LinkNodes(snkNode.ID, sinkPortId);
            }
        }

        private void FillBoolToNumeric(IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, QualityContext ctx)
        {
            var nodeId = InputManager.getInstance().CreateAndAddNode(graph.ID, BinarySwitcher.BINARY_SWITCHER_TYPE);
            var srcNode = InputManager.getInstance().GetNodeInputs(nodeId).First();
            var snkNode = InputManager.getInstance().GetNodeOutputs(nodeId).First();
            InputManager.getInstance().LinkNodes(sourcePortId, srcNode.ID);
            InputManager.getInstance().LinkNodes(snkNode.ID, sinkPortId);

            // A source whose min is true and max is false counts as inverted, so true then yields
            // the sink's min and false its max.
            var invert = (object.Equals(true, ctx.SourceMin) && object.Equals(false, ctx.SourceMax));

            // Setup converter
            var nodeParams = InputManager.getInstance().GetNodeParameters(nodeId).ToListIfRequired();
            InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("On Value"), invert ? ctx.SinkMin : ctx.SinkMax);
            InputManager.getInstance().SetNodeParameter(nodeId, nodeParams.WithName("Off Value"), invert ? ctx.SinkMax : ctx.SinkMin);
        }

        private void FillBoolToBeat(IGraph graph, GraphNodePortID sourcePortId, GraphNodePortID sinkPortId, QualityContext ctx)
        {
        }
    }
}
