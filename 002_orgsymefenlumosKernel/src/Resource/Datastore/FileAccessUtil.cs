using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// Reads and writes the files of the datastore: in the user's profile folder, and read-only
    /// beside the program (files shipped with it).
    /// </summary>
    public class FileAccessUtil {
        private readonly string profilePathFolder;
        private readonly Xml2ManagedTreeConverter converter;
        private readonly Func<string> startupPathFetcher;
        private readonly Dictionary<string, EReadFilePriority> readPriorities = new Dictionary<string, EReadFilePriority>();

        public FileAccessUtil(string profilePathFolder, Xml2ManagedTreeConverter converter, Func<string> startupPathFetcher) {
            this.profilePathFolder = profilePathFolder;
            this.converter = converter;
            this.startupPathFetcher = startupPathFetcher;
        }

        /// <summary>
        /// The profile folder of the datastore (created when missing).
        /// </summary>
        public virtual string getAppProfilePath() {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profilePathFolder);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        private string StartupPath {
            get { return startupPathFetcher == null ? null : startupPathFetcher(); }
        }

        protected void setReadPriority(string relativePath, EReadFilePriority priority) {
            lock (readPriorities) readPriorities[relativePath] = priority;
        }

        /// <summary>
        /// The full path of the file to read for the relative path, or null when there is none.
        /// </summary>
        public string getUsedFilenameForRead(string relativePath) {
            string profile = Path.Combine(getAppProfilePath(), relativePath);
            string startup = string.IsNullOrEmpty(StartupPath) ? null : Path.Combine(StartupPath, relativePath);
            bool inProfile = File.Exists(profile);
            bool inStartup = startup != null && File.Exists(startup);
            if (inProfile && inStartup) {
                EReadFilePriority priority;
                lock (readPriorities)
                    if (!readPriorities.TryGetValue(relativePath, out priority)) priority = EReadFilePriority.PROFILE_FIRST;
                if (priority == EReadFilePriority.DEFAULT && File.GetLastWriteTimeUtc(startup) > File.GetLastWriteTimeUtc(profile))
                    return startup;
                return profile;
            }
            return inProfile ? profile : inStartup ? startup : null;
        }

        public bool existsResourceInFile(string relativePath) {
            return getUsedFilenameForRead(relativePath) != null;
        }

        public byte[] loadResourceFromFile(string relativePath) {
            string path = getUsedFilenameForRead(relativePath);
            return path == null ? null : File.ReadAllBytes(path);
        }

        /// <summary>
        /// All files below the folder (in both places), named relative to it.
        /// </summary>
        public IEnumerable<LumosDataMetadata> allResourcesInStorage(string relativePath) {
            Dictionary<string, LumosDataMetadata> result = new Dictionary<string, LumosDataMetadata>();
            foreach (string root in new[] { getAppProfilePath(), StartupPath }.Where(c => !string.IsNullOrEmpty(c))) {
                string folder = Path.Combine(root, relativePath);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                    string name = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
                    if (result.ContainsKey(name)) continue;
                    FileInfo info = new FileInfo(file);
                    result[name] = new LumosDataMetadata(name, info.LastWriteTime, info.Length);
                }
            }
            return result.Values.ToList();
        }

        public void saveResourceToFile(string relativePath, byte[] data) {
            using (MemoryStream ms = new MemoryStream(data ?? new byte[0]))
                saveResourceToFile(relativePath, ms, false);
        }

        /// <summary>
        /// Writes the data into the profile folder (beside the program when saveInLocalStore is
        /// set) and returns the full path; empty data deletes the file and returns null.
        /// </summary>
        public string saveResourceToFile(string relativePath, Stream data, bool saveInLocalStore) {
            string root = saveInLocalStore && !string.IsNullOrEmpty(StartupPath) ? StartupPath : getAppProfilePath();
            string path = Path.Combine(root, relativePath);
            if (data == null || data.Length == 0) {
                if (File.Exists(path)) File.Delete(path);
                return null;
            }
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            using (FileStream output = File.Create(path))
                data.CopyTo(output);
            return path;
        }

        /// <summary>
        /// True when the resource holds a managed tree.
        /// </summary>
        public bool IsManagedTree(string relativePath) {
            try {
                return converter.IsManagedTree(IsManagedTreeLoadResourceHook(relativePath));
            } catch (IOException) {
                return false;
            }
        }

        /// <summary>
        /// Loads the data IsManagedTree checks.
        /// </summary>
        protected virtual byte[] IsManagedTreeLoadResourceHook(string relativePath) {
            return loadResourceFromFile(relativePath);
        }
    }
}
