/*
 * Keeps the monitor slots and statistic modules for subclasses, which supply the name, resource
 * manager and thread runner. startService starts the base service and then hands processMonitorRun
 * to the subclass to run on its own thread. That loop wakes about once a second, ticks every slot
 * and samples every module, and it ends once IsStarted is false. Each list is locked on itself,
 * and readers get copies, so the loop can iterate while slots or modules are being added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// Keeps the monitor slots and statistic modules; while started, a monitor thread ends the
    /// per-second periods of the slots and samples the modules every second.
    /// </summary>
    public abstract class AbstractMonitoringManager : AbstractManagerAndService {
        private readonly List<MonitorSlot> slots = new List<MonitorSlot>();
        private readonly List<IStatisticModule> modules = new List<IStatisticModule>();

        protected abstract string MonitoringManagerName { get; }

        protected abstract IResourceManager ResourceManager { get; }

        /// <summary>
        /// Runs the monitor thread method on a thread with the given name.
        /// </summary>
        protected abstract void registerProcessMonitorThreadRun(ThreadStart threadRun, string name);

        protected new void startService() {
            base.startService();
            registerProcessMonitorThreadRun(processMonitorRun, MonitoringManagerName + "-Process-Monitor");
        }

        protected new void stopService() {
            base.stopService();
        }

        private void processMonitorRun() {
            while (IsStarted) {
                // Because the sleep comes before the ticks, a stop is seen up to a second late,
                // and one last round of ticks and samples can still run after it.
                Thread.Sleep(1000);
                // MonitorSlots returns a copy, so a slot created during this round is first ticked
                // in the next one.
                foreach (MonitorSlot slot in MonitorSlots)
                    slot.Tick();
                foreach (IStatisticModule module in StatisticModules)
                    module.Sample();
            }
        }

        /// <summary>
        /// Returns the slot of the user with that name, creating it on first use.
        /// </summary>
        public MonitorSlot getMonitorSlot(string user, string name, EMonitorSlotType type = EMonitorSlotType.STANDARD) {
            lock (slots) {
                MonitorSlot slot = slots.FirstOrDefault(c => c.User == user && c.Name == name);
                if (slot == null) {
                    // IDs count up from 1 in order of creation, and slots are never removed here,
                    // so a slot's ID is its list position plus one.
                    slot = new MonitorSlot(slots.Count + 1, user, name, type);
                    slots.Add(slot);
                }
                return slot;
            }
        }

        public MonitorSlot getMonitorSlot(int id) {
            // Returns null for an unknown ID.
            lock (slots) return slots.FirstOrDefault(c => c.ID == id);
        }

        public MonitorSlot findMonitorSlot(string user, string name) {
            // Unlike getMonitorSlot, this returns null and does not create the slot.
            lock (slots) return slots.FirstOrDefault(c => c.User == user && c.Name == name);
        }

        public IEnumerable<MonitorSlot> MonitorSlots {
            get { lock (slots) return slots.ToList(); }
        }

        public IEnumerable<string> SlotUsers {
            // Each user appears once, in sorted order.
            get { lock (slots) return slots.Select(c => c.User).Distinct().OrderBy(c => c).ToList(); }
        }

        public IEnumerable<MonitorSlot> getMonitorSlots(string user) {
            lock (slots) return slots.Where(c => c.User == user).ToList();
        }

        protected void registerStatisticModule(IStatisticModule module) {
            lock (modules) modules.Add(module);
        }

        public IEnumerable<IStatisticModule> StatisticModules {
            get { lock (modules) return modules.ToList(); }
        }
    }
}
