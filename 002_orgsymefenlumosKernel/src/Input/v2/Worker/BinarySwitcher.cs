/*
 * Maps each input value to one of two configurable outputs: OnValue or OffValue. Booleans map
 * directly, and numbers are compared with a threshold. During processing, input i is paired with
 * output i, up to the smaller of the two port counts. Text is first tried as a number and is
 * otherwise read as a boolean. An input that fits neither leaves its output as it was. The
 * threshold and the two output values are exposed as parameters. OnValue and OffValue travel
 * wrapped in MultiTypeValue and are stored unwrapped.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using System.Collections.Generic;
using BoolOrEmum = org.symefen.lumos.Kernel.PropertyType.LumosBoolean;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {

    public class BinarySwitcher : AbstractNode {

        public static readonly string NAME = DummyT._("Binary Switcher");

        public static readonly string BINARY_SWITCHER_TYPE = "__BinarySwitcher";

        public const string P_SWITCHBOARDER = "Switch threshold";
        public const string P_ONVALUE = "On Value";
        public const string P_OFFVALUE = "Off Value";

        private IGraphNodeInputPort i;
        private IGraphNodeOutputPort o;

        public BinarySwitcher(GraphNodeID id) : base(
            id,
            BINARY_SWITCHER_TYPE,
            KnownCategories.LOGIC
            ) {
            Name = NAME;
            // The defaults make the node act as a rounding switch: inputs at 0.5 or above give
            // 1.0, and inputs below give 0.0.
            SwitchBoarder = 0.5;
            OnValue = 1.0D;
            OffValue = 0.0D;
        }

        public override void AddDefaultPorts() {
            // Without a name filter, SingleOrDefault takes the one existing port if there is
            // exactly one. If there are none, it adds a port.
            i = Inputs.SingleOrDefault() ?? AddInputPort();
            o = Outputs.SingleOrDefault() ?? AddOutputPort();
        }

        public double SwitchBoarder { get; set; }

        /// <summary>
        /// May hold a value of any type, because it is sent to the output as is.
        /// </summary>
        public object OnValue { get; set; }

        public object OffValue { get; set; }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(P_SWITCHBOARDER, typeof(double));
                yield return new GraphNodeParameter(P_ONVALUE, typeof(MultiTypeValue));
                yield return new GraphNodeParameter(P_OFFVALUE, typeof(MultiTypeValue));
            }
        }
        protected override object getParameterInternal(GraphNodeParameter parameter) {
            switch (parameter.Name) {
                case P_SWITCHBOARDER:
                    return SwitchBoarder;
                case P_ONVALUE:
                    // The raw OnValue or OffValue is wrapped again on read, matching the
                    // MultiTypeValue type declared in ParametersInternal.
                    return new MultiTypeValue(OnValue);
                case P_OFFVALUE:
                    return new MultiTypeValue(OffValue);
                default:
                    return base.getParameterInternal(parameter);
            }
        }
        protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
            // Unwraps values so that OnValue and OffValue hold the plain inner value that
            // processInternal writes to outputs.
            if (value is MultiTypeValue)
                value = ((MultiTypeValue)value).Value;

            switch (parameter.Name) {
                case P_SWITCHBOARDER:
                    // Converts any numeric value, such as an int or a number text, to double the way
                    // IsNumeric in testParameterInternal reads it.
                    SwitchBoarder = (double)value.TryConvertToDouble();
                    return true;
                case P_ONVALUE:
                    OnValue = value;
                    return true;
                case P_OFFVALUE:
                    OffValue = value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }
        protected override bool testParameterInternal(GraphNodeParameter parameter, object value) {
            switch (parameter.Name) {
                case P_SWITCHBOARDER:
                    return value.IsNumeric();
                case P_ONVALUE:
                    return true;
                case P_OFFVALUE:
                    return true;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        protected override void processInternal(NodeProcessContext context) {
            base.processInternal(context);
            var inputs = Inputs;
            var outputs = Outputs;

            // Extra inputs or extra outputs beyond the shorter list are ignored.
            var min = System.Math.Min(inputs.Count, outputs.Count);
            for (var i = 0; i < min; i++) {
                var input = inputs[i].Value;

                // default decimal resolution
                var decimalResolution = 0.0;

                // this will confirm if we're dealing with a Boolean input, heh.
                bool isBoolean = input is bool || input is BoolOrEmum;
                bool? _convertedToNumber = null;
                // Text that parses as a number takes the numeric path. Other text, such as "true",
                // is handed to the boolean path.
                if (input is string) {
                    _convertedToNumber = input.TryConvertToDouble(out decimalResolution);
                    if (_convertedToNumber == false)
                        isBoolean = true;
                }

                // asserts true or false 
                if (isBoolean && input.TryConvertToBool(out var binaryResolution)) {
                    outputs[i].Value = binaryResolution ? OnValue : OffValue;
                    continue;
                }
                // if the numeric conversion did not work, skip this
                if (_convertedToNumber == false)
                    continue;

                // if we find any numbers
                if (_convertedToNumber == true || input.TryConvertToDouble(out decimalResolution)) {

                    // if it's our ideal number...
                    outputs[i].Value = decimalResolution >= SwitchBoarder ? OnValue : OffValue;

                }
            }
        }

    }

}
