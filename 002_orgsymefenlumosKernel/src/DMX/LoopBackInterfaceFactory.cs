/*
 * Provides a DMX interface that passes every value sent to it straight back as incoming DMX on the
 * same port and address. It also provides a factory that advertises exactly one such interface,
 * with a single duplex port 0, and builds instances from whatever metadata it is handed.
 */
using LumosLIB.Kernel.Log;
using System.Collections.Generic;
using System.Linq;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX {

    internal sealed class LoopBackDMXInterface : AbstractDMXInterface {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (LoopBackDMXInterface));

        private static readonly System.Guid EXCHANGE_GUID = new System.Guid("{43CD16B5-FEC0-4CBE-9B96-BF23D2344656}");

        private readonly byte[] fullUniverseBuffer = new byte[LumosDMXConstants.UNIVERSE_SIZE];

        public LoopBackDMXInterface(DMXInterfaceMetadata metadata) : base(metadata, false) {
        }

        /// <summary>
        /// Both properties return the zero value of their enum.
        /// </summary>
        public override EInterfaceOptions Options => 0;
        public override ESendMode SendMode => 0;

        /// <summary>
        /// Both overloads forward the outgoing port, address and data unchanged to OnDMXInChanged,
        /// so output is seen as input at once, with no buffering in between.
        /// </summary>
        protected override void SendDMXInternal(int port, int address, byte[] values) {
            OnDMXInChanged(port, address, values);
        }

        protected override void SendDMXInternal(int port, int address, byte value) {
            OnDMXInChanged(port, address, value);
        }
    }


    public sealed class LoopBackInterfaceFactory : IDMXInterfaceFactory {
        public ILog Logger { get; set; }
        public IClientCommunicationFactory CommunicationFactory { get; set; }

        public string VendorID => "BrisaBex_1234";
        public void initialize() {
        }

        public IEnumerable<DMXInterfaceMetadata> Interfaces
        {
            get
            {
                // A new metadata object is yielded on each enumeration; its port list holds only
                // duplex port 0 and is wrapped read-only.
                yield return new DMXInterfaceMetadata(VendorID, "LoopBackInterface", "Serial", "BrisaBex", "LoopBackInterface", "For loop back DMXOutput as DMXInput", new List<DMXPortMetadata>() {DMXPortMetadata.GetDuplexPort(0)}.AsReadOnly(), false, true);
            }
        }


        public IEnumerable<DMXInterfaceMetadata> SupportedInterfaces => Enumerable.Empty<DMXInterfaceMetadata>();

        /// <summary>
        /// The metadata is not checked, so any descriptor yields a loopback interface.
        /// </summary>
        public IDMXInterface CreateInterface(DMXInterfaceMetadata meta) {
            return new LoopBackDMXInterface(meta);
        }

        public void Dispose() {
        }
    }
}
