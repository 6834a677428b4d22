// Stand-in for the maker's shared library (LumosLIB): constants shared by kernel and GUI.
using System;

namespace LumosLIB.Kernel
{
    public static class LumosConstants
    {
        /// <summary>
        /// Separates the parts of a naming path ("Devices/Group 1/...").
        /// </summary>
        public const char NAMING_PATH_SEPERATOR_CHAR = '/';

        public static readonly Version SYMEFEN_VERSION = new Version(3, 0, 0, 0);

        /// <summary>
        /// Version of the project file format written by this kernel.
        /// </summary>
        public const int PROJECT_FILE_VERSION = 6;

        /// <summary>
        /// Characters of the fanning text form (parameter braces, factor and list separators) that
        /// no fanning operator may use.
        /// </summary>
        public static readonly string[] INVALID_FANNING_OPS = { "{", "}", ":", ";" };

        /// <summary>
        /// Number of DMX channels a device may use from its start address.
        /// </summary>
        public const int MAX_DMX_OUT_CHANNEL = 512;

        public const string LUMOS_MUTEX = "Lumos_Kernel_Instance_Mutex";

        public const string LUMOS_EVENT_HANDLE = "Lumos_Kernel_Running_Event";
    }
}
