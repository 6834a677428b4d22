// Stand-in for the maker's shared library (LumosLIB): description of a device type that can be created (from a DDF or built in).
using System;

namespace LumosLIB.Kernel.Devices
{
    /// <summary>
    /// Where a device description file comes from.
    /// </summary>
    public enum EDDFSource
    {
        SYMEFENLibrary,
        User,
        Project
    }

    /// <summary>
    /// Equal when vendor, model, mode, type and file are.
    /// </summary>
    [Serializable]
    public sealed class DeviceMetadata
    {
        public DeviceMetadata(string vendor, string model, string author, string type, string xmlFile, int dmxAddressCount = 0, string comment = "")
        {
            Vendor = vendor;
            Model = model;
            Author = author;
            Type = type;
            XmlFile = xmlFile;
            DMXAddressCount = dmxAddressCount;
            Comment = comment;
        }

        public string Vendor { get; }

        public string Model { get; }

        public string Author { get; }

        /// <summary>
        /// The device type name the factories know.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Name of the device description file (empty for built-in devices).
        /// </summary>
        public string XmlFile { get; }

        public int DMXAddressCount { get; }

        public string Comment { get; }

        public string Mode { get; set; }

        /// <summary>
        /// Version of the device description file (the kernel's version type).
        /// </summary>
        public IComparable DDFVersion { get; set; }

        public bool SubDevice { get; set; }

        public EDDFSource DDFSource { get; set; }

        public int? DDFLibID { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as DeviceMetadata;
            return other != null && Vendor == other.Vendor && Model == other.Model && Mode == other.Mode
                   && Type == other.Type && XmlFile == other.XmlFile;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int h = Vendor?.GetHashCode() ?? 0;
                h = h * 31 + (Model?.GetHashCode() ?? 0);
                h = h * 31 + (Mode?.GetHashCode() ?? 0);
                h = h * 31 + (Type?.GetHashCode() ?? 0);
                return h * 31 + (XmlFile?.GetHashCode() ?? 0);
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Mode) ? Vendor + " " + Model : Vendor + " " + Model + " (" + Mode + ")";
        }
    }
}
