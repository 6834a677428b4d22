/*
 * Declares one action of a HAL procedure. It is configured from an XML node and linked to its
 * parent procedure. It has beforeExecute, execute and afterExecute hooks sharing one context type,
 * and an argument-free onError.
 */
using org.symefen.lumos.Kernel.HAL.Procedures;
using org.symefen.lumos.Kernel.Mixer;
using System;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Procedures.Action
{
    public interface IProcedureAction
    {
        String ActionName { get; set; }

        IHalProcedure ParentProcedure { get; set; }

        void parseXmlNode(XmlNode node);

        void execute(ProcedureExecutionContext context);
        void beforeExecute(ProcedureExecutionContext context);
        void afterExecute(ProcedureExecutionContext context);
        void onError();
    }
}
