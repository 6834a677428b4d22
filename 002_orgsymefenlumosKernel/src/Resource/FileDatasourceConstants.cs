using System;
using System.Globalization;
using System.IO;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The folders of the file datastore, relative to the kernel's profile folder (or to the
    /// program folder for files shipped with it).
    /// </summary>
    public static class FileDatasourceConstants {
        /// <summary>
        /// The kernel's folder below the user's local application data.
        /// </summary>
        public static readonly string LUMOS_PROFILE_PATH_KERNEL = Path.Combine("BrisaBex3", "Kernel");
        /// <summary>
        /// Environment variable holding the log folder; the log4net config uses it.
        /// </summary>
        public const string LOG_PATH_ENV_VARIABLE = "LUMOS_LOG_PATH";
        public const string PROJECT_XML_FILENAME = "Project.xml";
        public const string RESOURCE_FOLDER = "ProjectResources";
        public const string USER_DDF_FOLDER = "UserDDF";
        public const string USER_ICONS_FOLDER = "UserIcons";
        public const string DDF_LIBRARY_FOLDER = "DDFLib";

        private const string LOG_FOLDER = "Logs";
        private const string LOG_CONFIG_FILE = "log4net.config";

        /// <summary>
        /// The kernel's profile folder (absolute).
        /// </summary>
        public static string ProfilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LUMOS_PROFILE_PATH_KERNEL); }
        }

        /// <summary>
        /// The path of a resource of the type, relative to the profile folder (absolute when asked).
        /// </summary>
        public static string getRelativePath(EResourceType type, string name, bool absolute) {
            string folder;
            switch (type) {
                case EResourceType.ManagedTree:
                    folder = "Managed";
                    break;
                case EResourceType.Temp:
                    folder = "Temp";
                    break;
                case EResourceType.PROJECT_AUTOSAVE:
                    folder = "Autosave";
                    break;
                case EResourceType.CONFIG:
                    folder = "Config";
                    break;
                case EResourceType.Data:
                    folder = "Data";
                    break;
                case EResourceType.DDF:
                    folder = DDF_LIBRARY_FOLDER;
                    break;
                default:
                    // project resources, files of the kernel's processes, shipped files
                    folder = string.Empty;
                    break;
            }
            string path = Path.Combine(folder, name ?? string.Empty);
            return absolute ? Path.Combine(ProfilePath, path) : path;
        }

        /// <summary>
        /// The folders a data resource is looked for in, the library first; new resources are saved
        /// into the last one. Empty when the type has no folder.
        /// </summary>
        public static string[] getRelativePath(EResourceDataType type, string name) {
            string[] folders;
            switch (type) {
                case EResourceDataType.DDF:
                    folders = new[] { DDF_LIBRARY_FOLDER, USER_DDF_FOLDER };
                    break;
                case EResourceDataType.DEVICE_IMAGES:
                    folders = new[] { Path.Combine(DDF_LIBRARY_FOLDER, "Images"), Path.Combine(USER_DDF_FOLDER, "Images") };
                    break;
                case EResourceDataType.ICONS:
                    folders = new[] { Path.Combine(DDF_LIBRARY_FOLDER, "Icons"), USER_ICONS_FOLDER };
                    break;
                case EResourceDataType.GOBO:
                    folders = new[] { Path.Combine(DDF_LIBRARY_FOLDER, "Gobos"), Path.Combine(RESOURCE_FOLDER, "Gobos") };
                    break;
                case EResourceDataType.Image:
                    folders = new[] { Path.Combine(RESOURCE_FOLDER, "Images") };
                    break;
                case EResourceDataType.LumosImageR:
                    folders = new[] { Path.Combine(RESOURCE_FOLDER, "Rendered") };
                    break;
                case EResourceDataType.AUDIO:
                    folders = new[] { Path.Combine(RESOURCE_FOLDER, "Audio") };
                    break;
                case EResourceDataType.UniverseConfigDocument:
                    folders = new[] { Path.Combine(RESOURCE_FOLDER, "Universes") };
                    break;
                case EResourceDataType.DeskLampXMLDocument:
                    folders = new[] { Path.Combine(RESOURCE_FOLDER, "DeskLamps") };
                    break;
                default:
                    return new string[0];
            }
            for (int i = 0; i < folders.Length; i++)
                folders[i] = string.IsNullOrEmpty(name) ? folders[i] : Path.Combine(folders[i], name);
            return folders;
        }

        /// <summary>
        /// A new file name for an autosave of the project, as the PROJECT_AUTOSAVE resources are named
        /// (without the folder).
        /// </summary>
        public static string getAutosaveProjectFilename(string projectName) {
            string name = projectName ?? "Project";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".zip";
        }

        /// <summary>
        /// Sets LOG_PATH_ENV_VARIABLE to the log folder in the profile folder and creates it.
        /// </summary>
        public static void initializeLogPathEnvVariable() {
            string path = Path.Combine(ProfilePath, LOG_FOLDER);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(LOG_PATH_ENV_VARIABLE, path);
        }

        /// <summary>
        /// The log4net config file, relative to the program folder.
        /// </summary>
        public static string getLogConfigRelativePath() {
            return LOG_CONFIG_FILE;
        }
    }
}
