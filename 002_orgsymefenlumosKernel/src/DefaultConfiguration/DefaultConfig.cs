/*
 * Wraps an IDefaultParameterable in a configuration object with an ID, a settings type and a dirty
 * flag, and forwards parameter access, Name and ParameterType to the wrapped object. The wrapped
 * object comes either from an instance passed in or from a Type created through its parameterless
 * constructor. loadFromManagedTree can replace it with a fresh instance of the type stored in the
 * tree. Saving and loading handle the ID and the wrapped type, then pass the same tree item to the
 * wrapped object when it is ILumosSaveable. OnPropertyChanged sets Dirty, and save or load clears
 * it unless the context says otherwise.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosProto;
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.DefaultConfiguration
{
	public class DefaultConfig : LumosRemoteObject, IDefaultConfiguration
	{
		private static readonly ILumosLog log = LumosLogger.getInstance( typeof( DefaultConfig ) );

		private IDefaultParameterable _parameterable;
		private readonly ESettingsType _configType;

		/// <summary>
		/// Leaves both the ID and the wrapped object unset; members that forward to the wrapped
		/// object need it assigned first, for example by loadFromManagedTree.
		/// </summary>
		public DefaultConfig( ESettingsType configType ) : this( null, configType, null, null )
		{ }

		public DefaultConfig( string id, ESettingsType configType, Type parameterableType ) : this( id, configType, null, parameterableType )
		{ }

		public DefaultConfig( string id, ESettingsType configType, IDefaultParameterable parameterable ) : this( id, configType, parameterable, null )
		{ }

		private readonly WriteOnce<string> _id = new WriteOnce<string>( "ID", true );

		private DefaultConfig( string id, ESettingsType configType, IDefaultParameterable parameterable, Type parameterableType )
		{
			// A null id leaves the ID unassigned here so it can be set later, as
			// loadFromManagedTree does.
			if ( id != null ) _id.Value = id;
			_configType = configType;
            // A given type takes precedence over a given instance, and it needs a public
            // parameterless constructor for Activator.CreateInstance.
            if ( parameterableType != null ) _parameterable = ( IDefaultParameterable )Activator.CreateInstance( parameterableType );
            else _parameterable = parameterable;
		}

        ~DefaultConfig()
        {
            base.Dispose( false );
        }

        public bool Dirty { get; protected set; }

	    #region IConfigurationProvider

	    public void saveToManagedTree( ManagedTreeItem item, org.symefen.lumos.Kernel.Resource.LumosIOContext context )
	    {
		    item.setValue( "ID", ID );
		    // Stores the runtime type of the wrapped object so loading can recreate it; this call
		    // needs a wrapped object to be set.
		    item.setValue( "ParameterableType", Parameterable.GetType() );
		    ILumosSaveable saveable = _parameterable as ILumosSaveable;
		    if ( saveable != null )  saveable.saveToManagedTree( item, context );
			// A null context counts as a reset, so plain saves clear the dirty flag.
			if (context == null || context.ResetDirty) Dirty = false;
	    }

	    public void loadFromManagedTree( ManagedTreeItem item, org.symefen.lumos.Kernel.Resource.LumosIOContext context )
	    {
			// The type may come back as a Type, or be stored as text and resolved by name further
			// down.
			Type type = item.getValue<Type>( "ParameterableType" );

			// An item without an ID gets a new GUID string, so every loaded configuration ends up
			// with an ID.
			if ( item.hasValue<string>( "ID" ) ) _id.Value = item.getValue<string>( "ID" );
			else _id.Value = Guid.NewGuid().ToString();

		    if ( type == null && item.hasValue<string>( "ParameterableType" ) )
			{
		        try
		        {
		            type = Type.GetType( item.getValue<string>( "ParameterableType" ) );
		        }
                catch ( Exception e )
                {
                    log.Error( "Error in Loading Type: {0}", e, e.Message );
                    type = null;
                }
			}

            // Only a resolved type replaces the wrapped object; if resolution failed or no type
            // was stored, the existing wrapped object stays and receives the stored values.
            if ( type != null ) _parameterable = (IDefaultParameterable)Activator.CreateInstance( type );
			ILumosSaveable saveable = _parameterable as ILumosSaveable;
            if ( saveable != null ) saveable.loadFromManagedTree( item, context );

			if (context == null || context.ResetDirty) Dirty = false;
	    }

	    #endregion

        protected override void DisposeHook( bool disposing )
        {
            base.DisposeHook( disposing );
            // Raises Disposed after the base class hook has run.
            OnDispose();
        }

        private void OnDispose()
        {
            if ( Disposed != null ) Disposed(this, EventArgs.Empty);
        }

	    #region IParameterable

	    public event PropertyChangedEvent PropertyChanged;

		public event EventHandler Disposed;

		#endregion

		#region ILookupable

		public string FQN
		{
			get { return "/DefaultConfiguration/" + Name; }
		}

		#endregion

		#region IParameterable

		public List<GenericParameter> Parameters
		{
			get { return _parameterable.Parameters; }
		}

		public object getParameter( GenericParameter parameter )
		{
			return _parameterable.getParameter( parameter );
		}

		public bool setParameter( GenericParameter parameter, object value )
		{
			return _parameterable.setParameter( parameter, value );
		}

		public bool testParameter( GenericParameter parameter, object value )
		{
			return _parameterable.testParameter( parameter, value );
		}

		protected virtual void OnPropertyChanged( PropertyChangedEventArgs e )
		{
			// Marks the configuration dirty before notifying listeners, so handlers already see
			// Dirty as true.
			Dirty = true;
			if ( PropertyChanged != null ) PropertyChanged( this, e );
		}

		#endregion

		#region ILookupable

		public object lookupDefaultConfiguration( string[] parts, int pointer )
		{
			// Returns this object only when the path is fully consumed: for three parts, pointer 3
			// yields this and pointer 2 yields null.
			if ( parts.Length > pointer ) return null;
			return this;
		}

		#endregion

		#region IConfiguration

		public string ID
		{
			get { return _id.Value; }
		}

		public string Name
		{
			get { return _parameterable.ConfigurationName; }
		}

		public Type ParameterType
		{
			get { return _parameterable.ParameterType; }
		}

		public IDefaultParameterable Parameterable
		{
			get { return _parameterable; }
		}

		public ESettingsType ConfigurationType
		{
			get { return _configType; }
		}

		#endregion
	}
}
