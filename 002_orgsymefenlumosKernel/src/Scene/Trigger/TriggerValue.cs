using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// The trigger of a cue: the trigger's name (e.g. "wait") and its value text (e.g. "2s").
    /// EMPTY stands for no trigger; DEFAULT is the trigger a new cue list gives its cues.
    /// </summary>
    [Serializable]
    public struct TriggerValue
    {
        public static readonly TriggerValue EMPTY = new TriggerValue(null, null);

        public static readonly TriggerValue DEFAULT = new TriggerValue("manual", "1");

        private readonly string _trigger;
        private readonly string _value;

        public TriggerValue(string trigger, string value)
        {
            _trigger = trigger;
            _value = value;
        }

        public string Trigger { get { return _trigger; } }

        public string Value { get { return _value; } }

        public override bool Equals(object obj)
        {
            if (!(obj is TriggerValue)) return false;
            TriggerValue other = (TriggerValue)obj;
            return string.Equals(_trigger, other._trigger) && string.Equals(_value, other._value);
        }

        public override int GetHashCode()
        {
            return (_trigger ?? string.Empty).GetHashCode() ^ (_value ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return _trigger + " " + _value;
        }
    }
}
