/*
 * Exposes one DMX output channel as an input sink: values arriving through UpdateValue are
 * converted to a byte and written to the register at the channel's absolute address. Each write is
 * tagged with the value source given at construction.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Mixer;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX.Input {
    internal class DMXOutInputSink : AbstractInputSink {
        private readonly int _address;
        private readonly IDMXRegister _register;
        private readonly IValueSource _source;

        public DMXOutInputSink(int offset, int universe, IDMXRegister register, IValueSource source) :
            base("DMX-OUT " + universe + "." + offset, universe + "." + offset, new ParameterCategory("DMX-OUT", new ParameterCategory(universe.ToString()))) {
            if (register == null)
                throw new System.ArgumentNullException("register");
            if (source == null)
                throw new System.ArgumentNullException("source");
            // Universes are 1-based and each spans UNIVERSE_SIZE channels, so universe 1 maps
            // offset straight through, while universe 2 with offset 5 gives UNIVERSE_SIZE + 5.
            _address = (universe - 1)*LumosDMXConstants.UNIVERSE_SIZE + offset;
            _register = register;
            _source = source;
        }


        public int DMXOutAddress => _address;

        public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.NONE;

        public override object Min => (byte) 0;

        public override object Max => (byte) 255;

        public override bool UpdateValue(object newValue) {
            if (newValue == null)
                return false;
            byte value;
            try {
                // Values outside 0–255, unconvertible types and unparsable strings make the
                // conversion throw, and that is reported as false instead of reaching the
                // register; fractional numbers are rounded.
                value = System.Convert.ToByte(newValue);
            }
            catch {
                return false;
            }
            // The result is whatever the register reports for the write.
            return _register.setDMXValue(DMXOutAddress, value, _source);
        }
    }
}
