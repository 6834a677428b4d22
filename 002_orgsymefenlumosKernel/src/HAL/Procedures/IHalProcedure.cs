/*
 * Declares a named, identified procedure belonging to a device, with its metadata, an Executing
 * flag, and an execute method taking the same context type its actions receive.
 */
using LumosLIB.Kernel.Devices;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Procedures;
using org.symefen.lumos.Kernel.Mixer;
using System;

namespace org.symefen.lumos.Kernel.HAL.Procedures
{
    public interface IHalProcedure
    {
        String Name { get; }
        String ID { get; }

        ProcedureMetadata Metadata { get; }

        IDevice ParentDevice { get; }

        bool Executing { get; }

        void execute(ProcedureExecutionContext context);
    }
}
