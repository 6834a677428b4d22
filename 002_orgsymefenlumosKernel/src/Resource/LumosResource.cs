/*
 * Carries one resource in one of two forms, chosen by the constructor: bytes give
 * GENERIC_BYTE_ARRAY, and a ManagedTreeItem gives MANAGED_TREE. The other content property stays
 * null. Errors are added and read under a lock, so pushes and reads may come from different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// A loaded or to be saved resource: a managed tree or plain bytes, with the errors of loading.
    /// </summary>
    [Serializable]
    public class LumosResource {
        private readonly List<IOError> errors = new List<IOError>();

        public LumosResource(string name, byte[] rawData) {
            Name = name;
            RawData = rawData;
            Type = ELumosResourceType.GENERIC_BYTE_ARRAY;
        }

        public LumosResource(string name, ManagedTreeItem managedData) {
            Name = name;
            ManagedData = managedData;
            Type = ELumosResourceType.MANAGED_TREE;
        }

        public string Name { get; private set; }
        public ELumosResourceType Type { get; private set; }
        public byte[] RawData { get; private set; }
        public ManagedTreeItem ManagedData { get; private set; }
        public bool UserImported { get; set; }

        public IEnumerable<IOError> Errors {
            // Returns a copy taken under the lock, so callers can enumerate it while more errors
            // are being pushed.
            get { lock (errors) return errors.ToList(); }
        }

        public void PushIOError(IOError error) {
            if (error == null) return;
            lock (errors) errors.Add(error);
        }

        public override string ToString() {
            return Name;
        }
    }
}
