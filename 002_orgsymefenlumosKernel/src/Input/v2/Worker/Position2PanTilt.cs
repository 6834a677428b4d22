/*
 * Turns a position value into 16-bit pan and tilt DMX values, each split into a coarse byte output
 * and a fine byte output. AddDefaultPorts creates or reuses the Position input and the four
 * outputs. processInternal maps pan across PanRange and tilt across TiltRange, both centred on
 * zero, onto 0–65535. Both ranges are node parameters, read and written by name through the
 * parameter overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Input.v2;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class Position2PanTilt : AbstractNode
    {
        public static readonly string NAME = DummyT._("Position to Pan/Tilt");
        public static readonly string POSITION2PANTILT_TYPE = "__Position2PanTilt";

        public Position2PanTilt(GraphNodeID nodeId)
            : base(nodeId, POSITION2PANTILT_TYPE, KnownCategories.CONVERTER)
        {
            Name = NAME;
            // Default ranges: pan spans -90 to 90 and tilt spans -55 to 55 around the centre.
            PanRange = 180.0;
            TiltRange = 110.0;
            Description = DummyT._("Extract Pan and Tilt from a Position-Object into DMX Values");
        }

        private double PanRange { get; set; }
        private double TiltRange { get; set; }

        private IGraphNodeInputPort i;
        private IGraphNodeOutputPort pan;
        private IGraphNodeOutputPort tilt;
        private IGraphNodeOutputPort panfine;
        private IGraphNodeOutputPort tiltfine;

        public override void AddDefaultPorts()
        {
            i = Inputs.SingleOrDefault(c => c.Name == "Position") ?? AddInputPort(null, "Position");
            i.ShortName = "Position";
            i.Value = i.Value ?? PropertyType.Position.Zero;

            pan = Outputs.SingleOrDefault(c => c.Name == "Pan") ?? AddOutputPort(null, "Pan");
            pan.ShortName = "Pan";

            panfine = Outputs.SingleOrDefault(c => c.Name == "Panfine") ?? AddOutputPort(null, "Panfine");
            panfine.ShortName = "Panfine";

            tilt = Outputs.SingleOrDefault(c => c.Name == "Tilt") ?? AddOutputPort(null, "Tilt");
            tilt.ShortName = "Tilt";

            tiltfine = Outputs.SingleOrDefault(c => c.Name == "Tiltfine") ?? AddOutputPort(null, "Tiltfine");
            tiltfine.ShortName = "Tiltfine";

            string tmp;
            // Only pan and tilt get descriptions here; the fine outputs are not given one.
            pan.ShortDescription = tmp = tilt.ShortDescription = pan.Description = tilt.Description = DummyT._("A DMX Value between 0 - 255");
        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            PropertyType.Position pos;
            // When the input cannot be converted to a position, all four outputs keep their
            // previous bytes.
            if (i.Value.TryConvertToPosition(out pos))
            {
                // Maps -PanRange/2 to 0 and PanRange/2 to 65535, clamping values that fall
                // outside. With PanRange 180, a pan of 45 lies 135/180 of the way along, giving
                // 49151.25, which is truncated to 49151.
                var p = (int)(pos.Pan.RuleOfThree(PanRange/2, -PanRange/2, 65535, 0, LumosTools.ERuleOfThreeBehavior.Clamp));
                var t = (int)(pos.Tilt.RuleOfThree(TiltRange/2, -TiltRange/2, 65535, 0, LumosTools.ERuleOfThreeBehavior.Clamp));

                // The high byte is the coarse channel and the low byte is the fine one. For 49151,
                // the coarse byte is 191 and the fine byte is 255, since 191 × 256 + 255 = 49151.
                pan.Value = (byte)(p >> 8);
                panfine.Value = (byte)(p & 255);
                tilt.Value = (byte)(t >> 8);
                tiltfine.Value = (byte)(t & 255);
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter("Pan Range", typeof(double));
                yield return new GraphNodeParameter("Tilt Range", typeof(double));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            // Parameter names are compared ignoring case, so "pan range" also matches.
            if (((ParameterBase)parameter).Name.EqualsIgnoreCase("Pan Range", true)) return PanRange;
            else if (((ParameterBase)parameter).Name.EqualsIgnoreCase("Tilt Range", true)) return TiltRange;
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            if (((ParameterBase)parameter).Name.EqualsIgnoreCase("Pan Range", true))
            {
                // If the value cannot become a double, the range is left unchanged and false is
                // returned. Any double that does convert is stored as it is.
                var tmp = value.TryConvertToDouble();
                if (tmp != null)
                {
                    PanRange = (double)tmp;
                    return true;
                }
                return false;
            }
            if (((ParameterBase)parameter).Name.EqualsIgnoreCase("Tilt Range", true))
            {
                var tmp = value.TryConvertToDouble();
                if (tmp != null)
                {
                    TiltRange = (double)tmp;
                    return true;
                }
                return false;
            }
            return base.setParameterInternal(parameter, value);
        }
    }
}
