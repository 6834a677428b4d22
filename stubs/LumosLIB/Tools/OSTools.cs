// Stand-in for the maker's shared library (LumosLIB): operating system checks.
using System;
using System.Runtime.InteropServices;

namespace LumosLIB.Tools
{
    public static class OSTools
    {
        private static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// The kernel runs on Windows (NT) and, under Mono, on Linux.
        /// </summary>
        public static bool IsOsSupported
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT:
                        return true;
                    case PlatformID.Unix:
                        return IsMono && RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                    default:
                        return false;
                }
            }
        }

        public static string getOSVersion()
        {
            string os = RuntimeInformation.OSDescription.Trim();
            return string.Format("{0} ({1}, {2})", os, RuntimeInformation.OSArchitecture, RuntimeInformation.FrameworkDescription);
        }
    }
}
