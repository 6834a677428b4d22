// Stand-in for the desk lamp library's lamp handle: intensity, colour and strobe go to the in-memory lamp of that ID while enabled.
using System;
using System.Collections.Generic;
using System.Drawing;
using DeskLamp.Api;

namespace DeskLamp
{
    public sealed class DeskLampInstance : IDisposable
    {
        private readonly object sync = new object();
        private bool enabled;
        private string id;
        // Only the values set on this handle are sent; other handles of the same lamp send the rest.
        private byte? brightness;
        private Color? color;
        private byte? strobe;

        public DeskLampInstance(bool enabled, string id)
        {
            this.id = id;
            this.enabled = enabled;
            push();
        }

        public static IEnumerable<string> GetAvailableDeskLamps()
        {
            return DeskLampBus.ConnectedIDs;
        }

        /// <summary>The stand-in lamp model has RGB LEDs and a strobe.</summary>
        public bool IsRGB => true;
        public bool HasStrobe => true;

        public string ID
        {
            get { return id; }
            set { lock (sync) { id = value; push(); } }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { lock (sync) { enabled = value; push(); } }
        }

        public byte Brightness
        {
            get { return brightness ?? 0; }
            set { lock (sync) { brightness = value; push(); } }
        }

        public Color Color
        {
            get { return color ?? Color.White; }
            set { lock (sync) { color = value; push(); } }
        }

        public byte Strobe
        {
            get { return strobe ?? 0; }
            set { lock (sync) { strobe = value; push(); } }
        }

        /// <summary>While enabled, the lamp of this ID (if connected) shows the instance's values.</summary>
        private void push()
        {
            if (!enabled)
                return;
            var lamp = DeskLampBus.GetLamp(id);
            if (lamp == null)
                return;
            if (brightness.HasValue)
                lamp.Brightness = brightness.Value;
            if (color.HasValue)
                lamp.Color = color.Value;
            if (strobe.HasValue)
                lamp.Strobe = strobe.Value;
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
