/*
 * Provides two parameter handlers, one for ParameterMaster and one for SpeedMaster, that describe
 * their parameter type to the UI and create instances of it. Each CreateInstance call builds a new
 * parameter that keeps a reference to its handler, then registers it with the MasterManager
 * singleton before returning it.
 */
using System;

using Lumos.GUI.UICustomization;

using LumosLIB.Kernel.Scene.Fanning.Parameter;

namespace org.symefen.lumos.Kernel.Master
{
	public class ParameterMasterHandler : IParameterHandler
	{
		private bool isInitialized;
		
		public string HandlerName
		{
			get { return "ParameterMaster"; }
		}
		
		public string ParameterName
		{
			get { return "ParameterMaster "; }
		}
		
		public EUiValueType[] SupportetValueTypes
		{
			get {
				// A new array is built on every read, so callers can change the returned array
				// without affecting later reads.
				return new EUiValueType[]{ EUiValueType.NUMERICUPDOWN, EUiValueType.TRACKBAR, EUiValueType.UNSET};
			}
		}
		
		public Type ConvertetValueType
		{
			get { return typeof(double); }
		}
		
		public Type Type
		{
			get { return typeof(ParameterMaster); }
		}
		
		public ParameterMasterHandler()
		{
		}
		
		/// <summary>
		/// Calling this more than once has no further effect, because the flag is set on the first
		/// call and never cleared.
		/// </summary>
		public void Initialize()
		{
			if (isInitialized)
				return;
			
			isInitialized = true;
		}
		
		
		//--------------IParameterHandle----------
		
		public IParameter CreateInstance(string name, string id = null)
		{
			ParameterMaster sm = new ParameterMaster(this, name, id);
			// Registration happens before the instance is returned, so the manager already tracks
			// every parameter created here, even if the caller drops it.
			MasterManager.getInstance().addParameterMaster(sm);
			return sm;
		}
	}
	
	/// <summary>
	/// Mirrors ParameterMasterHandler, but creates SpeedMaster instances and registers them through
	/// addSpeedMaster.
	/// </summary>
	public class SpeedMasterHandler : IParameterHandler
	{
		private bool isInitialized;
		
		public string HandlerName
		{
			get { return "SpeedMaster"; }
		}
		
		public string ParameterName
		{
			get { return "SpeedMaster "; }
		}
		
		public EUiValueType[] SupportetValueTypes
		{
			get {
				return new EUiValueType[]{ EUiValueType.NUMERICUPDOWN, EUiValueType.TRACKBAR, EUiValueType.UNSET};
			}
		}
		
		public Type ConvertetValueType
		{
			get { return typeof(double); }
		}
		
		public Type Type
		{
			get { return typeof(SpeedMaster); }
		}
		
		public SpeedMasterHandler()
		{
		}
		
		public void Initialize()
		{
			if (isInitialized)
				return;
			
			isInitialized = true;
		}
		
		
		//--------------IParameterHandle----------
		
		public IParameter CreateInstance(string name, string id = null)
		{
			SpeedMaster sm = new SpeedMaster(this, name, id);
			// As in ParameterMasterHandler, the new instance is tracked by MasterManager before
			// the caller receives it.
			MasterManager.getInstance().addSpeedMaster(sm);
			return sm;
		}
	}
}
