// Stand-in for the maker's shared library (LumosLIB): what the GUI learns about a plug-in.
using System;

namespace LumosLIB.Kernel.Plugin
{
    public enum EPluginType
    {
        KERNEL,
        GUI
    }

    [Serializable]
    public sealed class PluginMetadata
    {
        public PluginMetadata(string id, string name, EPluginType type)
        {
            ID = id;
            Name = name;
            Type = type;
        }

        public string ID { get; }

        public string Name { get; }

        public EPluginType Type { get; }

        public override bool Equals(object obj)
        {
            var other = obj as PluginMetadata;
            return other != null && ID == other.ID && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return (ID?.GetHashCode() ?? 0) ^ (int)Type;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
