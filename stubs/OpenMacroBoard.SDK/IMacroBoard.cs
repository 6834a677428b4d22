// Stand-in for the key-panel SDK's board interface (OpenMacroBoard.SDK): keys, key events, key images, brightness.
using System;

namespace OpenMacroBoard.SDK
{
    public interface IMacroBoard : IDisposable
    {
        /// <summary>Key layout; key index = y * CountX + x.</summary>
        GridKeyPositionCollection Keys { get; }

        bool IsConnected { get; }

        event EventHandler<KeyEventArgs> KeyStateChanged;

        event EventHandler<ConnectionEventArgs> ConnectionStateChanged;

        void SetBrightness(byte percent);

        void SetKeyBitmap(int keyId, KeyBitmap bitmapData);

        void ShowLogo();

        string GetSerialNumber();
    }
}
