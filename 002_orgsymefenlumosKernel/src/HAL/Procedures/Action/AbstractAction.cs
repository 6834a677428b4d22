/*
 * Base for procedure actions: it holds the action name and its owning procedure, leaves XML
 * parsing and execution abstract, and gives empty before, after and error hooks, so a subclass
 * overrides only the steps it needs.
 */
using System.Xml;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Procedures.Action
{
    public abstract class AbstractAction : IProcedureAction
    {
        private readonly WriteOnce<string> name = new WriteOnce<string>("Name");
        private readonly WriteOnce<IHalProcedure> parentProcedure = new WriteOnce<IHalProcedure>("ParentProcedure");

        #region IProcedureAction Members

        public string ActionName
        {
            get { return name.Value; }
            set { name.Value = value; }
        }

        public IHalProcedure ParentProcedure
        {
            get { return parentProcedure.Value; }
            set { parentProcedure.Value = value; }
        }

        public abstract void parseXmlNode(XmlNode node);

        /// <summary>
        /// HalProcedure calls this on every action after any failure, including actions whose
        /// execute never ran.
        /// </summary>
        public virtual void onError()
        {
        }

        public virtual void beforeExecute(ProcedureExecutionContext context)
        {
        }

        public virtual void afterExecute(ProcedureExecutionContext context)
        {
        }

        public abstract void execute(ProcedureExecutionContext context);

        #endregion
    }
}
