/*
 * Builds a two-colour radix value for the output port, using the radix currently held by a chosen
 * device or group as the template. The device-or-group input is resolved into the cached
 * DeviceOrGroup field when that input changes, when the node is added to a graph and after a load.
 * processInternal then works only from that cached object. Each pass clones the template radix,
 * fills it through MatrixTools.FillRadix with the two colours and the scroll direction, and
 * publishes the clone. Any missing input leaves the output as it was.
 */
using System;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class RadixObjectNode : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(RadixObjectNode));

        public static readonly string NAME = LumosLIB.Tools.I18n.DummyT._("Radix");
        public static readonly string RADIX_OBJECT_NODE_TYPE = "__RadixObjectNode";

        private IGraphNodeOutputPort outputRadix;
        private IGraphNodeInputPort inputDeviceOrGroup;
        private IGraphNodeInputPort inputColor1;
        private IGraphNodeInputPort inputColor2;
        private IGraphNodeInputPort inputDirection;

        /// <summary>
        /// Cached result of resolving inputDeviceOrGroup; null when nothing matched, which stops
        /// processInternal before output.
        /// </summary>
        private IGUIDeviceOrGroup deviceOrGroup;

        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            // Only a load resolves here; other paths reach setInputDeviceOrGroup through
            // OnAddedToGraph or the InputValueChanged handler.
            if (load)
                setInputDeviceOrGroup();
        }

        private IGUIDeviceOrGroup DeviceOrGroup
        {
            get => deviceOrGroup;
            set
            {
                // Stores only when the reference differs; nothing else happens on assignment.
                if (deviceOrGroup == value)
                    return;

                deviceOrGroup = value;
            }
        }

        private void setInputDeviceOrGroup()
        {
            // Needs inputDeviceOrGroup already assigned by AddDefaultPorts. A string matching the
            // session's selected group ID maps directly to that group. Without a session or a
            // selection, the comparison is against null and fails, so
            // ProgrammerNode.GetDeviceOrGroup resolves the value.
            if (inputDeviceOrGroup.Value is string && Equals(((string)inputDeviceOrGroup.Value), SessionToUse?.SelectedDeviceGroup?.ID))
            {
                DeviceOrGroup = SessionToUse?.SelectedDeviceGroup;
                return;
            }

            DeviceOrGroup = ProgrammerNode.GetDeviceOrGroup(inputDeviceOrGroup.Value, SessionToUse);
        }

        public RadixObjectNode(GraphNodeID id) : base(id, RADIX_OBJECT_NODE_TYPE, KnownCategories.VALUE_OBJECT)
        {
            Name = NAME;

        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setInputDeviceOrGroup();
        }

        public override void AddDefaultPorts()
        {
            // Ports are found by name before any is added, so a loaded node keeps its ports;
            // duplicate names make SingleOrDefault throw.
            inputDeviceOrGroup = Inputs.SingleOrDefault(c => c.Name == "DeviceOrGroup") ?? AddInputPort(null, "DeviceOrGroup");
            inputDeviceOrGroup.ShortName = LumosLIB.Tools.I18n.DummyT._("Device Or Group");
            inputDeviceOrGroup.DefaultParameterType = typeof(NameNumberIDValue);
            // The ?? defaults only fill ports without a value, so stored values are kept.
            inputDeviceOrGroup.Value = inputDeviceOrGroup.Value ?? (string.Empty);
            inputDeviceOrGroup.ShowAsParameter = false;
            // Each change to this input re-resolves the cached DeviceOrGroup immediately.
            inputDeviceOrGroup.InputValueChanged += (GraphNodePortID sender, object value) => { setInputDeviceOrGroup(); };

            inputColor1 = Inputs.SingleOrDefault(c => c.Name == "Color1") ?? AddInputPort(null, "Color1");
            inputColor1.ShortName = LumosLIB.Tools.I18n.DummyT._("Color 1");
            inputColor1.DefaultParameterType = typeof(Color);
            inputColor1.Value = inputColor1.Value ?? Color.Blue;

            inputColor2 = Inputs.SingleOrDefault(c => c.Name == "Color2") ?? AddInputPort(null, "Color2");
            inputColor2.ShortName = LumosLIB.Tools.I18n.DummyT._("Color 2");
            inputColor2.DefaultParameterType = typeof(Color);
            inputColor2.Value = inputColor2.Value ?? Color.Red;

            inputDirection = Inputs.SingleOrDefault(c => c.Name == "Direction") ?? AddInputPort(null, "Direction");
            inputDirection.ShortName = LumosLIB.Tools.I18n.DummyT._("Direction");
            inputDirection.DefaultParameterType = typeof(ERadixScrollDirection);
            inputDirection.Value = inputDirection.Value ?? ERadixScrollDirection.Right;

            outputRadix = Outputs.SingleOrDefault(c => c.Name == "Radix") ?? AddOutputPort(null, "Radix");
            outputRadix.ShortName = LumosLIB.Tools.I18n.DummyT._("Radix");


        }

        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            try
            {
                // A missing port or null value falls back to Right. A value that is not a boxed
                // ERadixScrollDirection makes the cast throw, which the catch logs.
                ERadixScrollDirection direction = (ERadixScrollDirection)(inputDirection?.Value ?? ERadixScrollDirection.Right);

                // Both colours must convert and a device or group must be resolved; otherwise the
                // output keeps its previous value.
                if (!(ColorTools.TryConvertToColor(inputColor1?.Value, out var color1, true) &&
                    ColorTools.TryConvertToColor(inputColor2?.Value, out var color2, true) &&
                    DeviceOrGroup != null))
                    return;

                // The first GUI property of type RADIX supplies the template, and its current GUI
                // value must be a Radix.
                var propDeviceRGB = DeviceOrGroup.GUIProperties.FirstOrDefault(p => p.PropertyType == EPropertyType.RADIX);

                if (propDeviceRGB is null)
                    return;

                if (!((propDeviceRGB?.CurrentGUIValue?.GUIValue is Radix value)))
                    return;

                // FillRadix is applied to the result of Clone, not to the property's current GUI
                // value.
                Radix result = value.Clone();

                MatrixTools.FillRadix(result, color1, color2, direction);

                outputRadix.Value = result;
            }
            catch (Exception ex)
            {
                // Errors are logged with an empty message and are not rethrown.
                log.Error(string.Empty, ex);
            }
        }
    }
}
