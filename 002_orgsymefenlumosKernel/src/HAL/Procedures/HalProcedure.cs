/*
 * Builds a procedure from an XML element by turning each child element into an action through
 * ActionFactory, then runs those actions in three passes. Children whose element name is not
 * registered are logged and skipped. An XmlParseException from a child passes through unchanged,
 * and any other failure is wrapped in an XmlParseException that names the child. execute lets only
 * one caller at a time run the actions, using the Executing flag. Execution errors are logged and
 * followed by onError on every action, not thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Procedures.Action;

namespace org.symefen.lumos.Kernel.HAL.Procedures
{
    public class HalProcedure : IHalProcedure
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(HalProcedure));
        private readonly List<IProcedureAction> actions = new List<IProcedureAction>();
        private readonly ProcedureMetadata metadata;
        private readonly IDevice parentDevice;
        private readonly object executeLock = new object();

        /// <summary>
        /// Used for generic procedure elements: the ID is the lowercased name attribute, so
        /// name="Lamp Test" gives ID "lamp test". A missing or empty name throws from getName
        /// before the main constructor runs.
        /// </summary>
        public HalProcedure(XmlNode node, IDevice parent)
            : this(getName(node).ToLowerInvariant(), node, parent, getName(node), getIcon(node))
        {
        }

        public HalProcedure(string id, XmlNode node, IDevice parent, string name, string icon, bool isKnown = false)
        {
            if (node == null) throw new ArgumentNullException("node");
            if (parent == null) throw new ArgumentNullException("parent");
            Executing = false;
            // IsKnownProcedure decides in ProcedureRegistry whether a clash of names is an allowed
            // alias or an error.
            metadata = new ProcedureMetadata(id, name, icon, null, false) {IsKnownProcedure = isKnown};
            parentDevice = parent;
            foreach (XmlNode childNode in node.ChildNodes.GetChildNodes())
            {
                try
                {
                    IProcedureAction procedure = ActionFactory.getInstance().GetActionInstance(childNode.Name);
                    procedure.parseXmlNode(childNode);
                    // If ParentProcedure is set to this only after Add, a child that fails to
                    // parse never reaches the list.
                    actions.Add(procedure);
                    procedure.ParentProcedure = this;
                }
                catch (XmlParseException)
                {
                    // Rethrown here so the general handler below does not wrap it a second time.
                    throw;
                }
                catch (NotRegisteredException)
                {
                    log.Warn("Ignoring Action {0}, because it doesn't exist!", childNode.Name);
                }
                catch (Exception ex)
                {
                    log.Debug("Error while parsing the Node {0}: {1}", ex, childNode.Name, ex.Message);
                    throw new XmlParseException(Translatable._("Unknown Error while parsing the Node \"{0}\": {1}", childNode.Name, ex.Message),
                                                childNode);
                }
            }
        }

        #region IHalProcedure Members

        public string ID
        {
            get { return Metadata.ID; }
        }

        public string Name
        {
            get { return Metadata.Name; }
        }

        public ProcedureMetadata Metadata
        {
            get { return metadata; }
        }

        public IDevice ParentDevice
        {
            get { return parentDevice; }
        }

        public bool Executing { get; private set; }

        #endregion

        private static string getName(XmlNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            string name = node.GetAttributeIgnoreCase("name");
            if (String.IsNullOrEmpty(name)) throw XmlParseExceptionFactory.MissingAttribute("name", node);
            return name;
        }

        private static string getIcon(XmlNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            string icon = node.GetAttributeIgnoreCase("icon");
            if (!String.IsNullOrEmpty(icon)) return icon;
            // An empty icon attribute is treated as missing and yields null.
            return null;
        }

        #region IHalProcedure Members

        public void execute(ProcedureExecutionContext context)
        {
            lock (executeLock)
            {
                if (Executing)
                {
                    log.Warn("Unable to execute {0} Procedure: This Procedure is currently executing", Name);
                    return;
                }
                // The flag is tested and set under the same lock, so of two concurrent callers
                // only one gets past; it is cleared in the finally block.
                Executing = true;
            }
            try
            {
                // Each pass finishes for all actions before the next starts; if any beforeExecute
                // throws, no action's execute runs.
                foreach (IProcedureAction action in actions) action.beforeExecute(context);
                foreach (IProcedureAction action in actions) action.execute(context);
                foreach (IProcedureAction action in actions) action.afterExecute(context);
            }
            catch (Exception ex)
            {
                log.Error("Error when executing Procedure {0}: {1}", ex, Name, ex.Message);
                // onError reaches every action, however far the run got; an exception from one is
                // dropped so the rest still get their call.
                foreach (IProcedureAction action in actions)
                {
                    try
                    {
                        action.onError();
                    }
                    catch
                    {
                        // Swallow
                    }
                }
            }
            finally
            {
                Executing = false;
            }
        }

        #endregion
    }
}
