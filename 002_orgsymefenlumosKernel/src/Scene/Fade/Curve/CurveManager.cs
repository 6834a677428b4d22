using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Tools;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Exceptions;
using System.Linq;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    /// <summary>
    /// Manager for the lighting curves.
    /// </summary>
    /// <example>
    /// Registers a Gamma of 2.25 curve.
    /// <code>
    /// public void registerCurves()
    /// {
    ///		CurveManager.getInstance().registerCurveType(typeof(Gamma2_25Curve));
    /// }
    /// 
    /// public class Gamma2_25Curve : IFadeCurve
    /// {
    ///		public Gamma2_25Curve()
    ///		{}
    ///		public string Name { get { return "Gamma 2.25"; } }
    ///		public double getFadeValue(double fadePercent)
    ///		{
    ///			return Math.Pow(fadePercent, 2.25);
    ///		}
    ///	}
    /// </code>
    /// </example>
    public sealed class CurveManager : AbstractManagerAndService, ILumosManager, IAssemblyListener
    {
         private static ILumosLog log = LumosLogger.getInstance(typeof(CurveManager));
        /// <summary>
        /// Must match the Name of LinearCurve, because lookups are by name.
        /// </summary>
        public static readonly String DEFAULT_FADE_CURVE = "Linear";
        /// <summary>
        /// Created eagerly, so there is one registry for the process.
        /// </summary>
        private static CurveManager instance = new CurveManager();
        /// <summary>
        /// Maps the curve's Name to its Type; a fresh instance is built for each lookup.
        /// </summary>
        private readonly Dictionary<String, Type> registeredCurves = new Dictionary<string, Type>();

        private CurveManager()
        { }

        public static CurveManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Registers a new Curve implementation by it's type.
        /// </summary>
        /// <typeparam name="T">The type of the curve (implements <code>IFadeCurve</code></typeparam>
        /// <exception cref="WrongValueTypeException">If the Type is abstract or doesn't implement IFadeCurve or doesn't have an empty constructor</exception>
        /// <remarks>The type of the curve MUST have an empty public constructor. This is used to create a instance whenever needed.</remarks>
        public void registerCurveType<T>() where T : IFadeCurve
        {
            registerCurveType(typeof(T));
        }

        /// <summary>
        /// Registers a new Curve implementation by it's type.
        /// </summary>
        /// <param name="curveType">The type of the curve (implements <code>IFadeCurve</code></param>
        /// <exception cref="WrongValueTypeException">If the Type is abstract or doesn't implement IFadeCurve or doesn't have an empty constructor</exception>
        /// <remarks>The type of the curve MUST have an empty public constructor. This is used to create a instance whenever needed.</remarks>
        /// <example>
        /// <code>
        /// public void registerCurves()
        /// {
        ///		CurveManager.getInstance().registerCurveType(typeof(Gamma2_25Curve));
        /// }
        /// </code>
        /// </example>
        public void registerCurveType(Type curveType)
        {
            // The checks run in a fixed order, so the exception names the first rule that fails.
            if (curveType == null)
                throw new ArgumentNullException("curveType");
            
            if (curveType.IsAbstract)
                throw new WrongValueTypeException("The Type " + curveType + " is abstract");
            if (!curveType.IsClass)
                throw new WrongValueTypeException("The Type " + curveType + " is not a classtype");
            if (!ReflectionTools.implementsInterface(curveType, typeof(IFadeCurve)))
                throw new WrongValueTypeException("The Type " + curveType + " doesn't implement IFadeCurve");
            if (!ReflectionTools.hasEmptyPublicConstructor(curveType, false))
                throw new WrongValueTypeException("The Type " + curveType + " doesn't have an empty public Constructor");
            // One instance is created only to read its Name; this is why a public parameterless
            // constructor is required.
            IFadeCurve curve = (IFadeCurve)Activator.CreateInstance(curveType);
            
            // The first type registered under a name wins. Later duplicates are logged and
            // ignored, so the order in which assemblies are scanned decides the result.
            if (registeredCurves.ContainsKey(curve.Name))
            {
                log.Warn("A Curve with this name is already registered: " + curve.Name);
            }
            else
            {
                log.Debug("Registered Curve:{0}", curve.Name);
                registeredCurves[curve.Name] = curveType;
            }
        }

        /// <summary>
        /// Returns a instance of the IFadeCurve implementation defined by the given name. If no curve with this name exists, null is returned
        /// </summary>
        /// <param name="name">The name of the curve implementation</param>
        /// <returns>Instance of the curve or null, if no curve with this name is registered.</returns>
        public IFadeCurve getFadeCurveInstance(string name)
        {
            // A null name makes ContainsKey throw, and an unknown name returns null, so callers
            // must handle null.
            if (registeredCurves.ContainsKey(name))
                return (IFadeCurve)Activator.CreateInstance(registeredCurves[name]);
            return null;
        }

        /// <summary>
        /// The list of curves that are currently existing in the system, registered by the IFadeCurveBundle Interface.
        /// </summary>
        public ReadOnlyCollection<String> Curves
        {
            get
            {
                // Returns a sorted snapshot of the names; later registrations do not show up in a
                // list already returned.
                List<string> list = (from x in registeredCurves.Keys orderby x select x).ToList();
                return list.AsReadOnly();
            }
        }

        #region implementation

        void IManager.initialize()
        {
            // The listener is registered before initializeManager, so curves found while scanning
            // assemblies get registered.
            AssemblyManager.getInstance().registerAssemblyListener(this);
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        bool IManager.IsInitialized
        {
            get { return IsInitialized; }
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                // These managers must be initialized before this one.
                return new List<Type>()
						{
							typeof(NamingManager),
							typeof(AssemblyManager)
						}.AsReadOnly();
            }
        }
        Type[] IAssemblyListener.ListeningTypes
        {
            get
            {
                return new Type[] { typeof(IFadeCurve) };
            }
        }

        void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
        {
            // These are the same checks that registerCurveType makes, so unsuitable types are
            // skipped quietly instead of being logged as errors.
            if (!t.IsAbstract && t.IsClass
                && ReflectionTools.implementsInterface(t, typeof(IFadeCurve)) &&
                ReflectionTools.hasEmptyPublicConstructor(t, false))
            {
                try
                {
                    registerCurveType(t);
                }
                catch (Exception e)
                {
                    // A failing curve type is logged and skipped, so one bad type does not stop
                    // the scan.
                    log.Error("Error when registering Type {0} as FadeCurve: {1}", e, t.Name, e.Message);
                }
            }
        }

        /// <summary>
        /// Removing a type leaves its curve registered under its name.
        /// </summary>
        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
        {
        }

        #endregion

    }
}
