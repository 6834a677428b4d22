/*
 * Singleton registry that maps action names from procedure XML to concrete IProcedureAction types
 * and creates instances of them by reflection. registerProcedureAction accepts only a concrete
 * class that implements the interface and has a parameterless constructor. Registering an existing
 * name replaces the earlier type. GetActionInstance builds a fresh instance and stamps its
 * ActionName. Initialization registers restore, set and hold before marking the manager
 * initialized, and NamingManager and ResourceManager are declared as dependencies.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Tools;
using log4net;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.HAL.Procedures.Action
{
	public class ActionFactory:AbstractManagerAndService, ILumosManager, IManager
	{
		private static readonly ActionFactory instance = new ActionFactory();

		private readonly Dictionary<string, Type> registeredActions = new Dictionary<string, Type>();

		private ActionFactory()
		{
		}

		public static ActionFactory getInstance()
		{
			return instance;
		}

		public void registerProcedureAction<T>(string name) where T : IProcedureAction
        {
            registerProcedureAction(typeof(T), name);
        }

		public void registerProcedureAction(Type t, string name)
        {
            if (!t.IsClass)
                throw new WrongValueTypeException("The Type "+t+" is no Class");
            if (t.IsAbstract)
                throw new WrongValueTypeException("The Type " + t + " is Abstract");
            if (!t.implementsInterface(typeof(IProcedureAction)))
                throw new WrongValueTypeException("The Type " + t + " doesn't implement the IProcedureAction Interface");
            // A public parameterless constructor passes but logs a warning. A non-public one is
            // enough because GetActionInstance creates instances with nonPublic set to true.
            bool isEmptyPublicConstructor = t.hasEmptyPublicConstructor(false);
            if (!isEmptyPublicConstructor && !t.hasEmptyConstructor(false))
                throw new WrongValueTypeException("The Type " + t + " doesn't have an empty Constructor");
            if (isEmptyPublicConstructor)
                log.Warn("The Type " + t + " doesn't have an empty private Constructor. The Constructor of a Procedure Action should be private!");
            // The indexer overwrites, so a duplicate name silently replaces the earlier type
            // instead of throwing.
            registeredActions[name] = t;
        }

        public IProcedureAction GetActionInstance(string name)
        {
            if (HasActionInstance(name))
            {
                Type actionType = registeredActions[name];
                // Passing true lets Activator call the private constructors below. Every call
                // returns a new object, so state parsed from one XML node is never shared between
                // actions.
                IProcedureAction action = (IProcedureAction)Activator.CreateInstance(actionType, true);
                action.ActionName = name;
                return action;
            }
            // An unknown name throws rather than returning null, so callers can ask
            // HasActionInstance first.
            throw new NotRegisteredException("There is no Action registered for: " + name);
        }

        public bool HasActionInstance(string name)
        {
            return registeredActions.ContainsKey(name);
        }

        void IManager.initialize()
        {
            // The built-in actions are registered before initializeManager, so they exist as soon
            // as the manager reports itself initialized.
            this.registerProcedureAction<RestoreAction>("restore");
            this.registerProcedureAction<SetAction>("set");
		    this.registerProcedureAction<HoldAction>("hold");
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        bool IManager.IsInitialized => IsInitialized;

        System.Collections.ObjectModel.ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type> { typeof(org.symefen.lumos.Kernel.Naming.NamingManager), typeof(org.symefen.lumos.Kernel.Resource.ResourceManager) }.AsReadOnly();
    }

    internal sealed class RestoreAction : AbstractDMXAction
    {
        private RestoreAction() { }
        public override void execute(ProcedureExecutionContext context)
        {
            removeDMXValue();
        }
    }

    internal sealed class SetAction : AbstractDMXAction
    {
        private byte? value = null; //val in xml file 

        private SetAction() { }

        public override void parseXmlNode(XmlNode node)
        {
            // The base call comes first so the dmxchannel offset is parsed along with the value.
            base.parseXmlNode(node);
            String nodeValue = node.GetAttributeIgnoreCase("val");

            // "val" wins when both attributes are present; "value" is read only when val is
            // missing or empty.
            if (String.IsNullOrEmpty(nodeValue))
                nodeValue = node.GetAttributeIgnoreCase("value");


            if (!String.IsNullOrEmpty(nodeValue))
            {
                try
                {
                    // Convert.ToByte accepts 0 to 255, so "256" or "-1" throws. The error names
                    // val even when the text came from "value".
                    value = Convert.ToByte(nodeValue);
                }
                catch (Exception)
                {
                    throw XmlParseExceptionFactory.InvalidAttribute("val", nodeValue, node);
                }
            }
        }

        public override void execute(ProcedureExecutionContext context)
        {
            // A set node without a value attribute leaves value null, and execute then writes
            // nothing.
            if (value.HasValue)
            {
                setDMXValue(value.Value, context);
            }
        }
    }

    /// <summary>
    /// Derives from AbstractAction rather than AbstractDMXAction, so any dmxchannel attribute is
    /// ignored.
    /// </summary>
    internal sealed class HoldAction : AbstractAction
    {
            private int holdtime = 0; // val in xml file

            private HoldAction() { }

			public override void parseXmlNode(XmlNode node)
			{
				String nodeValue = node.GetAttributeIgnoreCase("val");

				if (String.IsNullOrEmpty(nodeValue))
					nodeValue = node.GetAttributeIgnoreCase("value");


				if (!String.IsNullOrEmpty(nodeValue))
				{
					try
					{
                        holdtime = Convert.ToInt32(nodeValue);
					}
					catch (Exception)
					{
						throw XmlParseExceptionFactory.InvalidAttribute("val", nodeValue, node);
					}
				}
			}


			public override void execute(ProcedureExecutionContext context)
			{
                // Zero or negative hold times are skipped. Otherwise Thread.Sleep blocks the
                // executing thread for holdtime milliseconds.
                if (holdtime>0) {
                    System.Threading.Thread.Sleep(holdtime);                    
                }
			}
    }
}
