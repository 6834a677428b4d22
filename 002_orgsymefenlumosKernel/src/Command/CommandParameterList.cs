using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// The parameters of a command, found by their names.
    /// </summary>
    public class CommandParameterList : IEnumerable<ICommandParameter>, IDisposable {
        private readonly List<ICommandParameter> parameters = new List<ICommandParameter>();

        public void Add(ICommandParameter parameter) {
            lock (parameters) parameters.Add(parameter);
        }

        public int Count {
            get { lock (parameters) return parameters.Count; }
        }

        /// <summary>
        /// The parameter with the name, or null.
        /// </summary>
        public ICommandParameter this[string name] {
            get { lock (parameters) return parameters.FirstOrDefault(c => c.Name == name); }
        }

        public IEnumerator<ICommandParameter> GetEnumerator() {
            lock (parameters) return parameters.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Disposes the parameters and empties the list.
        /// </summary>
        public void Dispose() {
            lock (parameters) {
                foreach (IDisposable p in parameters.OfType<IDisposable>()) p.Dispose();
                parameters.Clear();
            }
        }
    }
}
