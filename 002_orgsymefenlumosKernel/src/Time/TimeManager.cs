/*
 * Keeps one process-wide registry of time slots keyed by id, with every access locked on the
 * dictionary itself. getOrCreateTimeSlot returns the stored slot or has the replaceable
 * SlotFactory build one and stores it, and removeTimeSlot drops an entry. As a manager it has no
 * dependencies and passes initialize and shutdown to the base class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Time {
    public sealed class TimeManager : AbstractManagerAndService, ILumosManager {
        private readonly Dictionary<String, ITimeSlot> slots = new Dictionary<string, ITimeSlot>();

        private static readonly TimeManager instance = new TimeManager();

        private TimeManager() {
            SlotFactory = new DefaultSlotFactory();
        }

        public static TimeManager getInstance() {
            return instance;
        }

        /// <summary>
        /// Replacing the factory affects only slots created afterwards; slots already stored are
        /// kept.
        /// </summary>
        public DefaultSlotFactory SlotFactory { get; set; }

        public ITimeSlot getOrCreateTimeSlot(String id) {
            lock (slots) {
                ITimeSlot ret;
                // A null id makes the dictionary lookup throw ArgumentNullException.
                if (!slots.TryGetValue(id, out ret))
                    return createTimeSlot(id);
                return ret;
            }
        }

        private ITimeSlot createTimeSlot(String id) {
            lock (slots) {
                if (slots.ContainsKey(id))
                    throw new AlreadyRegisteredException("A TimeSlot with the ID " + id + " already exisit.");

                ITimeSlot ret;
                slots[id] = (ret = SlotFactory.createTimeSlot(id));

                return ret;
            }
        }

        public void removeTimeSlot(string id) {
            lock (slots) {
                // Removing an id that is not registered is silently ignored.
                slots.Remove(id);
            }
        }

        void IManager.initialize() {
            initializeManager();
        }

        void IManager.shutdown() {
            shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies {
            get {
                // Left empty, so this manager declares no other managers it depends on.
                var ret = new List<Type>();

                return ret.AsReadOnly();
            }
        }
    }
}
