/*
 * Base class for a bank that has a fixed ID, an editable name and number, an active flag and a
 * list of graphs. Changes to Name, Number, Active and the graph list are reported through the
 * overridable OnPropertyChanged, which raises PropertyChanged. AddGraph and RemoveGraph set or
 * clear each graph's ParentBank as it enters or leaves the list. Disposal drops listeners, empties
 * the list and raises Disposed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.Bank
{
    public abstract class AbstractBank : LumosRemoteObject, IBank, IGUIBank, ILookupable, IProjectItem
    {
        public event PropertyChangedEvent PropertyChanged;
        public event EventHandler Disposed;

        public event EventHandler Activated;
        public event EventHandler Deactivated;

        private readonly string _id;
        private readonly List<IGraph> _graphs = new List<IGraph>();
        private string _name;
        private uint _number;
        private bool _active = true;

        protected AbstractBank(string id)
        {
            // A null or empty id is rejected, so FQN always ends in a non-empty ID.
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            _id = id;
        }

        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                if (value != _active)
                {
                    _active = value;
                    // Activated or Deactivated is raised before PropertyChanged, and only when the
                    // value actually changes.
                    if (!value)
                        Deactivated?.Invoke(this, EventArgs.Empty);
                    else
                        Activated?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged(new PropertyChangedEventArgs("Active", value));
                }
            }
        }

        public IEnumerable<IGraph> Graphs => _graphs.AsReadOnly();

        /// <summary>
        /// Builds a new list on each read; Cast throws if a stored graph is not an IGUIGraph.
        /// </summary>
        IEnumerable<IGUIGraph> IGUIBank.Graphs => _graphs.Cast<IGUIGraph>().ToList();

        public string ID => _id;

        /// <summary>
        /// For example, an ID of "7" gives "/Bank/7".
        /// </summary>
        public string FQN => "/Bank/" + ID;

        public bool Dirty => true;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Assigning a string equal to the current one, or null when already null, raises
                // no event.
                if (!Equals(value, _name))
                {
                    _name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
                }
            }
        }

        public uint Number
        {
            get
            {
                return _number;
            }
            set
            {
                if (!Equals(value, _number))
                {
                    _number = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Number", value));
                }
            }
        }

        public void AddGraph(IGraph graph)
        {
            if (graph == null) throw new ArgumentNullException("graph");
            // A graph already in the list is ignored, with no ParentBank change and no event.
            if (_graphs.Contains(graph)) return;
            graph.ParentBank = this;
            _graphs.Add(graph);
            // The event carries null, so listeners must re-read Graphs to see the change.
            OnPropertyChanged(new PropertyChangedEventArgs("Graphs", null));
        }

        public bool RemoveGraph(IGraph graph)
        {
            if (graph == null) throw new ArgumentNullException("graph");
            // A graph that is not in the list is left untouched, and the method returns false.
            if (_graphs.Remove(graph))
            {
                graph.ParentBank = null;
                OnPropertyChanged(new PropertyChangedEventArgs("Graphs", null));
                return true;
            }
            return false;
        }

        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            // PropertyChanged, Activated and Deactivated are dropped first. Disposed is kept so it
            // can still fire after the graphs are cleared.
            PropertyChanged = null;
            Activated = null;
            Deactivated = null;
            _graphs.Clear();
            if (Disposed != null) Disposed(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null) PropertyChanged(this, args);
        }
    }
}
