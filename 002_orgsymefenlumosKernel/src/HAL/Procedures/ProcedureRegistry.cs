/*
 * Holds one device's procedures keyed by display name and starts them on the thread pool.
 * AddProcedure refuses a second procedure with an existing name unless both are known procedures
 * with different IDs, in which case the first one is kept. executeProcedure finds the procedure by
 * the metadata's name, refuses while a different procedure of the device is running, and otherwise
 * queues it with a new execution context. Both methods and the Procedures getter lock the same
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.HAL.Procedures
{
    public class ProcedureRegistry
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ProcedureRegistry));
        private readonly IDevice parentDevice;
        /// <summary>
        /// Keyed by Name, not ID, so two IDs sharing a display name compete for one slot.
        /// </summary>
        private readonly Dictionary<string, IHalProcedure> procedures = new Dictionary<string, IHalProcedure>();

        public ProcedureRegistry(IDevice parentDevice)
        {
            this.parentDevice = parentDevice;
        }

        public ReadOnlyCollection<ProcedureMetadata> Procedures
        {
            get
            {
                lock (procedures)
                {
                    // A copied list of metadata, so later additions don't change what the caller
                    // holds.
                    return procedures.Values.Select(c => c.Metadata).ToList().AsReadOnly();
                }
            }
        }

        public void AddProcedure(IHalProcedure procedure)
        {
            lock (procedures)
            {
                // A second procedure with the same name throws rather than replacing the first;
                // a known alias of it (another element name, same display name) is skipped.
                if (procedures.ContainsKey(procedure.Name))
                {
                    var existing = procedures[procedure.Name];
                    // Throws when the IDs match, or when either side is not a known procedure;
                    // only two known procedures with different IDs pass to the skip below.
                    if (existing.ID == procedure.ID || !existing.Metadata.IsKnownProcedure || !procedure.Metadata.IsKnownProcedure)
                        throw new AlreadyRegisteredException("A Procedure with this name already exists: " + procedure.Name);
                    log.Info("A Procedure with this name already exists in Device {0}: {1}", parentDevice.Name, procedure.Name);
                    return;
                }
                procedures[procedure.Name] = procedure;
            }
        }


        public bool executeProcedure(ProcedureMetadata metadata, IValueSource source, bool executeOnFreeze)
        {
            lock (procedures)
            {
                IHalProcedure procedure;
                if (procedures.TryGetValue(metadata.Name, out procedure))
                {
                    // Only one procedure per device may run at a time; the same procedure running
                    // again is handled further down instead.
                    IHalProcedure curProcedure = procedures.Values.FirstOrDefault(c => c.Executing && !c.Name.Equals(metadata.Name));
                    if (curProcedure != null)
                    {
                        log.Warn("Procedure {0} is already running in Device {1}. Won't execute {2}", curProcedure.Name, parentDevice.Name,
                                 procedure.Name);
                        return false;
                    }

                    // The check and the queueing both happen under the lock, but Executing is only
                    // set once the pool thread starts, so two quick calls may both queue; execute
                    // then logs and skips the second.
                    if (!procedure.Executing)
                    {
                        var ctx = new ProcedureExecutionContext(source, executeOnFreeze);
                        // The result only says whether the work was queued, not whether the
                        // procedure later succeeded.
                        return ThreadPool.QueueUserWorkItem(c => procedure.execute(ctx));
                    }
                    log.Info("Procedure {0} is already running in Device {1}.", procedure.Name, parentDevice.Name);
                    // Returns true even though nothing new was started, since the requested
                    // procedure is already active.
                    return true;
                }
                log.Debug("Device {0} doesn't have a Procedure named {1}", parentDevice.Name, metadata.Name);
                return false;
            }            
        }
    }

    /// <summary>
    /// Carries the value source and the freeze flag unchanged to every action and to the
    /// address-change writes.
    /// </summary>
    public class ProcedureExecutionContext
    {
        public readonly IValueSource Source;
        public readonly bool ExecuteOnFreeze;

        public ProcedureExecutionContext(IValueSource source, bool executeOnFreeze)
        {
            Source = source;
            ExecuteOnFreeze = executeOnFreeze;
        }
    }
}
