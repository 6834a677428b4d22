// Stand-in for the maker's shared library (DMXLIB): description of a DMX interface (a device offered by an interface factory).
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DMXLIB
{
    /// <summary>
    /// Two metadata are equal when their InterfaceID (vendor id, model id and serial number) is.
    /// </summary>
    [Serializable]
    public sealed class DMXInterfaceMetadata
    {
        public DMXInterfaceMetadata(string vendorID, string modelID, string serialNr, string vendor, string model,
            string description, ReadOnlyCollection<DMXPortMetadata> ports, bool hasRDM, bool isVirtual)
        {
            VendorID = vendorID;
            ModelID = modelID;
            SerialNr = serialNr;
            Vendor = vendor;
            Model = model;
            Description = description;
            PortMetadata = ports ?? new ReadOnlyCollection<DMXPortMetadata>(new DMXPortMetadata[0]);
            HasRDM = hasRDM;
            IsVirtual = isVirtual;
        }

        /// <summary>
        /// Identifies the interface factory (plug-in) that offers the interface.
        /// </summary>
        public string VendorID { get; }

        public string ModelID { get; }

        public string SerialNr { get; }

        public string Vendor { get; }

        public string Model { get; }

        public string Description { get; }

        public bool HasRDM { get; }

        /// <summary>
        /// No hardware behind it (e.g. a loop back).
        /// </summary>
        public bool IsVirtual { get; }

        public ReadOnlyCollection<DMXPortMetadata> PortMetadata { get; }

        public string InterfaceID => VendorID + ":" + ModelID + ":" + SerialNr;

        /// <summary>
        /// Numbers of the ports that send.
        /// </summary>
        public ReadOnlyCollection<int> OutputPorts => PortMetadata.Where(c => c.IsOutput).Select(c => c.Port).ToList().AsReadOnly();

        /// <summary>
        /// Numbers of the ports that receive.
        /// </summary>
        public ReadOnlyCollection<int> InputPorts => PortMetadata.Where(c => c.IsInput).Select(c => c.Port).ToList().AsReadOnly();

        public string ToDisplayString()
        {
            return string.Format("{0} {1} ({2})", Vendor, Model, SerialNr);
        }

        public override bool Equals(object obj)
        {
            var other = obj as DMXInterfaceMetadata;
            return other != null && InterfaceID == other.InterfaceID;
        }

        public override int GetHashCode()
        {
            return InterfaceID.GetHashCode();
        }

        public override string ToString()
        {
            return InterfaceID;
        }
    }
}
