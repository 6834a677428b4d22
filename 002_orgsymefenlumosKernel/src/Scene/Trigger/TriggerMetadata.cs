using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// What a trigger tells about a cue besides its value: its style, and the value as a number
    /// of milliseconds where the trigger has one (used to plan autoprepare fades).
    /// </summary>
    [Serializable]
    public struct TriggerMetadata
    {
        public static readonly TriggerMetadata EMPTY = new TriggerMetadata(TriggerValue.EMPTY, ETriggerStyle.NONE, null);

        private readonly TriggerValue _value;
        private readonly ETriggerStyle _style;
        private readonly long? _valueNumeric;

        public TriggerMetadata(TriggerValue value, ETriggerStyle style, long? valueNumeric)
        {
            _value = value;
            _style = style;
            _valueNumeric = valueNumeric;
        }

        public TriggerValue Value { get { return _value; } }

        public ETriggerStyle Style { get { return _style; } }

        public long? ValueNumeric { get { return _valueNumeric; } }
    }
}
