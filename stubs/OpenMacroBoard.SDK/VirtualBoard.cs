// Stand-in for a key panel: a board with no hardware whose key presses are made by code and whose key images and brightness are kept in memory.
using System;

namespace OpenMacroBoard.SDK
{
    public sealed class VirtualBoard : IMacroBoard
    {
        private readonly string serialNumber;
        private readonly KeyBitmap[] keyBitmaps;
        private bool isConnected = true;

        public VirtualBoard(string serialNumber, int countX, int countY)
        {
            this.serialNumber = serialNumber;
            Keys = new GridKeyPositionCollection(countX, countY);
            keyBitmaps = new KeyBitmap[Keys.Count];
            Brightness = 100;
        }

        public event EventHandler<KeyEventArgs> KeyStateChanged;
        public event EventHandler<ConnectionEventArgs> ConnectionStateChanged;

        public GridKeyPositionCollection Keys { get; }

        public bool IsConnected => isConnected;

        public byte Brightness { get; private set; }

        public void SetBrightness(byte percent)
        {
            Brightness = Math.Min(percent, (byte)100);
        }

        public void SetKeyBitmap(int keyId, KeyBitmap bitmapData)
        {
            lock (keyBitmaps)
                keyBitmaps[keyId] = bitmapData ?? KeyBitmap.Black;
        }

        /// <summary>The image the key shows now (black until one is set).</summary>
        public KeyBitmap GetKeyBitmap(int keyId)
        {
            lock (keyBitmaps)
                return keyBitmaps[keyId] ?? KeyBitmap.Black;
        }

        public void ShowLogo()
        {
            lock (keyBitmaps)
                Array.Clear(keyBitmaps, 0, keyBitmaps.Length);
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        /// <summary>Presses (isDown) or releases a key as a hand on the board would.</summary>
        public void PressKey(int keyId, bool isDown)
        {
            if (keyId < 0 || keyId >= Keys.Count)
                throw new ArgumentOutOfRangeException(nameof(keyId));
            if (isConnected)
                KeyStateChanged?.Invoke(this, new KeyEventArgs(keyId, isDown));
        }

        internal void SetConnected(bool connected)
        {
            if (isConnected == connected)
                return;
            isConnected = connected;
            ConnectionStateChanged?.Invoke(this, new ConnectionEventArgs(connected));
        }

        public void Dispose()
        {
        }
    }
}
