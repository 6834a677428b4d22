/*
 * Removes entries from a list whose loaded content has the same checksum as an entry already kept.
 * FilterList loads each named resource through the resource manager and hashes it. The first name
 * seen with a given hash becomes its primary, and later names with that hash are removed and
 * remembered as duplicates. Both collections live as long as the filter, so later calls reuse the
 * earlier decisions without loading again.
 */
namespace org.symefen.lumos.Kernel.Resource.Filter {
  using LumosLIB.Kernel.Log;
  using System;
  using System.Collections.Generic;
  using System.Security.Cryptography;
  using org.symefen.lumos.Kernel.Resource;

  /// <summary>
  /// This Filter throws duplicates out, using the Checksum of the Resource
  /// </summary>
  class ResourceChecksumDuplicateFilter {
    private static readonly ILumosLog log = LumosLogger.getInstance<ResourceChecksumDuplicateFilter>();

    private readonly IResourceManager _manager;
    private readonly EResourceDataType _type;
    /// <summary>
    /// Maps each kept name to the Base64 text of its hash; ContainsValue scans every entry, so each
    /// check is linear in the number of kept names.
    /// </summary>
    private readonly Dictionary<string, string> _primaryHashes = new Dictionary<string, string>();
    private readonly HashSet<string> _duplicates = new HashSet<string>();

    public ResourceChecksumDuplicateFilter(IResourceManager m, EResourceDataType type) {
      if (m == null) throw new ArgumentNullException("m");
      _manager = m;
      _type = type;
    }

    /// <summary>
    /// Apply this filter to the given List
    /// </summary>
    /// <param name="ret">the List, which will be filtered</param>
    internal void FilterList(List<LumosDataMetadata> ret) {
      for (int i = 0; i < ret.Count; i++) {
        string name = ret[i].Name;
        if (_primaryHashes.ContainsKey(name))
          continue;
        if (_duplicates.Contains(name)) {
          // Stepping i back keeps the index on the element that has just shifted into position i,
          // so no entry is skipped.
          ret.RemoveAt(i--);
          continue;
        }

        using (MD5 md5 = MD5.Create()) {
          byte[] rawData = _manager.loadResource(_type, name);
          if (rawData == null) {
            log.Debug("Unfortunately reading {0} returned null.", name);
            // An entry that loads as null stays in the list and is not recorded, so a later call
            // loads it again.
            continue;
          }
          byte[] b = md5.ComputeHash(rawData);
          string currHash = Convert.ToBase64String(b);
          // Example: for [a, b, c] where a and c have equal bytes, a and b are kept as primaries
          // and c is removed; a later call that contains c drops it at the duplicate check without
          // hashing.
          if (_primaryHashes.ContainsValue(currHash)) {
            _duplicates.Add(name);
            ret.RemoveAt(i--);
          } else {
            _primaryHashes[name] = currHash;
          }
        }
      }
    }

  }
}
