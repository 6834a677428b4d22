using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX.Register
{
    /// <summary>
    /// A DMX value together with the source that set it.
    /// </summary>
    public struct DMXValue
    {
        public DMXValue(byte value, IValueSource source)
        {
            Value = value;
            Source = source;
        }

        public byte Value { get; }

        public IValueSource Source { get; }

        public override string ToString()
        {
            return Value + (Source != null ? " (" + Source.Name + ")" : string.Empty);
        }
    }
}
