/*
 * Base class for programmer content sources: it keeps a Valid flag that reports every assignment
 * through PropertyChanged, and it drops all event subscribers when disposed.
 */
using LumosLIB.GUI.Windows.Programmer;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.GUISession
{
    public abstract class AbstractContentSource : IProgrammerContentSource, System.IDisposable
    {
        private bool _valid;

        public event PropertyChangedEvent PropertyChanged;

        ~AbstractContentSource()
        {
            Dispose(false);
        }

        public bool Valid
        {
            get { return _valid; }
            protected set
            {
                _valid = value;
                // Raised on every assignment, even when the value is unchanged.
                OnPropertyChanged("Valid", value);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs for both disposing and finalizer calls, so subscribers are detached either way.
            PropertyChanged = null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void OnPropertyChanged(string propertyName, object newValue)
        {
            // After Dispose the event is null, so later notifications are skipped.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName, newValue));
        }

        public abstract void Update(string sessionName, ProgrammerFilterPredicate predicate);
    }
}
