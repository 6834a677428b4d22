// Stand-in for the maker's shared library (DMXLIB): a port of a DMX interface.
using System;

namespace DMXLIB
{
    [Serializable]
    public sealed class DMXPortMetadata
    {
        public DMXPortMetadata(int port, bool isInput, bool isOutput)
        {
            Port = port;
            IsInput = isInput;
            IsOutput = isOutput;
        }

        /// <summary>
        /// Number of the port on its interface.
        /// </summary>
        public int Port { get; }

        public bool IsInput { get; }

        public bool IsOutput { get; }

        public bool IsDuplex => IsInput && IsOutput;

        /// <summary>
        /// A port that sends and receives.
        /// </summary>
        public static DMXPortMetadata GetDuplexPort(int port)
        {
            return new DMXPortMetadata(port, true, true);
        }

        public override bool Equals(object obj)
        {
            var other = obj as DMXPortMetadata;
            return other != null && Port == other.Port && IsInput == other.IsInput && IsOutput == other.IsOutput;
        }

        public override int GetHashCode()
        {
            return Port * 4 + (IsInput ? 1 : 0) + (IsOutput ? 2 : 0);
        }

        public override string ToString()
        {
            return Port.ToString();
        }
    }
}
