namespace org.symefen.lumos.Kernel.Resource.Filter {
  using LumosLIB.Kernel.Devices;
  using LumosLIB.Kernel.Log;
  using LumosLIB.Tools;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using org.symefen.lumos.Kernel.Resource;

  /// <summary>
  /// This Filter throws duplicates out, using the DDF Files (Vendor, Model, Mode) but not the underlying light file. This is for light files, where the effect configuration is important.
  /// </summary>
  class DDFVendorModelModeFilter {
    private static readonly ILumosLog log = LumosLogger.getInstance<DDFVendorModelModeFilter>();

    private readonly IResourceManager _manager;
    /// <summary>
    /// Maps a kept file name to its "vendor#model#mode" key; a file whose key is already a value
    /// here counts as a duplicate.
    /// </summary>
    private readonly Dictionary<string, string> _primaryVendorModelMode = new Dictionary<string, string>();
    private readonly HashSet<string> _duplicates = new HashSet<string>();

    public DDFVendorModelModeFilter(IResourceManager m) {
      if (m == null) throw new ArgumentNullException("m");
      _manager = m;
    }

    /// <summary>
    /// Apply this Filter to the given List.
    /// </summary>
    /// <param name="ret">the List, which will be filtered</param>
    internal void FilterList(List<LumosDataMetadata> ret) {
      // The maps live as long as the filter, so later calls keep earlier choices: a file kept once
      // is skipped unread and a known duplicate is removed with no reload.
      for (int i = 0; i < ret.Count; i++) {
        string fileName = ret[i].Name;
        if (_primaryVendorModelMode.ContainsKey(fileName))
          continue;
        if (_duplicates.Contains(fileName)) {
          // The index is stepped back so the element that moves into this slot is not skipped.
          ret.RemoveAt(i--);
          continue;
        }
        byte[] rawData = _manager.loadResource(EResourceDataType.LIGHT, fileName);
        // Files that can't be read or parsed stay in the list and are not recorded, so they are
        // read again on the next call.
        if (rawData == null) {
          log.Debug("Unfortunately reading {0} returned null.", fileName);
          continue;
        }
        if (rawData.Length == 0) {
          log.Debug("Unfortunately reading {0}, it's Empty.", fileName);
          continue;
        }
        string currHash = null;
        try {
          string strData;
          using (StreamReader sRead = new StreamReader(rawData.ToMS())) {
            strData = sRead.ReadToEnd();
          }
          string vendor = DDFTools.ReadDDFVendorFromDDF(strData);
          string model = DDFTools.ReadDDFModelFromDDF(strData);
          string mode = DDFTools.ReadDDFModeFromDDF(strData);
          // When all three parts are missing no key is made, so such files stay in the list.
          if (!(string.IsNullOrWhiteSpace(vendor) && string.IsNullOrWhiteSpace(model) && string.IsNullOrWhiteSpace(mode)))
            currHash = vendor + "#" + model + "#" + mode;
        } catch (Exception ex) {
          log.Debug("Can't read DDF", ex);
        }
        if (string.IsNullOrWhiteSpace(currHash))
          continue;
        // ContainsValue walks the whole map, so each new file costs time in step with the number
        // of files kept so far.
        if (_primaryVendorModelMode.ContainsValue(currHash)) {
          _duplicates.Add(fileName);
          ret.RemoveAt(i--);
        } else {
          _primaryVendorModelMode[fileName] = currHash;
        }
      }
    }

  }
}
