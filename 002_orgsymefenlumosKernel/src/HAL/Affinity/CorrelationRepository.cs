/*
 * Caches correlation values between pairs of gobos in a two-level map (parent key to child key to
 * value) and persists them to a text resource. There is one resource for the GPU algorithm and one
 * for the CPU algorithm, chosen at construction. The file starts with the algorithm flag as a
 * bool, followed by "<parent>" header lines, each followed by "child|value" lines. Keys come from
 * gobo names with spaces replaced by underscores. Loading merges into the current map and skips
 * files written by the other algorithm, while Cleanup drops entries for gobos no longer loaded.
 * Every access to the map happens under a lock on the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    internal class CorrelationRepository
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<CorrelationRepository>();

        /// <summary>
        /// Separate files keep GPU and CPU results apart; the first line of each file repeats the
        /// flag so a mismatched file can be detected on load.
        /// </summary>
        public static readonly LumosResourceMetadata SAVED_CORRELATION_FILE_GPU = new LumosResourceMetadata("GoboCorrelations_GPU.csv", ELumosResourceType.GENERAL);
        public static readonly LumosResourceMetadata SAVED_CORRELATION_FILE_CPU = new LumosResourceMetadata("GoboCorrelations_CPU.csv", ELumosResourceType.GENERAL);

        private readonly bool _isGPU;
        /// <summary>
        /// Entries are directional, parent to child; AddCorrelationBothWays is the way to store a
        /// pair in both directions.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double>> _preCalculatedCorrelations = new Dictionary<string, Dictionary<string, double>>();

        public CorrelationRepository(bool isGPU)
        {
            _isGPU = isGPU;
        }

        public int Count
        {
            get
            {
                lock (_preCalculatedCorrelations)
                {
                    // Counts child entries plus parent keys: two parents holding 3 and 1 children
                    // give 4 + 2 = 6.
                    return _preCalculatedCorrelations.Sum(c => c.Value.Count) + _preCalculatedCorrelations.Count;
                }
            }
        }

        public void loadCorrelations()
        {
            LumosResourceMetadata saveFile = (_isGPU ? SAVED_CORRELATION_FILE_GPU : SAVED_CORRELATION_FILE_CPU);
            // A missing resource leaves the map untouched; a loaded file overwrites values for
            // matching keys but never removes existing ones.
            if (!ResourceManager.getInstance().existsResource(EResourceType.INPUT_OUTPUT, saveFile))
                return;

            ResourceHandleStream stream = new ResourceHandleStream(ResourceManager.getInstance(),
                                                                   saveFile,
                                                                   EResourceType.INPUT_OUTPUT,
                                                                   EResourceAccess.READ);

            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // The first line must parse as a bool, otherwise the whole file is ignored.
                string line = reader.ReadLine();
                bool isGPU;
                if (!line.TryString2Bool(out isGPU))
                    return;

                if (isGPU != _isGPU)
                {
                    log.Warn("Loaded Correlations don't match current Algorithm to calculate them and therefor can't be used.");
                    return;
                }

                var knownChildKeys = new HashSet<string>();
                string parentKey = null;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();

                    // A line wrapped in angle brackets starts a new parent; "<A>" sets the parent
                    // key to "A" and forgets the child keys seen so far.
                    if (line.StartsWith("<") && line.EndsWith(">"))
                    {
                        parentKey = line.Substring(1, line.Length - 2);
                        knownChildKeys.Clear();
                    }
                    else if (parentKey != null)
                    {
                        // A data line needs exactly one '|', a non-blank key and a value that
                        // converts to a double; anything else is skipped, as are data lines before
                        // the first header.
                        string[] parts = line.Split('|');
                        double correlation;
                        if (parts.Length == 2 && !String.IsNullOrWhiteSpace(parts[0]) && parts[1].TryConvertToDouble(out correlation))
                        {
                            string childKey = parts[0].Trim();
                            // A child key that repeats under the same parent drops the parent key,
                            // so the lines after it are ignored until the next header. For
                            // example, "<A>", "B|0.5", "C|0.3", "B|0.5" stores B and C under A and
                            // then discards lines until a new "<...>".
                            if (!knownChildKeys.Add(childKey))
                            {
                                log.Debug("Seams like we round tripped the ChildKeys without new ParentKey....");
                                parentKey = null;
                                continue;
                            }
                            AddCorrelation(parentKey, childKey, correlation);
                        }
                    }
                }
            }
        }

        public void saveCorrelations()
        {
            LumosResourceMetadata saveFile = (_isGPU ? SAVED_CORRELATION_FILE_GPU : SAVED_CORRELATION_FILE_CPU);
            ResourceHandleStream stream = new ResourceHandleStream(ResourceManager.getInstance(),
                                                                   saveFile,
                                                                   EResourceType.INPUT_OUTPUT,
                                                                   EResourceAccess.WRITE);

            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.WriteLine(_isGPU);
                lock (_preCalculatedCorrelations)
                {
                    // Parents are sorted by key and children by descending value, then by key, so
                    // the same map always produces the same file. The invariant culture makes
                    // every value use '.' as the decimal point whatever the locale.
                    foreach (var parent in _preCalculatedCorrelations.OrderBy(c => c.Key))
                    {
                        writer.WriteLine("<{0}>", parent.Key);
                        foreach (var child in parent.Value.OrderByDescending(c => c.Value).ThenBy(c => c.Key))
                        {
                            writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0}|{1}", child.Key, child.Value));
                        }
                    }
                }
            }
        }

        public void clear()
        {
            lock (_preCalculatedCorrelations)
            {
                _preCalculatedCorrelations.Clear();
            }
        }

        public int Cleanup(IEnumerable<Gobo> loadedGobos)
        {
            // CalculateKey throws on a null gobo, so a null in loadedGobos aborts before the map
            // is touched.
            var loadedKeys = loadedGobos.Select(CalculateKey).ToHashSet();
            int correlationCounter = 0;
            lock (_preCalculatedCorrelations)
            {
                // Only parent keys are checked against the loaded gobos; a child entry is removed
                // only when its key matches a removed parent key.
                var keysToRemove = _preCalculatedCorrelations.Keys.Where(c => !loadedKeys.Contains(c)).ToList();
                if (keysToRemove.Count > 0)
                {
                    foreach (String key in keysToRemove)
                    {
                        // The result counts removed child entries, removed parent keys and removed
                        // inner entries. With A loaded and a map of A:{B}, B:{A,C}, removing B
                        // counts 2 + 1, then A's entry for B makes 4.
                        correlationCounter += _preCalculatedCorrelations[key].Count;
                        _preCalculatedCorrelations.Remove(key);
                        correlationCounter++;
                    }

                    foreach (Dictionary<string, double> correlations in _preCalculatedCorrelations.Values)
                    {
                        foreach (String key in keysToRemove)
                        {
                            if (correlations.Remove(key))
                                correlationCounter++;
                        }
                    }
                }
            }
            return correlationCounter;
        }

        private string CalculateKey(Gobo gobo)
        {
            if (gobo == null)
                throw new ArgumentNullException("gobo", "Gobo can't be null!");
            // "Star Burst" becomes "Star_Burst", the same key as a gobo actually named
            // "Star_Burst".
            return gobo.GoboName.Replace(' ', '_');
        }

        public void AddCorrelationBothWays(Gobo g1, Gobo g2, double value) {
            string parentKey = CalculateKey(g1);
            string childKey = CalculateKey(g2);
            AddCorrelation(parentKey, childKey, value);
            AddCorrelation(childKey, parentKey, value);
        }

        public void AddCorrelation(Gobo parent, Gobo child, double value)
        {
            string parentKey = CalculateKey(parent);
            string childKey = CalculateKey(child);
            AddCorrelation(parentKey, childKey, value);
        }

        private void AddCorrelation(string parentKey, string childKey, double value)
        {
            lock (_preCalculatedCorrelations)
            {
                Dictionary<string, double> dict;
                if (!_preCalculatedCorrelations.TryGetValue(parentKey, out dict))
                {
                    dict = new Dictionary<string, double>();
                    _preCalculatedCorrelations.Add(parentKey, dict);
                }
                // An existing value for the same pair is overwritten.
                dict[childKey] = value;
            }
        }

        public bool HasCorrelation(Gobo parent, Gobo child)
        {
            string parentKey = CalculateKey(parent);
            string childKey = CalculateKey(child);
            return HasCorrelation(parentKey, childKey);
        }

        private bool HasCorrelation(string parentKey, string childKey)
        {
            lock (_preCalculatedCorrelations)
            {
                Dictionary<string, double> dict;
                return _preCalculatedCorrelations.TryGetValue(parentKey, out dict) && dict.ContainsKey(childKey);
            }
        }

        public double? GetCorrelation(Gobo parent, Gobo child)
        {
            string parentKey = CalculateKey(parent);
            string childKey = CalculateKey(child);
            return GetCorrelation(parentKey, childKey);
        }

        private double? GetCorrelation(string parentKey, string childKey)
        {
            lock (_preCalculatedCorrelations)
            {
                Dictionary<string, double> dict;
                double correlation;
                // Null means no cached value, which is distinct from a stored correlation of 0.
                if (_preCalculatedCorrelations.TryGetValue(parentKey, out dict) && dict.TryGetValue(childKey, out correlation))
                    return correlation;
                else
                    return null;
            }
        }
    }
}
