/*
 * Drives registered IProcessable items from one dedicated ticker thread. register calls trigger
 * once and schedules the item when the result is not negative. Each ticker run calls trigger again
 * on the due items and drops those that return a negative value or fail MAX_ERRORS times.
 * runningValues, guarded by its own monitor, holds the schedule. toDeregister collects removals
 * that cannot take that lock at once, and they are applied at the start of the next run.
 * initialize must run before register or deregister, because both read the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Scene.Fade;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos
{
	public sealed class SceneFadeTicker : AbstractManagerAndService, ILumosManager, IManager
	{
		/// <summary>
		/// Holds per-item scheduling state. NextRunAt is the current DateTime ticks plus the last
		/// trigger result. ErrorCount accumulates across runs and is never reset.
		/// </summary>
		private class ProcessableTickerBag
		{
			public readonly IProcessable Value;
			public long NextRunAt;
			public int ErrorCount;
			
			public ProcessableTickerBag(IProcessable value, long nextRunAt)
			{
				Value = value;
				NextRunAt = nextRunAt;
			}
		}
		
		/// <summary>
		/// Holds one worker's share of a parallel run and collects the items whose processing asked
		/// for removal.
		/// </summary>
		private class TickerParallelBag
		{
			private static readonly ILumosLog log = LumosLogger.getInstance(typeof(TickerParallelBag));
			
			private readonly Func<ProcessableTickerBag, bool> action;
			private readonly List<ProcessableTickerBag> processUnits = new List<ProcessableTickerBag>();
			private readonly List<IProcessable> _bagsToRemove = new List<IProcessable>();

			public TickerParallelBag(Func<ProcessableTickerBag, bool> action)
			{
				this.action = action;
			}

			public void AddProcessUnit(ProcessableTickerBag v)
			{
				lock (processUnits)
					processUnits.Add(v);
			}

			public IEnumerable<IProcessable> BagsToRemove
			{
				get { return _bagsToRemove; }
			}

			/// <summary>
			/// Uses TryEnter with 5 ms, returning false while Perform holds the lock. A bag
			/// therefore counts as finished only after Perform has run and emptied its list. A bag
			/// whose Perform has not started still holds units.
			/// </summary>
			public bool Finnished
			{
				get
				{
					if (Monitor.TryEnter(processUnits, 5))
					{
						try
						{
							return processUnits.Count == 0;
						}
						finally
						{
							Monitor.Exit(processUnits);
						}
					}
					return false;
				}
			}

			/// <summary>
			/// Walks backwards so RemoveAt doesn't shift unprocessed entries. The finally block
			/// removes each unit even when the action throws, so the list always ends empty. The
			/// removal list is cleared first and read by the ticker only after Finnished.
			/// </summary>
			public void Perform()
			{
				_bagsToRemove.Clear();
				lock (processUnits)
				{
					for (int i = processUnits.Count - 1; i >= 0; i--)
					{
						try
						{
							var bag = processUnits[i];
                        	var result = action(bag);
							if (result) _bagsToRemove.Add(bag.Value);
						}
						catch (Exception e)
						{
							log.Error("Error in Processing Unit: {0}", e, e.Message);
						}
						finally {
							processUnits.RemoveAt(i);
						}
					}
				}
			}
		}

		private const int MAX_ERRORS = 5;
		
		private readonly Dictionary<IProcessable, ProcessableTickerBag> runningValues = new Dictionary<IProcessable, ProcessableTickerBag>();
		private readonly ConcurrentQueue<IProcessable> toDeregister = new ConcurrentQueue<IProcessable>();
		
		private static readonly SceneFadeTicker instance = new SceneFadeTicker();
		
		private ILumosRunable tickTimerThread;
		/// <summary>
		/// Item count that must be exceeded in ALLOWED mode before a run goes parallel. A value of
		/// -1 disables this.
		/// </summary>
		private int parallelTickerBoarder = 5;
		
		private ulong tickerRuns = 0;
		
		private SceneFadeTicker() {}
			
		public static SceneFadeTicker getInstance()
		{
			return instance;
		}
		
		/// <summary>
		/// Returns false for null or an already registered item, and true otherwise. It still
		/// returns true if the first trigger returned a negative value and nothing was added.
		/// trigger runs under the lock, and Pulse wakes a ticker waiting on an empty schedule.
		/// </summary>
		public bool register(IProcessable value)
		{			
			if(tickTimerThread.ThreadEquals(Thread.CurrentThread))
				log.Error("Unsafe Access to SceneFadeTicker.register from TickTimerThread: {0}", new System.Diagnostics.StackTrace());
			if (value == null) return false;
			lock(runningValues)
			{
				if(runningValues.ContainsKey(value)) return false;
				long currentTicks = DateTime.UtcNow.Ticks;
				int timeSpan = value.trigger();
				if(timeSpan > -1) 
				{
					log.Debug("Registriere: {0}", value);
					runningValues.Add(value, new ProcessableTickerBag(value, currentTicks + timeSpan));
					Monitor.Pulse(runningValues);
				}
				
				return true;
			}
		}
		
		public bool deregister(IProcessable value)
		{
			if(tickTimerThread.ThreadEquals(Thread.CurrentThread))
				log.Error("Unsafe Access to SceneFadeTicker.deregister from TickTimerThread: {0}", new System.Diagnostics.StackTrace());
			
			if (value == null) return false;
			
			// When the lock is free at once, it returns whether the item was removed. Otherwise it
			// queues the item and returns true, even if the item is not registered.
			if (!tickTimerThread.ThreadEquals(Thread.CurrentThread) && Monitor.TryEnter(runningValues, 0))
			{
				try
				{
					// Circumvention of deadlock in FrameBasedThread.OneShot and SceneFadeTicker as reason of trigger
					return deregisterFadeable(value);
				}
				finally {
					Monitor.Exit(runningValues);
				}
			}			
			
			toDeregister.Enqueue(value);
			return true;
		}

		void IManager.initialize()
		{
			// With two or fewer processors, ALLOWED mode never parallelizes.
			if (Environment.ProcessorCount <= 2) parallelTickerBoarder = -1;
			else parallelTickerBoarder = SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.GLOBAL_USER,
				                                                                                   "TICKER.PARALLEL_TICKER_BOARDER",
				                                                                                   parallelTickerBoarder);
			
			tickTimerThread = ThreadManager.getInstance().ProcessAction(runTriggerJobHandler, EActionType.SCENE_TICKER);
			tickTimerThread.Name = "SceneFadeTicker";
			
			// initializeManager runs before Start, because the handler returns false without doing
			// work while not initialized.
			initializeManager();

			tickTimerThread.Start();
		}
		
		void IManager.shutdown()
		{
			shutdownManager();
		}

		bool IManager.IsInitialized
		{
			get { return IsInitialized; }
		}
		
		System.Collections.ObjectModel.ReadOnlyCollection<Type> IManager.ManagerDependencies
		{
			get
			{
				
				var result = (new List<Type>()
				{
					typeof(SettingsManager),
					typeof(ThreadManager)
				}).AsReadOnly();
				
				return result;
			}
		}
		
		private bool runTriggerJobHandler(RunContext ctx)
		{
			if (!IsInitialized) return false;
			
			tickerRuns++;
			lock(runningValues)
			{
				// First deregister all Processables enqueued for deregistration
				{
					// Draining first applies removals queued since the last run, including those
					// from worker threads during it.
					IProcessable toDeregisterItem;
					while(toDeregister.TryDequeue(out toDeregisterItem))
					{
						log.Debug("Deregistriere toDeregister: {0}", toDeregisterItem);
						runningValues.Remove(toDeregisterItem);
					}
				}

				// Then check wether to wait for further dispatch
				// We do this with spining the test runningValues.Count == 0
				// to get rid of Exceptions while working with WaitHandles and resetting them
				if (ctx.BlockAllowed) {
					while(runningValues.Count == 0) Monitor.Wait(runningValues);
				} else if (runningValues.Count == 0) {
					// Without BlockAllowed, an empty schedule ends the run at once. With it,
					// Monitor.Wait releases the lock until register pulses.
					return true;
				}
				
				var dele = new Func<ProcessableTickerBag, bool>(processBag);

				// Parallel processing allowed?
				var allowParallel = ctx.ParallelizeMode == EParallelizeMode.FORCED
					? true
					: ctx.ParallelizeMode == EParallelizeMode.RECOMMENDED
					? runningValues.Count > 1
					: (ctx.ParallelizeMode == EParallelizeMode.ALLOWED && parallelTickerBoarder >= 0 && runningValues.Count > parallelTickerBoarder);
				// Example: ALLOWED mode, border 5, 6 items and DegreeOfParallelism 4 give
				// min(4,6)=4 bags. In RECOMMENDED mode, a single item gives parallelism 1, so the
				// run stays sequential.
				var parallelism = Math.Max(Math.Min(ctx.DegreeOfParallelism, runningValues.Count), 1);
				allowParallel &= parallelism > 1;

				// initialize parallel processing upon which the dispatchers of value provider jobs
				// will be distributed amongst in a round robin process
				List<TickerParallelBag> parallelBags = null;
				int count = 0;
				if (allowParallel)
				{
					parallelBags = new List<TickerParallelBag>(parallelism);
					for (int i = 0; i < parallelism; i++)
						parallelBags.Add(new TickerParallelBag(dele));
				}

				// Spin over all value providers starting the ones to process
				foreach(var item in runningValues.Values.ToList())
				{
					// Iterates over a snapshot and deals items round robin. With 4 bags, items 0
					// to 5 go to bags 0,1,2,3,0,1.
					if (allowParallel)
					{
						parallelBags[count].AddProcessUnit(item);
						count = (count + 1) % parallelBags.Count;
					}
					else
					{
						// In the sequential path, due items run on the ticker thread, and removals
						// wait in the queue until the next run.
						var result = dele(item);
						if(result)
						{
							log.Debug("Enqueuing for deregistration Auto: {0}", item.Value);
							toDeregister.Enqueue(item.Value);
						}
					}
				}
				
				if (allowParallel)
				{
					for (int i = 1; i < parallelBags.Count; i++)
					{
						var ttb = parallelBags[i];
						// ttb is declared inside the loop, so each work item captures its own bag.
						ThreadPool.QueueUserWorkItem(o => ttb.Perform());
					}

					// Bag 0 runs on the ticker thread. Workers cannot take runningValues while it
					// is held here, so their deregister calls get queued.
					parallelBags[0].Perform();

					do
					{
						// Busy-polls until every bag is finished, queueing each finished bag's
						// removals for the next run.
						for (int i = parallelBags.Count - 1; i >= 0; i--)
						{
							var ttb = parallelBags[i];
							if (ttb.Finnished)
							{
								foreach (var bag in ttb.BagsToRemove)
								{
									log.Debug("Enqueuing for deregistration parallel Auto: {0}", bag);
									toDeregister.Enqueue(bag);
								}

								parallelBags.RemoveAt(i);
							}
						}
					} while (parallelBags.Count > 0);
				}
			}
			
			return true;
		}

		/// <summary>
		/// Returns true to request removal. A due item with trigger result 20 gets NextRunAt = now
		/// + 20. An item that is not yet due, or whose exception count is still below MAX_ERRORS,
		/// returns false and is retried on later runs.
		/// </summary>
		private bool processBag(ProcessableTickerBag bag)
		{
			long currentTicks = DateTime.UtcNow.Ticks;
			if(currentTicks >= bag.NextRunAt)
			{
				try	{
					int ms = bag.Value.trigger ();
					if(ms > -1) 
					{
						bag.NextRunAt = currentTicks + ms;
					} else {
						return true;
					}
				} catch (Exception e) {
					if (++bag.ErrorCount >= MAX_ERRORS) {
						log.Warn("Exception triggering Item: {0}", e, e.Message);
						return true;
					}
				}
			}
			
			return false;
		}

		private bool deregisterFadeable(IProcessable value)
		{
			// The monitor is re-entrant, so this is also safe when called from deregister, which
			// already holds the lock.
			lock(runningValues)
			{
				if(runningValues.Remove(value))
				{
					log.Debug("Deregistriere: {0}", value);
					return true;
				}
				
				return false;
			}
		}
	}
}
