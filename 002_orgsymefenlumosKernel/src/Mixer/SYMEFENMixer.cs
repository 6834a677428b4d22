/*
 * Mixes property values from many sources into one winning value per device property, writes that
 * value to the property through a HAL context, and sends change messages out later in batches.
 * Registers are created through getRegister and kept in activeMixables. processRegisterValues runs
 * on the mixer thread: it collects each active mixable's values and passes them through
 * setPropertyValue, either serially or in parallel bags. The resulting messages collect in
 * tmpMessageValues until processMessageValues, on a second thread, raises PropertyValueChanged for
 * each one. Locks are always taken in this order: activeMixables, then tmpMessageValues, then
 * mixedDevicePropertys, then one MixerObject.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Mixer.SubMixer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Entry.Factory;
using org.symefen.lumos.Kernel.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace org.symefen.lumos.Kernel.Mixer
{
	public sealed class SYMEFENMixer : AbstractManagerAndService, IMessageProducer, ILumosProjectManager, IConsoleMenuProvider, IMixerUser, IValueSource, IMixerHidden
	{
		public enum EMixerPriorityDefaults : long {
			NORMAL = 0,
			FOGGER = 200,
			PROGRAMMER = 201,
			HIGHLIGHT = 1000,
			BLACKOUT = 2000
		}
		
		/// <summary>
		/// Created eagerly on first use of the type. The private constructor leaves getInstance as
		/// the only way to reach it.
		/// </summary>
		private readonly static SYMEFENMixer instance = new SYMEFENMixer();
		
		private SYMEFENMixer(){ }
		
		public static SYMEFENMixer getInstance()
		{
			return instance;
		}
		
		/// <summary>
		/// A process-wide counter. getNewRegisterTimestamp hands out the current value and then
		/// increments it under registerTimestampLock, so the first caller gets 0, the next gets 1,
		/// and no two calls share a value.
		/// </summary>
		private static ulong registerTimestamp = 0;
		private static readonly object registerTimestampLock = new object();
		
		public static RegisterTimestamp getNewRegisterTimestamp(IMixable timestampUser){
			lock(registerTimestampLock){
				RegisterTimestamp ts = new RegisterTimestamp(registerTimestamp, timestampUser);
				registerTimestamp++;
				return ts;
			}
		}
		
		// Basic Mixer Objects
		private ILumosRunable mixerThread;
		/// <summary>
		/// Holds every live register and sub-mixer. It is also the monitor object the mixer thread
		/// waits on while the list is empty, and that getRegister and shutdown pulse.
		/// </summary>
		private readonly List<IMixable> activeMixables = new List<IMixable>(100);

		/// <summary>
		/// Holds one MixerObject per device property that has received a value. Entries are created
		/// lazily in setPropertyValue and removed when the property raises Disposed.
		/// </summary>
		private readonly Dictionary<DevicePropertyID, MixerObject> mixedDevicePropertys = new Dictionary<DevicePropertyID, MixerObject>(1000);
		
		private readonly Dictionary<DevicePropertyID, IMixable> devicePropertySources = new Dictionary<DevicePropertyID, IMixable>(1000);

		// HAL
		private readonly List<IHALOutputDestination> halOutputDestinations = new List<IHALOutputDestination>();

		private ILumosRunable messageThread;
		/// <summary>
		/// Milliseconds slept before each message run when that run has its own thread, so changes
		/// arriving within this window go out as one batch.
		/// </summary>
		private const int MESSAGE_INTERVAL = 25;
		
		/// <summary>
		/// The minimum number of values needed to go parallel in ALLOWED mode. initialize sets it
		/// to -1 on machines with two or fewer processors, and any negative value turns ALLOWED
		/// mode off.
		/// </summary>
		private int parallelMixingBoarder = 20;
		
		/// <summary>
		/// Pending change messages keyed by property. A second change to the same property before
		/// the next message run overwrites the first, so only the latest output value is sent.
		/// </summary>
		private readonly Dictionary<DevicePropertyID, PropertyValueChangeMessage> tmpMessageValues = new Dictionary<DevicePropertyID, PropertyValueChangeMessage>();
		
		private MonitorSlot registersCreated;
		private MonitorSlot subMixerCreated;
		private MonitorSlot mixablesDestroyed;
		private MonitorSlot propertyValuesSet;
		private MonitorSlot propertyValuesSetPerSecond;
		private MonitorSlot propertyValuesRemoved;
		private MonitorSlot mixerRuns;
		private MonitorSlot messageRuns;
		
		private MonitorSlot splitupTime;
		private MonitorSlot processTime;
		private MonitorSlot mergeTime;
		
		/// <summary>
		/// Shared by the timing steps of processRegisterValues, which only use it while holding the
		/// activeMixables lock.
		/// </summary>
		private readonly System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
		
		/*
		 * Value Source
		 */
		
		string IMessageProducer.ProducerID{
			// The same string also serves as SourceID and Name of this value source.
			get{
				return "SYMEFENMixer";
			}
		}
		
		string IValueSource.SourceID{
			get{
				return ((IMessageProducer) this).ProducerID;
			}
		}
		
		string IValueSource.Name{
			get{
				return ((IMessageProducer) this).ProducerID;
			}
		}
		
		/// <summary>
		/// Marks mixables whose user is the mixer itself as system mixables, so destroyMixer(false)
		/// at project close keeps them.
		/// </summary>
		bool IMixerUser.IsSystemUser{
			get{
				return true;
			}
		}
		
		/// <summary>
		/// The source counts as active exactly while the manager is initialized.
		/// </summary>
		bool IValueSource.Active{
			get{
				return IsInitialized;
			}
		}

		/*
		 * Register and SubMixer Handling
		 */
		
		public IMixerRegister getRegister(string name, IMixerUser user){
			// Throws until initialize has run. Each new register gets an intensity callback that
			// reads the master intensity live, keyed by the master manager's name.
			if(!IsInitialized) throw new InvalidOperationException("Mixer is not initialized!");
			lock(activeMixables){
				registersCreated.Increment();
				IMixerRegister newRegister = new MixerRegister(name, user);
				newRegister.AddIntensityCallback(MasterManager.getInstance().Name, ()=>MasterManager.getInstance().MasterIntensity);
				log.Debug("Create IMixerRegister: {0}", newRegister);
				activeMixables.Add(newRegister);
				// Wakes the mixer thread if it is blocked in Monitor.Wait because the list was
				// empty. Pulse is legal here only because the lock is held.
				Monitor.Pulse(activeMixables);
				return newRegister;
			}
		}
		
		private ISubMixer getSubMixer(string name, IMixerUser user){
			if(!IsInitialized) throw new InvalidOperationException("Mixer is not initialized!");
			lock(activeMixables){
				subMixerCreated.Increment();
				ISubMixer newSubMixer = new SubMixer.SubMixer(name, user);
				log.Debug("Created ISubMixer: {0}", newSubMixer);
				activeMixables.Add(newSubMixer);
				Monitor.Pulse(activeMixables);
				return newSubMixer;
			}
		}
		
		public void destroyMixer(){
			destroyMixer(true);
		}
		
		/// <summary>
		/// Copies the matching mixables under the lock, then disposes them after releasing it. This
		/// way the list is never being enumerated while Dispose runs, and anything Dispose does to
		/// activeMixables cannot break the loop.
		/// </summary>
		private void destroyMixer(bool includeSystem){
			List<IMixable> mixablesToDestroy = new List<IMixable>();
			lock(activeMixables){
				mixablesToDestroy.AddRange(activeMixables.Where(m=>includeSystem || !m.User.IsSystemUser));
			}
			mixablesToDestroy.ForEach(m=>m.Dispose());
		}
		
		/// <summary>
		/// Removes a mixable and restores every property it was feeding to the value of the
		/// remaining sources. It returns early if the mixable is no longer listed, so destroying
		/// the same mixable twice does nothing beyond the counter and the log.
		/// </summary>
		void IMixerHidden.destroyMixable(IMixable mixable, bool disposing){
			mixablesDestroyed.Increment();
			log.Debug("Destroy IMixable: {0}", mixable);
			lock(activeMixables){
				if(!activeMixables.Remove(mixable)) return;
				lock(tmpMessageValues){
					lock(mixedDevicePropertys){
						List<MixerObject> changedObjects = new List<MixerObject>();
						foreach(KeyValuePair<DevicePropertyID, MixerObject> pair in mixedDevicePropertys){
							// A positive return means this property had values from the mixable,
							// so its winning value must be worked out again.
							if(pair.Value.removeMixable(mixable) > 0) changedObjects.Add(pair.Value);
						}
						if(changedObjects.Count > 0) {
							// Keeps HAL output blocked while several properties are rewritten, so
							// the destinations see the whole set of changes together.
							HALBlocked = true;
							HashSet<AbstractMixerObject> alreadySetObjects = new HashSet<AbstractMixerObject>();
							List<Pair<DevicePropertyID, PropertyValueChangeMessage>> additionalValues = new List<Pair<DevicePropertyID, PropertyValueChangeMessage>>();
							// Each pass removes at least the head of the list, so the loop ends
							// after at most as many passes as there were changed objects. Objects
							// already written in this run are also dropped.
							do {
								MixerObject changed = changedObjects[0];
								lock(changed){
									additionalValues.AddRange(setValuesAgain(changed, alreadySetObjects));
									changedObjects.RemoveAt(0);
									changedObjects.RemoveAll(alreadySetObjects.Contains);
								}
							} while (changedObjects.Count > 0);
							// Messages are copied into the pending map in order, so for a repeated
							// property the last message wins.
							foreach(Pair<DevicePropertyID, PropertyValueChangeMessage> p in additionalValues)
								tmpMessageValues[p.Left] = p.Right;
							HALBlocked = false;
							Monitor.Pulse(tmpMessageValues);
						}
					}
				}
			}
			// Only when disposing, the caller then waits twice on the ThreadManager main process,
			// with no mixer locks held.
			if(disposing) {
				ThreadManager.getInstance().MainProcessWaitOne();
				ThreadManager.getInstance().MainProcessWaitOne();
			}
		}
		
		/*
		 * Processing Modell
		 */
		
		private bool processRegisterValues(RunContext ctx){
			// Returns false at once when the mixer is not initialized. When blocking is allowed,
			// it waits until a mixable exists and checks initialization again after each wake-up,
			// which is how a PulseAll during shutdown ends the wait.
			if(!IsInitialized) return false;
			mixerRuns.Increment();
			lock(activeMixables){
				if(ctx.BlockAllowed) {
					while (activeMixables.Count == 0) {
						Monitor.Wait(activeMixables);
						if(!IsInitialized) return false;
					}
				} else {
					if(activeMixables.Count == 0) return true;
				}
				lock(tmpMessageValues){
					bool pulse = false;
					HALBlocked = true;
					// One delegate serves both the serial path and the parallel bags, so both run
					// the same setPropertyValue logic.
					Func<IPropertyValue, IMixable, IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>>> action = setPropertyValue;
					Dictionary<IMixable, List<IPropertyValue>> values = new Dictionary<IMixable, List<IPropertyValue>>();
					int propertyCount = 0;
					// Gathers values first: mixables without values are skipped, and inactive ones
					// are logged and skipped. pulse becomes true as soon as one mixable
					// contributes, even if its list turns out to be empty.
					foreach (IMixable mixer in activeMixables){
						if(!mixer.HasValues) continue;
						if(!mixer.Active){
							log.Warn("Access by a deactivated Register: {0}", mixer);
							continue;
						}
						pulse = true;
						List<IPropertyValue> mixerValues = mixer.getMixedPropertyValues();
						values.Add(mixer, mixerValues);
						propertyCount += mixerValues.Count;
					}
					// FORCED always asks for parallel work, RECOMMENDED asks for it above 10
					// values, and ALLOWED asks for it above the threshold unless the threshold is
					// negative. For example, ALLOWED with a threshold of 20 and 30 values asks for
					// parallel work.
					bool parallelize = ctx.ParallelizeMode == EParallelizeMode.FORCED ||
						(ctx.ParallelizeMode == EParallelizeMode.RECOMMENDED && propertyCount > 10) ||
						(ctx.ParallelizeMode == EParallelizeMode.ALLOWED && parallelMixingBoarder >= 0 && propertyCount > parallelMixingBoarder);
					// Each bag should get about four values. With a parallelism degree of 8 and 30
					// values, min(8, 7) gives 7 bags. With 6 values the count drops to 1, and the
					// next line then turns parallel work off even in FORCED mode.
					int poolCount = Math.Max(Math.Min(ctx.DegreeOfParallelism, propertyCount / 4), 1);
					parallelize &= poolCount > 1;
					List<MixerParallelBag> parallelBags = null;
					Dictionary<string, MixerParallelBag> bagsPerParentDevice = null;
					int poolItr = 0;
					stopwatch.Restart();
					if(parallelize){
						// All values of one parent device go to the same bag, so properties of one
						// device are never written from two threads. New devices are dealt to the
						// bags in turn: with 3 bags, devices D1 to D4 land in bags 0, 1, 2 and 0.
						bagsPerParentDevice = new Dictionary<string, MixerParallelBag>(propertyCount);
						parallelBags = new List<MixerParallelBag>(poolCount);
						for(int i = 0; i < poolCount; i++) parallelBags.Add(new MixerParallelBag(action));
					}
					foreach(KeyValuePair<IMixable, List<IPropertyValue>> pair in values){
						IMixable mixer = pair.Key;
						List<IPropertyValue> mixerValues = pair.Value;
						for(int propertyItr = 0; propertyItr < mixerValues.Count; propertyItr++){
							IPropertyValue val = mixerValues[propertyItr];
							if(parallelize){
								MixerParallelBag pbag;
								string devID = val.Property.ParentDevice.ID;
								if(!bagsPerParentDevice.TryGetValue(devID, out pbag)){
									pbag = parallelBags[poolItr];
									bagsPerParentDevice.Add(devID, pbag);
									if(++poolItr >= parallelBags.Count) poolItr = 0;
								}
								pbag.AddProcessUnit(val, mixer);
							}
							else {
								// In the serial path, results go straight into the pending map,
								// whose lock is already held.
								IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> changedProperties = action(val, mixer);
								if(changedProperties != null){
									foreach(Pair<DevicePropertyID, PropertyValueChangeMessage> p in changedProperties)
										tmpMessageValues[p.Left] = p.Right;
								}
							}
						}
					}
					if(!parallelize) {
						stopwatch.Stop();
						processTime.SetMonitoringValue(stopwatch.ElapsedMilliseconds);
					}
					else {
						stopwatch.Stop();
						splitupTime.SetMonitoringValue(stopwatch.ElapsedMilliseconds);
						stopwatch.Restart();
						// Every bag except the last is queued to the thread pool, and the last
						// runs on this thread. The loop variable bag is a new variable in each
						// iteration, so each work item captures its own bag. processTime therefore
						// measures the queuing plus the last bag, while waiting for the other bags
						// counts as merge time.
						for (int i = parallelBags.Count - 2; i >= 0; i--) {
							MixerParallelBag bag = parallelBags[i];
							ThreadPool.QueueUserWorkItem(o => bag.Perform());
						}
						parallelBags[parallelBags.Count - 1].Perform();
						stopwatch.Stop();
						processTime.SetMonitoringValue(stopwatch.ElapsedMilliseconds);
						stopwatch.Restart();
						// Polls until every bag reports Finished. Each finished bag's results are
						// merged and the bag is removed, so merge order depends on which bags
						// finish first.
						do {
							for (int i = parallelBags.Count-1; i >= 0; i--) {
								MixerParallelBag bag = parallelBags[i];
								if(bag.Finished) {
									foreach(Pair<DevicePropertyID, PropertyValueChangeMessage> p in bag.Results)
										tmpMessageValues[p.Left] = p.Right;
									parallelBags.RemoveAt(i);
								}
							}
						} while (parallelBags.Count > 0);
						stopwatch.Stop();
						mergeTime.SetMonitoringValue(stopwatch.ElapsedMilliseconds);
					}
					// HAL output is released only after all writes of this run, and the message
					// thread is woken only if some mixable contributed values.
					HALBlocked = false;
					if(pulse) Monitor.Pulse(tmpMessageValues);
				}
			}
			return true;
		}

		/// <summary>
		/// A work queue of value and source pairs for one worker thread. Perform empties the queue
		/// and fills Results, and Finished reports whether the queue is empty.
		/// </summary>
		private class MixerParallelBag {
			
			private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MixerParallelBag));
			
			private readonly Func<IPropertyValue, IMixable, IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>>> action;
			private readonly List<Pair<IPropertyValue, IMixable>> processUnits = new List<Pair<IPropertyValue, IMixable>>();
			private readonly List<Pair<DevicePropertyID, PropertyValueChangeMessage>> results = new List<Pair<DevicePropertyID, PropertyValueChangeMessage>>();
			
			public MixerParallelBag(Func<IPropertyValue, IMixable, IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>>> action){
				this.action = action;
			}
			
			public void AddProcessUnit(IPropertyValue v, IMixable e) {
				lock (processUnits) {
					processUnits.Add(Pair.Create(v, e));
				}
			}
			
			/// <summary>
			/// Not locked. The mixer reads it only after Finished has returned true, which means
			/// Perform had already given up the queue lock.
			/// </summary>
			public IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> Results{
				get {
					return this.results;
				}
			}
			
			/// <summary>
			/// Waits at most 5 ms for the queue lock. While Perform holds the lock the answer is
			/// false, and a bag that is queued but not yet started also answers false because its
			/// queue is not empty.
			/// </summary>
			public bool Finished{
				get{
					if(Monitor.TryEnter(processUnits, 5)) {
						try {
							return processUnits.Count == 0;
						}
						finally {
							Monitor.Exit(processUnits);
						}
					}
					return false;
				}
			}
			
			/// <summary>
			/// Runs the units from last to first, so removing index i never shifts a unit not yet
			/// visited, and units are therefore processed in reverse order of adding. A failing
			/// unit is logged and still removed in finally, so the bag still ends up Finished.
			/// </summary>
			public void Perform(){
				results.Clear();
				lock (processUnits) {
					for(int i = processUnits.Count - 1; i >= 0; i--){
						try {
							Pair<IPropertyValue, IMixable> processUnit = processUnits[i];
							IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> changedProperties = action(processUnit.Left, processUnit.Right);
							if(changedProperties != null){
								results.AddRange(changedProperties);
							}
						}
						catch (Exception e) {
							log.Error("Error in Processing Unit: {0}", e, e.Message);
						}
						finally {
							processUnits.RemoveAt(i);
						}
					}
				}
			}
			
		}
		
		/// <summary>
		/// Fires the PropertyValueChanged event for each pending message and clears the map. The
		/// event is raised while the map's lock is held, so writers such as the mixer thread and
		/// removePropertyValue wait until all handlers return.
		/// </summary>
		private bool processMessageValues(RunContext ctx){
			if(!IsInitialized) return false;
			// Initial Sleep
			if(ctx.IsOwnThread) Thread.Sleep(MESSAGE_INTERVAL);
			
			messageRuns.Increment();
			{
				lock(tmpMessageValues){
					if(ctx.BlockAllowed) {
						while(tmpMessageValues.Count == 0){
							Monitor.Wait(tmpMessageValues);
							if(!IsInitialized) return false;
						}
					}
					foreach(PropertyValueChangeMessage msg in tmpMessageValues.Values){
						OnPropertyValueChanged(msg);
					}
					tmpMessageValues.Clear();
				}
			}
			return true;
		}
		
		public event LumosMessageEvent PropertyValueChanged;
		
		/// <summary>
		/// Sends a message at once on the caller's thread, skipping the pending map. The message
		/// carries the property's current output value rather than val's value.
		/// </summary>
		public void SendPropertyValueChanged(IPropertyValue val){
			PropertyValueChangeMessage msg = generateMessage(val.Property, val);
			OnPropertyValueChanged(msg);
		}
		
		private void OnPropertyValueChanged(PropertyValueChangeMessage m){
			if(PropertyValueChanged != null) PropertyValueChanged(m);
		}
		
		/// <summary>
		/// Makes sure the property has a MixerObject, pushes the value with the mode worked out
		/// from the property and the source, then writes the stack's winning value only if
		/// valueCanPass allows it. Returns null when no MixerObject exists or nothing passed, which
		/// is why callers check for null.
		/// </summary>
		private IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> setPropertyValue(IPropertyValue value, IMixable source){
			IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> retMessages = null;
			propertyValuesSet.Increment();
			propertyValuesSetPerSecond.Increment();
			DevicePropertyID id = value.Property.getDevicePropertyID();
			MixerObject changedMo;
			lock(mixedDevicePropertys){
				// createNewMixerObject refuses disposed properties and sub-properties, so values
				// for those are never mixed.
				if(!mixedDevicePropertys.ContainsKey(id)) if(!createNewMixerObject(value.Property)) return retMessages;
				if(!mixedDevicePropertys.TryGetValue(id, out changedMo)) return retMessages;
			}
			// Only this property's own lock is held while mixing, so bags working on different
			// devices do not contend with each other.
			lock (changedMo) {
				EMixerMode sourceMixerMode = MixerTools.CalculateMixerMode(changedMo.Property, source);
				changedMo.pushPropertyValue(value, source, sourceMixerMode);
				EMixerMode mode = changedMo.ModeInStack;
				Pair<IPropertyValue, IMixable> moValue = changedMo.getMixedValue(mode);
				string error = null;
				if(moValue != null){
					bool canPass = changedMo.valueCanPass(moValue.Left, moValue.Right);
					if(canPass){
						retMessages = setPropertyValueInternal(moValue.Left, moValue.Right);
						if(source != moValue.Right) error = "WRONG_REF";
					} else {
						error = "NO_PASS";
					}
				} else error = "MVP_NULL";
			}
			return retMessages;
		}
		
		/// <summary>
		/// Runs under the mixedDevicePropertys lock. It removes the Disposed handler before adding
		/// it, so a property registered again keeps a single handler. The handler is attached even
		/// for sub-properties, which still return false.
		/// </summary>
		private bool createNewMixerObject(IDeviceProperty prop){
			if(prop.IsDisposed) {
				log.Warn("Try to create Mixer Object for disposed Property {0}", prop);
				return false;
			}
			prop.Disposed -= DeviceProperty_Disposed;
			prop.Disposed += DeviceProperty_Disposed;
			if(prop.IsSubProperty) {
				return false;
			}
			try {
				MixerObject newMixerObject = new MixerObject(prop, activeMixables.Count);
				mixedDevicePropertys[newMixerObject.ID] = newMixerObject;
				return true;
			} catch (ObjectDisposedException) {
				return false;
			}
		}
		
		/// <summary>
		/// Drops the property's MixerObject. A later value for the same property then finds it
		/// disposed and is ignored.
		/// </summary>
		private void DeviceProperty_Disposed(object sender, EventArgs e){
			IDeviceProperty dev = sender as IDeviceProperty;
			if(dev != null){
				DevicePropertyID key = dev.getDevicePropertyID();
				lock(mixedDevicePropertys){
					mixedDevicePropertys.Remove(key);
				}
			}
		}
		
		private IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> setPropertyValueInternal(IPropertyValue value, IMixable source){
			IDeviceProperty prop = value.Property;
			DevicePropertyID sourcePropId = prop.getDevicePropertyID();
			// Writes only when the new value differs from the current one or the source forces
			// output. Otherwise it returns an empty sequence, so no message is produced.
			if (!prop.CurrentValue.Value.Equals(value.Value) || source.ForceOutput) {
				long halActionStart = 0;
				HALHandleContext ctx = new HALHandleContext(value, source);
				prop.setCurrentValue(ctx);
				return getMessagesFromContext(ctx, halActionStart);
			}
			return Enumerable.Empty<Pair<DevicePropertyID, PropertyValueChangeMessage>>();
		}
		
		/// <summary>
		/// Builds one message for the root context and one for each nested context. A context
		/// without a property value is skipped unless it is a side effect with a property set.
		/// Messages always take the property's current output value.
		/// </summary>
		private List<Pair<DevicePropertyID, PropertyValueChangeMessage>> getMessagesFromContext(HALHandleContext ctx, long ts=0){
			List<Pair<DevicePropertyID, PropertyValueChangeMessage>> ret = new List<Pair<DevicePropertyID, PropertyValueChangeMessage>>();
			foreach(HALHandleContext cur in ctx.NestedContexts(true).Prepend(ctx)){
				if(cur.PropertyValue == null && (!cur.IsSideEffect || cur.Property == null)) {
					if(cur.Property != null) log.Debug("PropertyValue is null for {0}, {1}", cur.Property.Name, cur.Value);
					continue;
				}
				Pair<DevicePropertyID, PropertyValueChangeMessage> propPair = null;
				PropertyValueChangeMessage msg = generateMessage(cur.Property, cur.PropertyValue);
				if(msg != null) propPair = Pair.Create(cur.Property.getDevicePropertyID(), msg);
				if(propPair != null) ret.Add(propPair);
			}
			return ret;
		}
		
		/// <summary>
		/// Queues messages for HAL changes made outside the mixer and wakes the message thread. An
		/// empty argument does nothing.
		/// </summary>
		public void ProcessExternalHALContext(params HALHandleContext[] ctx){
			if(ctx.Empty()) return;
			lock(tmpMessageValues){
				foreach(Pair<DevicePropertyID, PropertyValueChangeMessage> pair in ctx.SelectMany(c=>getMessagesFromContext(c))){
					tmpMessageValues[pair.Left] = pair.Right;
				}
				Monitor.Pulse(tmpMessageValues);
			}
		}

		/// <summary>
		/// Uses the same lock order as destroyMixable. If the property was never mixed, or the
		/// source had no value on it, nothing is written or sent.
		/// </summary>
		public void removePropertyValue(DevicePropertyID id, IMixerRegister source){
			propertyValuesRemoved.Increment();
			lock(tmpMessageValues){
				lock(mixedDevicePropertys){
					if(mixedDevicePropertys.ContainsKey(id)){
						MixerObject obj = mixedDevicePropertys[id];
						lock(obj){
							if(obj.removePropertyValue(source, id)){
								HALBlocked = true;
								List<Pair<DevicePropertyID, PropertyValueChangeMessage>> messages = setValuesAgain(obj, new HashSet<AbstractMixerObject>());
								foreach(Pair<DevicePropertyID, PropertyValueChangeMessage> msg in messages) tmpMessageValues[msg.Left] = msg.Right;
								HALBlocked = false;
								Monitor.Pulse(tmpMessageValues);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Works out the mode from the property alone, with a null source, and writes the winning
		/// value if valueCanPass allows it. The object is added to alreadySetObjects only when it
		/// was written. When no value remains, nothing is written and the property keeps its last
		/// value.
		/// </summary>
		private List<Pair<DevicePropertyID, PropertyValueChangeMessage>> setValuesAgain(MixerObject obj, HashSet<AbstractMixerObject> alreadySetObjects){
			List<Pair<DevicePropertyID, PropertyValueChangeMessage>> messages = new List<Pair<DevicePropertyID, PropertyValueChangeMessage>>();
			EMixerMode sourceMixerMode = MixerTools.CalculateMixerMode(obj.Property, null);
			Pair<IPropertyValue, IMixable> moValue = obj.getMixedValue(sourceMixerMode);
			if(moValue != null){
				bool canPass = obj.valueCanPass(moValue.Left, moValue.Right);
				if(canPass){
					IEnumerable<Pair<DevicePropertyID, PropertyValueChangeMessage>> newMessages = setPropertyValueInternal(moValue.Left, moValue.Right);
					alreadySetObjects.Add(obj);
					if(newMessages != null) messages.AddRange(newMessages);
				}
			}
			return messages;
		}
		
		/// <summary>
		/// Ignores sourceValue: the message always carries prop.CurrentOutputValue. Returns null
		/// for a null property.
		/// </summary>
		private PropertyValueChangeMessage generateMessage(IDeviceProperty prop, IPropertyValue sourceValue){
			if(prop != null){
				object outputValue = prop.CurrentOutputValue;
				PropertyValueChangeMessage msg = new PropertyValueChangeMessage(prop.ParentDevice.ID, prop.ID, outputValue);
				return msg;
			}
			return null;
		}
		
		/*
		 * Snapshot Handling
		 */
		
		public IScene getSnapshot(string sessionName){
			return getSnapshot(sessionName, null);
		}
		
		/// <summary>
		/// Turns each mixed property's winning value into a scene entry, limited to the devices of
		/// group when one is given. Each entry gets its own one-device group named sessionName.
		/// Properties without a mixed value are left out.
		/// </summary>
		public IScene getSnapshot(string sessionName, IDeviceGroup group){
			IScene scene = SceneFactory.CreateScene(null);
			lock(mixedDevicePropertys){
				List<ISceneEntry> sceneEntrys = new List<ISceneEntry>();
				foreach(MixerObject mixerObject in mixedDevicePropertys.Where(c=>group == null || group.Devices.Any(d=>Object.Equals(d.ID, c.Key.DeviceID))).Select(c => c.Value)) {
					Pair<IPropertyValue, IMixable> propValueMixer = mixerObject.getMixedValue(EMixerMode.DISABLED);
					if(propValueMixer != null){
						ISceneEntry newEntry = SceneEntryFactory.CreateSceneEntry();
						newEntry.PropertyValue = propValueMixer.Left;
						string devID = propValueMixer.Left.Property.getDevicePropertyID().DeviceID;
						var newGrp = DeviceManager.getInstance().createSelectedDeviceGroup(new string[]{devID}, sessionName, false);
						newEntry.DeviceGroup = newGrp;
						sceneEntrys.Add(newEntry);
					}
				}
				scene.addSceneEntrys(sceneEntrys);
			}
			return scene;
		}
		
		/*
		 * HAL Interface
		 */
		
		private bool HALBlocked{
			set{
				lock(halOutputDestinations){
					foreach(IHALOutputDestination dest in halOutputDestinations) dest.Blocked = value;
				}
			}
		}
		
		/// <summary>
		/// Returns false and adds nothing if the destination is already registered.
		/// </summary>
		public bool registerHALOutputDestination(IHALOutputDestination dest){
			lock(halOutputDestinations){
				if(!halOutputDestinations.Contains(dest)){
					halOutputDestinations.Add(dest);
					return true;
				}
			}
			return false;
		}
		
		public bool deregisterHALOutputDestination(IHALOutputDestination dest){
			lock(halOutputDestinations){
				return halOutputDestinations.Remove(dest);
			}
		}
		
		public StringBuilder MixerDump{
			get{
				// The initial capacity is a size estimate of 384 characters per entry. Each object
				// dump is indented by two spaces by rewriting its line breaks.
				StringBuilder sb = new StringBuilder("MixerDump: {", (mixedDevicePropertys.Count + 1)*24*16).AppendLine();
				lock(mixedDevicePropertys){
				foreach(KeyValuePair<DevicePropertyID, MixerObject> pair in mixedDevicePropertys){
					sb.AppendLine(" {");
					sb.Append("  DevicePropertyID: ").Append(pair.Key).AppendLine();
					StringBuilder moDump = pair.Value.ObjectDump;
					moDump.Replace(Environment.NewLine, Environment.NewLine+"  ");
					sb.Append("  ");
					sb.Append(moDump);
					sb.AppendLine();
					sb.AppendLine(" }");
				}
				}
				sb.Append("}");
				return sb;
			}
		}
		
		/*
		 * Manager Basics
		 */
		
		bool IManager.IsInitialized { get => base.IsInitialized; }
		
		/// <summary>
		/// Producer registration and monitor slots come first, so the counters exist before either
		/// loop runs. The threads are started only after initializeManager, and both loops return
		/// false at once while IsInitialized is false.
		/// </summary>
		void IManager.initialize()
		{
			MessageManager.getInstance().registerMessageProducer(this);
			KernelRunManager.getInstance().registerConsoleMenuProvider(this, false);
			
			registersCreated = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Registers Created", EMonitorSlotType.STANDARD);
			subMixerCreated = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Sub-Mixer Created", EMonitorSlotType.STANDARD);
			mixablesDestroyed = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Mixables Destroyed", EMonitorSlotType.STANDARD);
			propertyValuesSet = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Property Values Set", EMonitorSlotType.STANDARD);
			propertyValuesSetPerSecond = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Property Values Set per Second", EMonitorSlotType.MOMENTARY);
			propertyValuesSetPerSecond.TitleMessage = "Property values per second processed: {0}";
			propertyValuesRemoved = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Property Values Removed", EMonitorSlotType.STANDARD);
			mixerRuns = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Mixer Runs", EMonitorSlotType.STANDARD);
			messageRuns = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer", "Message Runs", EMonitorSlotType.STANDARD);
			
			splitupTime = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer Process", "Splitup", EMonitorSlotType.GAUGE);
			splitupTime.UseAverage = true;
			processTime = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer Process", "Process", EMonitorSlotType.GAUGE);
			processTime.UseAverage = true;
			mergeTime = KernelMonitoringManager.getInstance().getMonitorSlot("Mixer Process", "Merge", EMonitorSlotType.GAUGE);
			mergeTime.UseAverage = true;
			
			// On more than two processors the threshold comes from a system setting, defaulting to
			// 20. Otherwise -1 disables ALLOWED mode, while FORCED and RECOMMENDED still apply.
			if(Environment.ProcessorCount > 2) {
				parallelMixingBoarder = SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.SYSTEM, "MIXER.PARALLEL_MIXING_BOARDER", parallelMixingBoarder);
			}
			else {
				parallelMixingBoarder = -1;
			}
			
			mixerThread = ThreadManager.getInstance().ProcessAction(processRegisterValues, EActionType.MIXER);
			messageThread = ThreadManager.getInstance().ProcessAction(processMessageValues, EActionType.MESSAGING, 40);
			
			mixerThread.Name = "SYMEFENMixer";
			messageThread.Name = "SYMEFENMixer-Messages";

			initializeManager();

			mixerThread.Start();
			messageThread.Start();
		}
		
		/// <summary>
		/// Shuts down the handlers first, then deregisters, ignoring a producer that was never
		/// registered. Destroying the mixables is followed by PulseAll on both monitors, so any
		/// loop blocked in Monitor.Wait wakes and checks initialization again. Shutdown waits at
		/// most 500 ms, and the task may still be running afterwards.
		/// </summary>
		void IManager.shutdown()
		{
			// Shutdown Handlers first
			shutdownManager();
			
			// Then Stop the Mixer
			try{
				MessageManager.getInstance().deregisterMessageProducer(this);
			} catch(NotRegisteredException){}
			KernelRunManager.getInstance().deregisterConsoleMenuProvider(this);

			Task destroyMixerTask = Task.Run(()=>destroyMixer()).ContinueWith(t=>{ lock(activeMixables){ Monitor.PulseAll(activeMixables); }}).ContinueWith(t=>{lock(tmpMessageValues){ Monitor.PulseAll(tmpMessageValues); }});
			destroyMixerTask.Wait(500);
		}
		
		ReadOnlyCollection<Type> IManager.ManagerDependencies{
			get{
				List<Type> ret = new List<Type>();
				ret.Add(typeof(MessageManager));
				ret.Add(typeof(KernelRunManager));
				ret.Add(typeof(SceneFadeTicker));
				ret.Add(typeof(KernelMonitoringManager));
				ret.Add(typeof(SettingsManager));
				ret.Add(typeof(MasterManager));
				ret.Add(typeof(ThreadManager));
				return ret.AsReadOnly();
			}
		}
		
		/*
		 * Project Loading Interface
		 */
		
		ELoadTime ILumosProjectManager.LoadTime { get { return ELoadTime.AFTER_CONTAINERS; } }
		
		/// <summary>
		/// The mixer keeps no project state, so it is never dirty, and loading and saving do
		/// nothing.
		/// </summary>
		bool ILumosProjectManager.Dirty{ get { return false; } }

		/// <summary>
		/// Disposes only mixables of non-system users. Mixables owned by the mixer survive a
		/// project change.
		/// </summary>
		void ILumosProjectManager.closeProject(LumosIOContext context){
			destroyMixer(false);
		}
		
		void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time){}
		
		void ILumosProjectManager.saveProject(LumosIOContext context){}
		
		/*
		 * ConsoleMenuProvider Interface
		 */
		
		string IConsoleMenuProvider.MenuDescriptor{
			get{return "Property Value Mixer";}
		}
		
		int IConsoleMenuProvider.SortIndex{
			get{ return 0; }
		}
		
		string IConsoleMenuProvider.Menu{
			get{
				return Environment.NewLine+
"status: Prints the overall status."+Environment.NewLine+
"exit: Return to the main menu."+Environment.NewLine+
"help: Prints this help."+Environment.NewLine+Environment.NewLine;
			}
		}
		
		string IConsoleMenuProvider.getPwd(string sessionID){
			return ((IConsoleMenuProvider) this).MenuDescriptor;
		}
		
		string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID){
			// Commands are matched without regard to case. exit returns null, while help and any
			// unknown command return the menu text.
			switch(inputParts[0].ToLowerInvariant()){
				case "status":
					return printStatus();
				case "exit":
					return null;
				case "help":
				default:
					break;
			}
			return ((IConsoleMenuProvider) this).Menu;
		}
		
		/*
		 * Intern
		 */
		
		private string printStatus(){
			// Builds a status report from the list size and the monitor counters, which are
			// formatted as decimal numbers.
			StringBuilder sb = new StringBuilder(256).AppendLine();
			sb.Append("Mixables: ").Append(activeMixables.Count).AppendLine()
				.Append("Registers Created: ").Append(registersCreated.Value.FormatDecimal()).AppendLine()
				.Append("SubMixer Created: ").Append(subMixerCreated.Value.FormatDecimal()).AppendLine()
				.Append("Mixables Destroyed: ").Append(mixablesDestroyed.Value.FormatDecimal()).AppendLine()
				.Append("PropertyValues Set: ").Append(propertyValuesSet.Value.FormatDecimal()).AppendLine()
				.Append("PropertyValues Removed: ").Append(propertyValuesRemoved.Value.FormatDecimal()).AppendLine()
				.Append("Mixer Runs: ").Append(mixerRuns.Value.FormatDecimal()).AppendLine()
				.Append("Message Runs: ").Append(messageRuns.Value.FormatDecimal()).AppendLine();
			return sb.AppendLine().ToString();
		}
	}
}
