// Stand-in for the key-panel SDK's device discovery: the boards plugged into this machine, held in memory (one 5x3 virtual board from the start).
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMacroBoard.SDK
{
    public static class DeviceContext
    {
        private static readonly List<IMacroBoard> boards = new List<IMacroBoard>();

        static DeviceContext()
        {
            boards.Add(new VirtualBoard("VirtualBoard-1", 5, 3));
        }

        public static event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;

        public static IReadOnlyList<IMacroBoard> KnownDevices
        {
            get
            {
                lock (boards)
                    return boards.ToList().AsReadOnly();
            }
        }

        /// <summary>Plugs in a new virtual board.</summary>
        public static VirtualBoard Connect(string serialNumber, int countX, int countY)
        {
            var board = new VirtualBoard(serialNumber, countX, countY);
            lock (boards)
                boards.Add(board);
            DeviceStateChanged?.Invoke(null, new DeviceStateChangedEventArgs(board, true));
            return board;
        }

        /// <summary>Unplugs a board; it reports the lost connection and leaves KnownDevices.</summary>
        public static bool Disconnect(IMacroBoard board)
        {
            lock (boards)
            {
                if (!boards.Remove(board))
                    return false;
            }
            (board as VirtualBoard)?.SetConnected(false);
            DeviceStateChanged?.Invoke(null, new DeviceStateChangedEventArgs(board, false));
            return true;
        }
    }
}
