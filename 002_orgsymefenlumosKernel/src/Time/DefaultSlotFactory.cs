/*
 * Builds a plain TimeSlot for the given id; the method is virtual, so a subclass can change how
 * slots are made.
 */
using System.Collections.Concurrent;

namespace org.symefen.lumos.Kernel.Time {
    public class DefaultSlotFactory {
        public virtual ITimeSlot createTimeSlot(string id) {
            return new TimeSlot(id);
        }
    }
}
