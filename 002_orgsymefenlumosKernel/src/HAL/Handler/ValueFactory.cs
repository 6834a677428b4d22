/*
 * Singleton registry that maps lowercase XML element names to AbstractValue subclasses and builds
 * value objects from DDF nodes by reflection. Registration checks that a type derives from
 * AbstractValue and has a public constructor taking an XmlNode. getValueInstance then calls that
 * constructor through Activator.CreateInstance. Initialization through IManager registers step and
 * range before initializing the manager base, and the factory declares no manager dependencies.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public sealed class ValueFactory : AbstractManagerAndService, ILumosManager, IManager
    {
        private static readonly ValueFactory instance = new ValueFactory();
      
        private readonly Dictionary<string, Type> registeredValueTypes = new Dictionary<string, Type>();

        private ValueFactory() { }

        public static ValueFactory getInstance()
        {
            return ValueFactory.instance;
        }

        public void registerValueType<T>(string name) where T : AbstractValue
        {
            registerValueType(name, typeof(T));
        }

        public void registerValueType(string name, Type t)
        {
            // Names are stored lowercased, so registering Step after step throws; a null name
            // throws from ToLowerInvariant.
            if (registeredValueTypes.ContainsKey(name.ToLowerInvariant()))
                throw new AlreadyRegisteredException("A Type of this name is already registered: " + name);
            // All checks run before insertion, so a failed registration leaves the dictionary
            // unchanged.
            if (!t.inherritsType(typeof(AbstractValue)))
                throw new ArgumentException("Type t is not a Subclass of AbstractValue", "t");
            if (!t.hasPublicConstructorWithTypes(typeof(XmlNode)))
                throw new ArgumentException("Type t doesn't have a public Constructor (XmlNode)");

            registeredValueTypes[name.ToLowerInvariant()] = t;
        }

        public ReadOnlyCollection<string> RegisteredTypes
        {
            // Returns a copied snapshot of the lowercase keys, so later registrations do not
            // appear in a list already obtained.
            get { return registeredValueTypes.Keys.ToList().AsReadOnly(); }
        }

        public bool hasValueInstance(string name)
        {
            // A null or empty name returns false instead of throwing.
            if (String.IsNullOrEmpty(name))
                return false;
            return registeredValueTypes.ContainsKey(name.ToLowerInvariant());
        }

        public AbstractValue getValueInstance(XmlNode valueNode)
        {
            // The element name is matched without regard to case, e.g. a Step element resolves to
            // the type registered as step; unknown names give null.
            var name = valueNode.Name.ToLowerInvariant();
            if (hasValueInstance(name))
            {
                // Calls the XmlNode constructor checked at registration; exceptions thrown inside
                // it surface wrapped in TargetInvocationException.
                var instance = (AbstractValue)Activator.CreateInstance(registeredValueTypes[name], valueNode);
                return instance;
            }
            return null;
        }

        #region impl. IManager

        void IManager.initialize()
        {
            // A second initialize call would reach the duplicate-name check and throw
            // AlreadyRegisteredException.
            registerValueType<DMXRangeWithDiscreteValue>("step");
            registerValueType<DMXRangeWithValueRange>("range");

            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            // A new empty list is returned on each read.
            get { return new List<Type>().AsReadOnly(); }
        }

        bool IManager.IsInitialized
        {
            get { return base.IsInitialized; }
        }

        #endregion
    }
}
