using System;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// Describes a procedure a device offers (reset, lamp on, DMX address change...): ID, name
    /// and icon (and small icon) for the GUI. System procedures are built into the kernel, the others come from
    /// the DDF; IsKnownProcedure marks DDF procedures of a well-known kind.
    /// </summary>
    [Serializable]
    public class ProcedureMetadata
    {
        public ProcedureMetadata(string id, string name, string icon, string smallIcon, bool isSystemProcedure)
        {
            ID = id;
            Name = name;
            Icon = icon;
            SmallIcon = smallIcon;
            IsSystemProcedure = isSystemProcedure;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public string Icon { get; private set; }

        public string SmallIcon { get; private set; }

        public bool IsSystemProcedure { get; private set; }

        public bool IsKnownProcedure { get; set; }

        public override bool Equals(object obj)
        {
            ProcedureMetadata other = obj as ProcedureMetadata;
            return other != null && Equals(other.ID, ID) && Equals(other.Name, Name);
        }

        public override int GetHashCode()
        {
            return (ID?.GetHashCode() ?? 0) ^ (Name?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
