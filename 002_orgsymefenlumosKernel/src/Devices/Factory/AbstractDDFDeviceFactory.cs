/*
 * Builds device metadata by scanning the DEVICE resources for XML description files and keeping
 * the results between calls. AvailableDevices refreshes three caches on each read: parsed metadata
 * keyed to each file's change date, names of files that failed to parse, and files whose type
 * attribute this factory does not handle. Only new or changed files are loaded again; parseDDF
 * checks the version attributes and the information node before it adds an entry. Subclasses pass
 * the type names they accept to the constructor and may override getDMXAddressCount to change how
 * the address count is found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    /// <summary>
    /// Abstract Device Factory for device full based on DDF files.
    /// </summary>
    public abstract class AbstractDDFDeviceFactory : AbstractDeviceFactory
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractDDFDeviceFactory));

        /// <summary>
        /// Parsed metadata mapped to the change date of the file it came from; AvailableDevices
        /// compares that date with the resource's current date to decide whether the entry is still
        /// valid.
        /// </summary>
        private readonly Dictionary<DeviceMetadata, DateTime?> metaData = new Dictionary<DeviceMetadata, DateTime?>();
        /// <summary>
        /// Names of files that failed XML loading or parseDDF; a name is removed only when the same
        /// file later parses successfully.
        /// </summary>
        private readonly HashSet<string> notParsedFiles = new HashSet<string>();
        /// <summary>
        /// Files whose type attribute is not one of DeviceTypeNames, with the change date seen at
        /// the time, so they are skipped until their date changes.
        /// </summary>
        private readonly Dictionary<string, DateTime?> ignoredXmlFiles = new Dictionary<string, DateTime?>();

        protected AbstractDDFDeviceFactory(params string[] deviceTypeNames)
            : base(deviceTypeNames)
        {
        }

        /// <summary>
        /// DDF Files that can't be loaded correctly
        /// </summary>
        public override ReadOnlyCollection<string> ErrorDevices
        {
            // Returns a copy, so later refreshes of AvailableDevices do not change a list a caller
            // already holds.
            get { return notParsedFiles.ToList().AsReadOnly(); }
        }

        public override ReadOnlyCollection<DeviceMetadata> AvailableDevices
        {
            // Each read first drops every cached entry whose file is gone or has a different
            // change date, and removes unchanged files from the work list; for example an entry
            // stored with date D stays cached while the resource still reports D, but is dropped
            // and reparsed once it reports D2. Unchanged ignored files are then removed, and only
            // the remaining files are loaded.
            get
            {
                //get all xml-Files
                var ddfFiles = ResourceManager.getInstance().allResources(EResourceDataType.DEVICE).ToList();

                //remove outdated metadata and remaining files from ddfFiles
                foreach (var m in metaData.ToList())
                {
                    //remove from ddfFiles, if unchanged
                    if (ddfFiles.RemoveAll(c => Equals(c.Name, m.Key.XmlFile) && Equals(c.ChangeDate, m.Value)) ==
                        0)
                        metaData.Remove(m.Key); //remove, if changed
                }
                //remove ignored files i.e. not changed and not for parsing
                ddfFiles.RemoveAll(c => ignoredXmlFiles.ContainsKey(c.Name) && Equals(ignoredXmlFiles[c.Name], c.ChangeDate));

                //add new and changed files
                foreach (var ddfFile in ddfFiles)
                {
                    // Missing or empty data is only logged and not recorded in any cache, so the
                    // file is tried again on the next read.
                    var data = ResourceManager.getInstance().loadResource(EResourceDataType.DEVICE, ddfFile.Name);
                    if (data == null)
                    {
                        log.Warn("The Resource {0} of type {1} can't be found", ddfFile.Name, EResourceDataType.DEVICE);
                        continue;
                    }
                    if (data.Length == 0)
                    {
                        log.Warn("The Resource {0} of type {1} is Empty", ddfFile.Name, EResourceDataType.DEVICE);
                        continue;
                    }
                    using (var ds = data.ToMS())
                    {
                        var doc = new XmlDocument();
                        try
                        {
                            doc.Load(ds);
                        }
                        catch (XmlException ex)
                        {
                            // A file that is not well-formed XML is marked as an error device and
                            // skipped without a metadata entry.
                            log.Warn("Warning while loading DDF: {0}", ex, ddfFile);
                            notParsedFiles.Add(ddfFile.Name);
                            continue;
                        }
                        var root = doc.DocumentElement;
                        // A missing type attribute becomes the empty string, so a subclass that
                        // lists "" among its type names accepts files with no type attribute.
                        var type = root.GetAttributeIgnoreCase("type") ?? string.Empty;
                        if (DeviceTypeNames.ContainsIgnoreCase(type))
                        {
                            // parseDDF adds the metadata entry itself; the return value only
                            // updates the error set.
                            var parsed = parseDDF(root, ddfFile, type);
                            if (parsed)
                                notParsedFiles.Remove(ddfFile.Name);
                            else
                                notParsedFiles.Add(ddfFile.Name);
                        }
                        else
                            ignoredXmlFiles[ddfFile.Name] = ddfFile.ChangeDate;
                    }
                }

                // The result is a snapshot of the keys, including entries kept from earlier reads.
                var result = metaData.Keys.ToList().AsReadOnly();

                return result;
            }
        }

        /// <summary>
        /// Validates the root and adds one metadata entry keyed to the file's change date; returns
        /// false, after logging a warning, at the first failed check: dmxcversion missing, not
        /// parseable, major below 3, or newer than SYMEFEN_VERSION; ddfversion missing or not
        /// parseable; or no information child node.
        /// </summary>
        private bool parseDDF(XmlElement root, LumosDataMetadata ddfFile, string type)
        {
            var ddfName = ddfFile.Name;
            var versionString = root.GetAttributeIgnoreCase("dmxcversion");
            LumosVersion brisaBexVersion;
            if (string.IsNullOrEmpty(versionString))
            {
                log.Warn("DDF {0} doesn't have the \"{1}\" Attribute. It can't be used!", ddfName, "dmxcversion");
                return false;
            }
            else if (!LumosVersion.TryFromString(versionString, out brisaBexVersion, false))
            {
                log.Warn("\"{1}\" Attribute is not valid in DDF {0}. It can't be used!", ddfName, "dmxcversion");
                return false;
            }
            else if (brisaBexVersion.Major < 3)
            {
                log.Warn("DDF {0} is not for BrisaBex 3. {1} is {2}. It can't be used!", ddfName, "dmxcversion",
                    versionString);
                return false;
            }
            else
            {
                int currentMinorVersion = 0;
                // Holds a comparison result, not a minor number: a file with dmxcversion 3.2 is
                // rejected when SYMEFEN_VERSION is 3.1, while any version equal to or lower than
                // it is accepted.
                currentMinorVersion = brisaBexVersion.CompareTo(LumosConstants.SYMEFEN_VERSION);
                if (currentMinorVersion > 0)
                {
                    log.Warn("DDF {0} is not for BrisaBex {1}. {2} is {3}. It can't be used!", ddfName,
                        LumosConstants.SYMEFEN_VERSION, "dmxcversion", versionString);
                    return false;
                }
                else
                {
                    var ddfVersionString = root.GetAttributeIgnoreCase("ddfversion");
                    LumosVersion ddfVersion;
                    if (string.IsNullOrEmpty(ddfVersionString))
                    {
                        log.Warn("DDF {0} doesn't have the \"{1}\" Attribute. It can't be used!", ddfName,
                            "ddfversion");
                        return false;
                    }
                    else if (!LumosVersion.TryFromString(ddfVersionString, out ddfVersion, false))
                    {
                        log.Warn("\"{1}\" Attribute is not valid in DDF {0}. It can't be used!", ddfName, "ddfversion");
                        return false;
                    }
                    else
                    {
                        // The information node is found by a case-insensitive name match, and only
                        // its first match is used.
                        var informationNode =
                            root.ChildNodes.GetChildNodes().FirstOrDefault(c => c.Name.EqualsIgnoreCase("information", true));
                        if (informationNode == null)
                        {
                            log.Warn("DDF {0} doesn't have a \"information\" Node. It can't be used!", ddfName);
                            return false;
                        }
                        else
                        {
                            //get Data
                            string vendor = "Unknown";
                            string author = vendor, model = vendor;
                            string comment = "";
                            string mode = null;
                            Int32? libID = null;
                            // Children are matched by lowercased name, so the last occurrence of a
                            // repeated tag wins; unmatched tags are ignored and absent tags keep
                            // their defaults.
                            foreach (var n in informationNode.ChildNodes.GetChildNodes())
                            {
                                switch (n.Name.ToLowerInvariant())
                                {
                                    case "author":
                                        author = n.InnerText;
                                        break;
                                    case "modell":
                                    case "model":
                                        model = n.InnerText;
                                        break;
                                    case "vendor":
                                        vendor = n.InnerText;
                                        break;
                                    case "comment":
                                        comment = n.InnerText;
                                        break;
                                    case "mode":
                                        mode = n.InnerText;
                                        break;
                                    case "ddf-library-id":
                                        // libID stays null when the text is not an integer.
                                        libID = n.InnerText.TryConvertToInt32();
                                        break;
                                }
                            }
                            var subDeviceString = root.GetAttributeIgnoreCase("subdevice");
                            bool subDevice;
                            // A missing or unreadable subdevice attribute counts as false.
                            if (!LumosTools.TryString2Bool(subDeviceString, out subDevice))
                                subDevice = false;//irregular value means no sub device

                            // A project file is classed as Project even if it is also a user file;
                            // only files that are neither are marked as library files.
                            var ddfSource = EDDFSource.SYMEFENLibrary;
                            if (ddfFile.IsProjectFile)
                                ddfSource = EDDFSource.Project;
                            else if (ddfFile.IsUserDDF)
                                ddfSource = EDDFSource.User;

                            // The address count comes from the virtual getDMXAddressCount, so a
                            // subclass override is applied here.
                            metaData.Add(
                                new DeviceMetadata(vendor, model, author , type, ddfName, getDMXAddressCount(root), comment)
                                {
                                    DDFVersion = ddfVersion,
                                    SubDevice = subDevice,
                                    Mode = mode,
                                    DDFSource = ddfSource,
                                    DDFLibID = libID
                                }, ddfFile.ChangeDate);

                            return true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dmxaddresscount attribute of the root; returns 0 when it is missing or not an
        /// integer.
        /// </summary>
        protected virtual int getDMXAddressCount(XmlElement root)
        {
            var attr = root.GetAttributeIgnoreCase("dmxaddresscount");
            int size;
            if (attr.TryConvertToInt32(out size))
                return size;
            return 0;
        }
    }
}
