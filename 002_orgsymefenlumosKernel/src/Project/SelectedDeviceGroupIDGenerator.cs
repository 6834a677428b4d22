using System;
using System.Collections.Generic;
using System.Linq;
using L = LumosLIB.Tools.LumosTools;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// NOT THREADSAFE ONLY USE IN APPPROPRAITE CONTEXTS
    /// </summary>
    public sealed class SelectedDeviceGroupIDGenerator
    {
        /// <summary>Suffix distinguishing Selected DeviceGroups' IDs</summary>
        private const string SELECTED_DEVICE_GROUP_SUFFIX = "-SDG";
        /// <summary>
        /// Created once per process, so the ID returned for an empty selection stays the same for
        /// the process lifetime but differs between runs.
        /// </summary>
        private static readonly string EMPTY_DEVICE_GROUP_ID = Guid.NewGuid() + SELECTED_DEVICE_GROUP_SUFFIX;
        private readonly System.Collections.Generic.HashSet<string> _idBlacklist = new System.Collections.Generic.HashSet<string>();
        private readonly System.Collections.Generic.List<byte[]> _seeds = new System.Collections.Generic.List<byte[]>();
        private readonly System.Random rnd = new System.Random();

        /// <summary>
        /// Blacklist the given ID for Generation. Null or empty IDs and
        /// the default ID will cause an Exception.
        /// </summary>
        /// <param name="id">ID to blacklist</param>
        public void BlacklistDeviceGroupID(string id) {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");
            // The shared empty-selection ID cannot be blacklisted. Otherwise it could not be
            // handed out for empty selections.
            if (id == EMPTY_DEVICE_GROUP_ID)
                throw new System.InvalidOperationException();

            lock (_idBlacklist)
            {
                _idBlacklist.Add(id);
            }
        }

        /// <summary>
        /// Generates a new DeviceGroup ID, which is unique with respect to all DeviceIDs.
        /// </summary>
        /// <param name="deviceAndGroupIDs">ID of devices and devicegroups</param>
        /// <returns>An Id, which is unique for the given deviceIDs</returns>
        public string GetDeviceGroupIDfromDeviceAndGroupIDs(
            System.Collections.Generic.IEnumerable<string> deviceAndGroupIDs)
        {
            // Null input becomes an empty sequence, and null or empty entries are dropped before
            // hashing, so they never affect the result.
            var deviceAndGroupIDsList = L.NotNullOrEmpty(L.NullToEmpty(deviceAndGroupIDs)).ToList();

            if (deviceAndGroupIDsList.Count == 0)
                return EMPTY_DEVICE_GROUP_ID;
            else 
            {
                // The base ID comes only from the hash codes of the IDs and their order. The same
                // list in the same order always gives the same ID within a process.
                var id = GenerateIDfromIDList(deviceAndGroupIDsList);
                var suffix_prefix = id + SELECTED_DEVICE_GROUP_SUFFIX;

                var saltCount = 0;
                // The blacklist lock also guards the seed list. Both counter properties take the
                // same lock.
                lock (_idBlacklist)
                {
                    // Every XOR step uses the next seed from a list that only grows. The sequence
                    // of candidates for a given base ID is therefore repeatable, and a colliding
                    // selection always resolves to the same final ID.
                    while (_idBlacklist.Contains(suffix_prefix))
                    {
                        // A seed is created only the first time a new collision depth is reached.
                        // Later calls reuse the stored seeds.
                        while (!(_seeds.Count > saltCount))
                        {
                            var seed = new byte[16];
                            rnd.NextBytes(seed);
                            _seeds.Add(seed);
                        }
                        var salt = _seeds[saltCount];
                        var byteArray = id.ToByteArray();
                        for (int i = 0; i < 16; i++)
                            byteArray[i] ^= salt[i];
                        id = new Guid(byteArray);
                        suffix_prefix = id + SELECTED_DEVICE_GROUP_SUFFIX;
                        saltCount++;
                    }
                }
                return suffix_prefix;
            }            
        }

        /// <summary>
        /// Generates the a device group guid from a device id list.
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        private Guid GenerateIDfromIDList(System.Collections.Generic.IList<string> ids)
        {
            var hashes = new int[4];
            // The loop runs at least four times, so every hash slot is filled even with fewer than
            // four IDs. With 2 IDs: slot0=h(a), slot1=h(b), slot2=h(a), slot3=h(b). With 6 IDs,
            // ids 4 and 5 are folded back into slots 0 and 1.
            var maxRun = Math.Max(ids.Count, hashes.Length);
            for (var i = 0; i < maxRun; i++) {
                // string.GetHashCode is not guaranteed to be stable across processes or runtimes,
                // so generated IDs should not be persisted and compared across runs.
                hashes[i%hashes.Length] ^= ids[i%ids.Count].GetHashCode();
            }
            // Four ints give the 16 bytes that the Guid constructor requires.
            var retVal = new Guid(L.ToByteArray(hashes));
            return retVal;
        }

        /// <summary>
        /// Returns the amount of seeds stored for Generation. Primary
        /// use is debugging
        /// </summary>
        public int SeedsCount {
            get {
                lock (_idBlacklist) {
                    return _seeds.Count; }}}

        /// <summary>
        /// Returns the amount blacklisted ids. Primary
        /// use is debugging
        /// </summary>
        public int BlacklistEntriesCount {
            get {
                lock (_idBlacklist) {
                    return _idBlacklist.Count; }}}
    }
}
