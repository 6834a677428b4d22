using System;
using System.Collections.Generic;
using LumosLIB.Tools;

using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Konfiguration einer <see cref="SceneListGroup"/>. 
    /// </summary>
    [Serializable]
    public class SceneListGroupConfiguration : ISceneListGroupConfiguration
    {

        #region SceneListGroupConfiguration Members

        /// <summary>
        /// Das Verhalten beim Starten einer Scenelist.
        /// </summary>
        public ESceneListStartBehaviour StartBehaviour
        {
            get
            {
                return _startBehaviour;
            }
            private set
            {
                // The event is only raised and Dirty only set when the value really changes.
                if(_startBehaviour != value)
                {
                    _startBehaviour = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("StartBehaviour", value));
                }
            }
        }

        /// <summary>
        /// Das Verhalten beim Beenden einer Scenelist.
        /// </summary>
        public ESceneListStopBehaviour StopBehaviour
        {
            get
            {
                return _stopBehaviour;
            }
            private set
            {
                if(_stopBehaviour != value)
                {
                    _stopBehaviour = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("StopBehaviour", value));
                }
            }
        }

        /// <summary>
        /// Gibt alle erreichbaren Parameter einer Instanz wieder
        /// </summary>
        public List<GenericParameter> Parameters
        {
            get
            {
                var p = new List<GenericParameter>();
                // Each enum is offered as one parameter; getParameter, setParameter and
                // testParameter find them by the names "SceneListStartBehaviour" and
                // "SceneListStopBehaviour".
                p.Add(ParameterTools.GetParameterFromEnum<ESceneListStartBehaviour, SceneListGroupParameter>(GetParameterInstance));
                p.Add(ParameterTools.GetParameterFromEnum<ESceneListStopBehaviour, SceneListGroupParameter>(GetParameterInstance));

                return p;
            }
        }

        /// <summary>
        /// Holt den Wert eines Parameters, der über einen Name angesprochen wird.
        /// </summary>
        /// <param name="parameter">Zu suchender Parameter</param>
        /// <returns>Value des Parameters</returns>
        public object getParameter(GenericParameter parameter)
        {
            // Names are compared case-sensitively, and an unknown name gives null.
            var id = parameter.Name;
            if (id.Equals("SceneListStartBehaviour"))
            {
                return ParameterTools.GetValueContainer(StartBehaviour);
            }
            else if (id.Equals("SceneListStopBehaviour"))
            {
                return ParameterTools.GetValueContainer(StopBehaviour);
            }
            return null; ;
        }

        /// <summary>
        /// Setze einen Wert. Der Paramter <see cref="Parameter"/> kann benutzt werden, um zu ermitteln
        /// welcher Typ der Parameter value haben muss.
        /// </summary>
        /// <param name="parameter">Zu ändernder Parameter</param>
        /// <param name="value">Wert des Paramters des Types "Parameter.GetType()"</param>
        /// <returns>true falls der Wert setzbar ist, false falls nicht</returns>
        public bool setParameter(GenericParameter parameter, object value)
        {
            var id = parameter.Name;
            var ret = false;

            if (id.Equals("SceneListStartBehaviour"))
            {
                // A value of the wrong type is turned down and leaves the setting as it is.
                if (ParameterValueContainer.HasValue<ESceneListStartBehaviour>(value))
                {
                    StartBehaviour = ParameterValueContainer.GetValue<ESceneListStartBehaviour>(value);
                    ret = true;
                }
            }
            else if (id.Equals("SceneListStopBehaviour"))
            {
                if (ParameterValueContainer.HasValue<ESceneListStopBehaviour>(value))
                {
                    StopBehaviour = ParameterValueContainer.GetValue<ESceneListStopBehaviour>(value);
                    ret = true;
                }
            }
            else
                return false;

            return ret;
        }

        /// <summary>
        /// Prüft, ob ein Wert für einen Paramter gültig ist.
        /// </summary>
        /// <param name="parameter">Zu testender Parameter</param>
        /// <param name="value">Wert des Paramters des Types "Parameter.GetType()"</param>
        /// <returns>Gibt <b>true</b> zurück falls der Wert gültig ist, andernfalls <b>false</b>.</returns>
        public bool testParameter(GenericParameter parameter, object value)
        {
            var id = parameter.Name;

            if (id.Equals("SceneListStartBehaviour"))
                return ParameterValueContainer.HasValue<ESceneListStartBehaviour>(value);
            if (id.Equals("SceneListStopBehaviour"))
                return ParameterValueContainer.HasValue<ESceneListStopBehaviour>(value);

            return false; 
        }

        /// <summary>
        /// Gibt an, ob der Inhalt seit der letzten Speicherung verändert wurde.
        /// </summary>
        public bool Dirty
        {
            get;
            protected set;
        }

        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            ParameterTools.SaveParameters(this, item);
            // With no context, Dirty is always reset; with a context, it is reset only when the
            // context asks for it.
            if (context == null || context.ResetDirty)
                Dirty = false;
        }

        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Loading goes through the private setters, so a value that differs raises
            // PropertyChanged and sets Dirty before Dirty is reset here.
            ParameterTools.LoadParameters(this, item);
            if (context == null || context.ResetDirty)
                Dirty = false;
        }

        #endregion

        #region Events

        /// <summary>
        /// Subscribers are not serialized, so ObjectCopier.Clone returns a copy without handlers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEvent PropertyChanged;

        #endregion

        #region IConfigurationable Members

        /// <summary>
        /// Der vom Parameterable verwendete Parametertyp.
        /// </summary>
        public Type ParameterType
        {
            get { return typeof(SceneListGroupParameter); }
        }

        /// <summary>
        /// Der Name der Konfiguration.
        /// </summary>
        public string ConfigurationName
        {
            // The name under which this configuration is stored; changing it would affect existing
            // saved data.
            get { return "CuelistGroup"; }
        }

        #endregion

        #region Methods

        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        #endregion

        #region Clone Members

        public IDefaultParameterable Clone()
        {
            return ObjectCopier.Clone(this);
        }

        #endregion

        #region static methods

        private static SceneListGroupParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
            return new SceneListGroupParameter(name, paraType, displayName, enumValues);
        }

        private static SceneListGroupParameter GetParameterInstance(string name, string displayName, Type paraType, ParameterCategory cat)
        {
            return new SceneListGroupParameter(name, paraType, displayName, cat);
        }
        #endregion

        #region Variables

        private ESceneListStartBehaviour _startBehaviour = ESceneListStartBehaviour.None;
        private ESceneListStopBehaviour _stopBehaviour = ESceneListStopBehaviour.None;

        #endregion
    }
}
