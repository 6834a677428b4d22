// Stand-in for the key-panel SDK's event arguments (OpenMacroBoard.SDK): a key went down/up, a board (dis)connected.
using System;

namespace OpenMacroBoard.SDK
{
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(int key, bool isDown)
        {
            Key = key;
            IsDown = isDown;
        }

        public int Key { get; }
        public bool IsDown { get; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(bool newConnectionState)
        {
            NewConnectionState = newConnectionState;
        }

        public bool NewConnectionState { get; }
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public DeviceStateChangedEventArgs(IMacroBoard board, bool connected)
        {
            Board = board;
            Connected = connected;
        }

        public IMacroBoard Board { get; }
        public bool Connected { get; }
    }
}
