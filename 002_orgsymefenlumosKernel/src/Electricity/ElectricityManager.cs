/*
 * Keeps a tree of power sources in a flat list, plus a registry of electricity consumers, and
 * saves that tree to a hidden project resource. When a consumer's consumption changes, it is
 * queued by ID. A background action started in initialize empties the queue and writes each
 * consumer's amps (watts divided by the default voltage) into the source that holds it. It then
 * publishes changed totals for the updated sources and their parent chains, and sets an overload
 * input whenever any source draws more than its allowed amps. Naming lookups under "Electricity"
 * and a console menu read the same collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Text;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Electricity {

  public class ElectricityManager : AbstractManagerAndService, ILumosProjectManager, IConsoleMenuProvider, IMessageProducer
  {

    /// <summary>
    /// saveProject writes this resource and loadProject reads it back.
    /// </summary>
    private static readonly LumosResourceMetadata POWER_SOURCES_FILE = new LumosResourceMetadata("PowerSources.xml", ELumosResourceType.HIDDEN_LUMOS_DIR);

    /// <summary>
    /// Created eagerly; the private constructor leaves this as the only instance.
    /// </summary>
    private static readonly ElectricityManager instance = new ElectricityManager();

    private ElectricityManager()
    {
      //singleton
    }

    public static ElectricityManager getInstance()
    {
      return instance;
    }

    /// <summary>
    /// Holds every source at every depth, not only the roots; roots are the entries whose Parent is
    /// null. Changes to the list are made under a lock on the list itself.
    /// </summary>
    private readonly List<PowerSource> _powerSourcesFlatList = new List<PowerSource>();

    public IEnumerable<PowerSource> PowerSources
    {
      // Returns a read-only copy, so callers cannot change the list and later changes do not
      // affect their enumeration.
      get { return _powerSourcesFlatList.ToList().AsReadOnly(); }
    }

    private readonly List<IElectricityConsumer> _consumers = new List<IElectricityConsumer>();
    /// <summary>
    /// Keyed by consumer ID, so several changes from one consumer before the next update cycle
    /// collapse into a single entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IElectricityConsumer> _updateValueQueue = new ConcurrentDictionary<string, IElectricityConsumer>();
    /// <summary>
    /// Handle of the update loop that is created and started in initialize.
    /// </summary>
    private Run.ILumosRunable _updateValueThread;

    public IEnumerable<IElectricityConsumer> Consumers
    {
      get { return _consumers.ToList().AsReadOnly(); }
    }

    org.symefen.lumos.Kernel.Run.ELoadTime ILumosProjectManager.LoadTime
    {
      // Loading runs in the AFTER_CONTAINERS phase; consumer IDs read from the file are matched
      // against whatever consumers are registered at that moment.
      get { return org.symefen.lumos.Kernel.Run.ELoadTime.AFTER_CONTAINERS; }
    }

    public bool Dirty { get; private set; }

    void ILumosProjectManager.closeProject(LumosIOContext context)
    {
      // Only the sources are cleared; registered consumers, the update queue and the change cache
      // stay as they are.
      lock (_powerSourcesFlatList)
        _powerSourcesFlatList.Clear();
    }

    void ILumosProjectManager.loadProject(LumosIOContext context, org.symefen.lumos.Kernel.Run.ELoadTime time)
    {
      if (ResourceManager.getInstance().existsResource(EResourceType.HIDDEN_LUMOS_DIR, POWER_SOURCES_FILE))
      {
        var powerSourcesRes = ResourceManager.getInstance().loadResource(EResourceAccess.READ, EResourceType.HIDDEN_LUMOS_DIR, POWER_SOURCES_FILE);

        // Each top-level PowerSource element is a root. Its whole subtree is flattened into the
        // list. The list is appended to, not cleared first.
        foreach (var m in powerSourcesRes.ManagedData.GetChildren("PowerSource"))
        {
          PowerSource rootPowerSource = LoadPowerSourceFromManagedTree(m);
          lock (_powerSourcesFlatList)
            _powerSourcesFlatList.AddRange(rootPowerSource.Traverse(c => c.SubSources));
        }
      }
    }

    void ILumosProjectManager.saveProject(LumosIOContext context)
    {
      var root = new ManagedTreeItem("PowerSources");

      // Only roots are written at the top; their children are nested by the recursive save.
      foreach (PowerSource source in _powerSourcesFlatList.Where(c => c.Parent == null))
      {
        SavePowerSourceToManagedTree(root, source);
      }

      ResourceManager.getInstance().saveResource(EResourceType.HIDDEN_LUMOS_DIR, new LumosResource(POWER_SOURCES_FILE.Name, root));
    }

    private PowerSource LoadPowerSourceFromManagedTree(ManagedTreeItem m)
    {
      // ID, Name and PossibleAmps are required. Displayed defaults to true, and Number is only set
      // when present.
      if (!m.hasValue<string>("ID"))
        throw ItemLoadException.UnableToLoad("ID", "PowerSource");
      if (!m.hasValue<string>("Name"))
        throw ItemLoadException.UnableToLoad("Name", "PowerSource");
      if (!m.hasValue<uint>("PossibleAmps"))
        throw ItemLoadException.UnableToLoad("PossibleAmps", "PowerSource");
      var source = new PowerSource(m.getValue<string>("ID"));
      source.Name = m.getValue<string>("Name");
      source.Displayed = m.getValueOrDefault("Displayed", true);
      source.PossibleAmps = m.getValue<uint>("PossibleAmps");
      if (m.hasValue<uint>("Number"))
        source.Number = m.getValue<uint>("Number");

      // Consumers are stored as Consumer_0, Consumer_1 and so on, and reading stops at the first
      // missing index. For example, with Consumer_0, Consumer_1 and Consumer_3, only the first two
      // are loaded.
      for (int i = 0; m.hasValue<string>("Consumer_" + i); i++)
      {
        string consumerId = m.getValue<string>("Consumer_" + i);
        IElectricityConsumer consumer = GetConsumerByID(consumerId);
        // A known consumer gets watts / DEFAULT_VOLTAGE amps. An ID that is not yet registered is
        // kept with 0 amps; its real value is filled in by the update loop once that consumer
        // reports a consumption change.
        if (consumer != null)
          source.AddConsumer(consumer.ID, consumer.ConsumptionInWatts / PowerSource.DEFAULT_VOLTAGE);
        else
          source.AddConsumer(consumerId, 0);
      }

      ManagedTreeItem[] powerSources = m.GetChildren("PowerSource");
      foreach (ManagedTreeItem item in powerSources)
      {
        PowerSource sub = LoadPowerSourceFromManagedTree(item);
        source.AddSubSource(sub);
      }
      return source;
    }

    private void SavePowerSourceToManagedTree(ManagedTreeItem root, PowerSource s)
    {

      ManagedTreeItem item = new ManagedTreeItem("PowerSource");
      item.setValue("Name", s.Name);
      item.setValue("ID", s.ID);
      item.setValue("Displayed", s.Displayed);
      item.setValue("PossibleAmps", s.PossibleAmps);
      item.setValue("Number", s.Number);

      // Indices are written densely from 0, which matches the read loop in
      // LoadPowerSourceFromManagedTree.
      var i = 0;
      foreach (string id in s.Consumers)
      {
        item.setValue("Consumer_" + i, id);
        i++;
      }

      foreach (PowerSource sub in s.SubSources)
      {
        SavePowerSourceToManagedTree(item, sub);
      }
      root.AddChild(item);
    }

    void IManager.initialize()
    {
      // Registers the naming mapping and the message producer, hooks DMX freeze changes, starts
      // the update loop, registers the overload input source and only then calls
      // initializeManager.
      NamingManager.getInstance().registerMapping("Electricity", lookupElectricity);
      MessageManager.getInstance().registerMessageProducer(this);

      KernelRunManager.getInstance().registerConsoleMenuProvider(this, false);
      DMXOutputUniverse.getInstance().FreezeChanged += OnFreezeChanged;
      _updateValueThread = ThreadManager.getInstance().ProcessAction(ProcessUpdateValues, EActionType.THREAD, 1000);
      _updateValueThread.Start();
      InputManager.getInstance().RegisterSource(ElectricityOverloadInputSource.Instance);

      initializeManager();
    }

    void IManager.shutdown()
    {
      shutdownManager();
      DMXOutputUniverse.getInstance().FreezeChanged -= OnFreezeChanged;
      MessageManager.getInstance().deregisterMessageProducer(this);

      NamingManager.getInstance().deregisterMapping("Electricity");
    }

    ReadOnlyCollection<Type> IManager.ManagerDependencies
    {
      get
      {
        List<Type> l = new List<Type>();
        l.Add(typeof(ResourceManager));
        l.Add(typeof(NamingManager));
        l.Add(typeof(ThreadManager));
        l.Add(typeof(KernelRunManager));
        l.Add(typeof(MessageManager));
        l.Add(typeof(InputManager));
        return l.AsReadOnly();
      }
    }

    /* Methods */

    public PowerSource GetPowerSourceByNumber(uint number)
    {
      // Numbers are not forced to be unique here, so this returns the first match, or null if
      // there is none.
      return _powerSourcesFlatList.FirstOrDefault(c => c.Number == number);
    }

    public PowerSource GetPowerSourceByID(string id)
    {
      // An empty string is rejected with ArgumentNullException, the same as null.
      if (string.IsNullOrEmpty(id))
        throw new ArgumentNullException("id");
      return _powerSourcesFlatList.FirstOrDefault(c => c.ID == id);
    }

    public PowerSource createPowerSource(string name, string parentId = null)
    {
      if (string.IsNullOrWhiteSpace(name))
        throw new ArgumentException("name");

      var newSource = new PowerSource(Guid.NewGuid().ToString()) { Name = name };

      // The new number is the highest used number plus one, so gaps are never reused. For example,
      // if numbers {1, 4} are used, the new source gets 5. An empty list starts at 1.
      if (PowerSources.Any())
        newSource.Number = UsedPowerSourcesNumbers().Max() + 1;
      else
        newSource.Number = 1;

      // The source is added to the flat list before it is attached to a parent. If parentId
      // matches no source, the new source silently stays a root.
      lock (_powerSourcesFlatList)
        _powerSourcesFlatList.Add(newSource);

      if (!string.IsNullOrEmpty(parentId))
      {
        var parent = GetPowerSourceByID(parentId);
        if (parent != null)
          parent.AddSubSource(newSource);
      }

      return newSource;
    }

    public bool IsPowerSourcesNumberUnique(uint number)
    {
      return !_powerSourcesFlatList.Any(c => c.Number == number);
    }

    public HashSet<uint> UsedPowerSourcesNumbers()
    {
      return _powerSourcesFlatList.Select(c => c.Number).ToHashSet();
    }

    public bool removePowerSource(string id)
    {
      // GetPowerSourceByID throws when id is null or empty.
      PowerSource powerSource = GetPowerSourceByID(id);
      if (powerSource != null)
      {
        bool b;
        lock (_powerSourcesFlatList)
          b = _powerSourcesFlatList.Remove(powerSource);

        if (powerSource.Parent != null)
          powerSource.Parent.RemoveSubSource(powerSource);

        // Children are removed recursively after this source has been detached. A copy is
        // enumerated because removing a child calls RemoveSubSource on this source, which changes
        // SubSources.
        powerSource.SubSources.ToList().ForEach(c => removePowerSource(c.ID));

        // Every recursive call that removes a source raises its own event, so removing a source
        // with two children raises three events.
        if (b && PowerSourceChanged != null)
          PowerSourceChanged(new GenericMessage("PowerSourceChanged"));

        return b;
      }
      return false;
    }

    /// <summary>
    /// The source to update is looked up by id when id is given, otherwise by source.ID. Number is
    /// not copied from source.
    /// </summary>
    public bool updatePowerSource(PowerSource source, string id = null)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      var ps = GetPowerSourceByID(id ?? source.ID);
      if (ps == null)
        return false;

      ps.Name = source.Name;
      ps.PossibleAmps = source.PossibleAmps;
      ps.Displayed = source.Displayed;

      var sourceConsumers = source.Consumers.ToHashSet();
      var psConsumers = ps.Consumers.ToHashSet();

      // After these two steps, psConsumers holds the IDs to remove and sourceConsumers holds the
      // IDs to add. For example, if ps has {a, b} and source has {b, c}, then a is removed and c
      // is added.
      psConsumers.ExceptWith(sourceConsumers);
      sourceConsumers.ExceptWith(ps.Consumers);

      psConsumers.ForEach(c => ps.RemoveConsumer(c), false);
      sourceConsumers.ForEach(c =>
      {
        var cons = GetConsumerByID(c);
        if (cons != null)
        {
          // Before it is added here, the consumer is taken off every source, so it belongs to at
          // most one source. This is what the update loop relies on when it picks the first source
          // holding a consumer. IDs of consumers that are not registered are skipped.
          _powerSourcesFlatList.ForEach(e => e.RemoveConsumer(c));
          ps.AddConsumer(c, cons.ConsumptionInWatts / PowerSource.DEFAULT_VOLTAGE);
        }
      }, false);

      var subsources = ps.SubSources.Select(c => c.ID).ToHashSet();
      var srsubsources = source.SubSources.Select(c => c.ID).ToHashSet();

      // As with the consumers, subsources ends up holding the IDs to detach and srsubsources the
      // IDs to attach.
      subsources.ExceptWith(srsubsources);
      srsubsources.ExceptWith(ps.SubSources.Select(c => c.ID));

      // Sub-sources that are dropped here are only detached from ps; they stay in the flat list.
      subsources.ForEach(c => ps.RemoveSubSource(c), false);
      srsubsources
        .Select(GetPowerSourceByID)
        .NotNull()
        .ForEach(c =>
        {
          // A sub-source that is moved here is first detached from its previous parent.
          if (c.Parent != null)
            c.Parent.RemoveSubSource(c);
          ps.AddSubSource(c);
        }, false);

      if (PowerSourceChanged != null)
        PowerSourceChanged(new GenericMessage("PowerSourceChanged"));
      return true;
    }

    private IElectricityConsumer GetConsumerByID(string id)
    {
      if (string.IsNullOrEmpty(id))
        throw new ArgumentNullException("id");
      lock (_consumers)
      {
        return _consumers.FirstOrDefault(c => c.ID == id);
      }
    }

    public void registerConsumer(IElectricityConsumer consumer)
    {
      if (consumer == null)
        throw new ArgumentNullException("consumer");
      lock (_consumers)
      {
        if (!_consumers.Contains(consumer))
        {
          _consumers.Add(consumer);
          // Removing the handler before adding it keeps a single subscription.
          consumer.ConsumptionChanged -= Consumer_ConsumptionChanged;
          consumer.ConsumptionChanged += Consumer_ConsumptionChanged;
        }
      }
    }

    public void deregisterConsumer(IElectricityConsumer consumer)
    {
      if (consumer == null)
        throw new ArgumentNullException("consumer");
      lock (_consumers)
      {
        _consumers.Remove(consumer);
        consumer.ConsumptionChanged -= Consumer_ConsumptionChanged;

        // The consumer's ID is also removed from every source, so it no longer appears in saved
        // data.
        _powerSourcesFlatList.ForEach(c => c.RemoveConsumer(consumer.ID));
      }
    }

    private void Consumer_ConsumptionChanged(object sender, EventArgs args)
    {
      var consumer = sender as IElectricityConsumer;
      if (consumer == null)
        return;
      // Changes from DMX devices are ignored while DMX output is frozen; OnFreezeChanged queues
      // every consumer again when the freeze ends.
      if (consumer is DMXDevice && DMXOutputUniverse.getInstance().DMXOutputFreezed)
        return;
      _updateValueQueue.TryAdd(consumer.ID, consumer);
    }


    public event LumosMessageEvent PowerSourceConsumptionChanged;
    public event LumosMessageEvent PowerSourceChanged;

    /// <summary>
    /// Holds the last published amps for each source ID. It is used to suppress small changes.
    /// </summary>
    private readonly Dictionary<string, double> _powerSourceChangeCache = new Dictionary<string, double>();
    private bool ProcessUpdateValues(RunContext ctx)
    {
      Thread.Sleep(500);

      HashSet<PowerSource> toUpdate = null;

      if (_updateValueQueue.Count > 0)
      {
        // The keys are copied first. TryRemove skips entries that were taken away in the meantime,
        // and entries added after the copy wait for the next cycle.
        var keys = _updateValueQueue.Keys.ToList();
        foreach (var key in keys)
        {
          IElectricityConsumer c;
          if (!_updateValueQueue.TryRemove(key, out c))
            continue;

          PowerSource source;
          lock (_powerSourcesFlatList)
            source = _powerSourcesFlatList.FirstOrDefault(e => e.HasConsumer(c.ID));
          // A consumer that is not assigned to any source is simply dropped from the queue.
          if (source == null)
          {
            continue;
          }

          source[c.ID] = c.ConsumptionInWatts / PowerSource.DEFAULT_VOLTAGE;

          if (toUpdate == null)
            toUpdate = new HashSet<PowerSource>();

          toUpdate.Add(source);
        }
      }

      // Runs on every cycle, even when nothing was queued.
      lock (_powerSourcesFlatList)
        _powerSourcesFlatList.ForEach(c => c.ResetAvgValues());

      if (toUpdate.NotEmpty())
      {

        GenericMapMessage message = null;

        HashSet<string> processed = new HashSet<string>();
        // Goes through each updated source and its chain of Parent links. The processed set makes
        // sure that shared ancestors are handled only once.
        foreach (
            var parentOfProcessedSource in
                toUpdate.SelectMany(c => c.GetParents(powerSource => powerSource.Parent, true)))
        {
          if (!processed.Add(parentOfProcessedSource.ID))
            continue;
          var lastValue = _powerSourceChangeCache.TryGetWithDefault(parentOfProcessedSource.ID, 0.0);
          var curValue = parentOfProcessedSource.SumUsageAmps;
          // A value is published only when it differs from the last published value by more than
          // 5%. If last is 10 and current is 10.4, the bounds are 9.88 and 10.92, so nothing is
          // sent; if current is 10.6, 10 < 10.07 and the value is sent. With an empty cache, any
          // positive current is sent.
          if (lastValue < curValue * 0.95 || lastValue > curValue * 1.05)
          {
            _powerSourceChangeCache[parentOfProcessedSource.ID] = curValue;
            if (message == null)
              message = new GenericMapMessage();
            message.SetValue(parentOfProcessedSource.ID, curValue);
          }
        }
        if (message != null && PowerSourceConsumptionChanged != null)
          PowerSourceConsumptionChanged(message);

        lock (_powerSourcesFlatList)
          ElectricityOverloadInputSource.Instance.Overload = _powerSourcesFlatList.Any(c => c.SumUsageAmps > c.PossibleAmps);
      }
      return KernelRunManager.getInstance().KernelStartupOrRunning;
    }

    private object lookupElectricity(string[] parts, int pointer)
    {
      // Paths: nothing left or "PowerSources" returns the roots; "PowerSource" followed by an ID
      // returns that source; "Consumers" returns the consumer IDs; "PowerConsumption" returns amps
      // per displayed source. For example, parts {"PowerSource", "abc"} with pointer 0 returns the
      // source with ID "abc". Anything else gives null.
      if (parts.Length == pointer || parts[pointer].EqualsIgnoreCase("PowerSources", true))
      {
        return _powerSourcesFlatList.Where(c => c.Parent == null).ToList();
      }

      if (parts[pointer].EqualsIgnoreCase("PowerSource", true) && parts.Length > pointer + 1)
      {
        return _powerSourcesFlatList.FirstOrDefault(c => c.ID == parts[pointer + 1]);
      }

      if (parts[pointer].EqualsIgnoreCase("Consumers", true))
      {
        lock (_consumers)
        {
          return _consumers.Select(c => c.ID).ToList();
        }
      }

      if (parts[pointer].EqualsIgnoreCase("PowerConsumption", true))
      {
        var temp = _powerSourcesFlatList.Where(c => c.Displayed).ToDictionary(c => c.ID, c => c.SumUsageAmps);
        return temp;
      }
      return null;
    }

    /* CONSOLE HANDLING */
    string IConsoleMenuProvider.MenuDescriptor
    {
      get { return "Electricity"; }
    }

    string IConsoleMenuProvider.Menu
    {
      get
      {
        return Environment.NewLine
        + "consumers: Prints a list of all consumers." + Environment.NewLine
        + "sources: Prints a list of all electricity sources." + Environment.NewLine
        + "exit: Return to the main menu." + Environment.NewLine + Environment.NewLine;
      }
    }

    int IConsoleMenuProvider.SortIndex
    {
      get { return 0; }
    }

    string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
    {
      // Only the first word is used, compared in lowercase. Unknown words and "help" both return
      // the menu, and "exit" returns null.
      switch (inputParts[0].ToLowerInvariant()) {
        case "consumers":
          return printConsumers();
        case "sources":
          return printSources();
        case "exit":
          return null;
        case "help":
        default:
          return ((IConsoleMenuProvider)this).Menu;
      }
    }

    string IConsoleMenuProvider.getPwd(string sessionID)
    {
      return ((IConsoleMenuProvider)this).MenuDescriptor;
    }

    private string printConsumers()
    {
      StringBuilder sb = new StringBuilder().AppendLine();
      foreach (var c in _consumers)
      {
        sb.AppendFormat("{0}: {1:F1} W", c.Name, c.ConsumptionInWatts).AppendLine();
      }
      sb.AppendLine();
      return sb.ToString();
    }

    private string printSources()
    {
      StringBuilder sb = new StringBuilder().AppendLine();
      foreach (var c in _powerSourcesFlatList)
      {
        // Each line shows the name, the allowed amps and the current summed amps.
        sb.AppendFormat("{0}, {1}: {2:F1} A", c.Name, c.PossibleAmps, c.SumUsageAmps).AppendLine();
      }
      sb.AppendLine();
      return sb.ToString();
    }

    string IMessageProducer.ProducerID { get { return "ElectricityManager"; } }

    private void OnFreezeChanged(IMessage message)
    {
      var m = message as GenericMessage;
      // The message data is expected to be an object array whose first element is the new freeze
      // state.
      if ((object[])m?.MessageData == null) return; //return if somehow no param was send
      // False means the freeze has ended.
      if (false.Equals(((object[])m.MessageData).ElementAtOrDefault(0)))
      { //if the freeze mode has been disabled, resend all DMX values/devices as messages
        lock (_consumers)
        {
          foreach (IElectricityConsumer consumer in _consumers)
          {
            // The indexer overwrites any existing entry, so every consumer is reprocessed on the
            // next cycle.
            _updateValueQueue[consumer.ID] = consumer;
          }
        }
      }
    }
  }

  /// <summary>
  /// A boolean on/off input source that reports whether any power source is overloaded. The update
  /// loop sets it through Overload.
  /// </summary>
  internal class ElectricityOverloadInputSource : AbstractInputSource
  {
    private ElectricityOverloadInputSource()
      : base("{258c82ba-9fe7-4611-959e-7b8ba8bfaf3d}", LumosLIB.Tools.I18n.DummyT._("Overload"),
        new ParameterCategory(LumosLIB.Tools.I18n.DummyT._("Electricity")))
    {
    }

    private static readonly ElectricityOverloadInputSource _instance = new ElectricityOverloadInputSource();
    public static ElectricityOverloadInputSource Instance => _instance;

    public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.ON_OFF;
    public override object Min => false;
    public override object Max => true;

    public bool Overload
    {
      // Write-only: each assignment is passed straight to CurrentValue.
      set { CurrentValue = value; }
    }
  }
}
