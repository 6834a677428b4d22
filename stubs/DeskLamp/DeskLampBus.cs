// Stand-in for the desk lamp library's connection API: the lamps connected to this machine, held in memory (one lamp, ID "1", from the start).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DeskLamp.Lib.Utils;

namespace DeskLamp.Api
{
    public static class DeskLampBus
    {
        private static readonly ConcurrentDictionary<string, DeskLampState> lamps = new ConcurrentDictionary<string, DeskLampState>();

        static DeskLampBus()
        {
            Connect("1");
        }

        public static IEnumerable<string> ConnectedIDs => lamps.Keys.OrderBy(k => k).ToList();

        /// <summary>Plugs in a lamp; an ID already connected keeps its state.</summary>
        public static DeskLampState Connect(string id)
        {
            return lamps.GetOrAdd(id, i => new DeskLampState(i));
        }

        public static bool Disconnect(string id)
        {
            DeskLampState removed;
            return lamps.TryRemove(id, out removed);
        }

        /// <summary>The lamp with this ID, or null when none is connected.</summary>
        public static DeskLampState GetLamp(string id)
        {
            DeskLampState lamp;
            return id != null && lamps.TryGetValue(id, out lamp) ? lamp : null;
        }
    }
}
