// Stand-in for the maker's shared library (LumosLIB): graphics device checks; this machine has no GPU, the XNA stand-in renders nothing.
using System;

namespace LumosLIB.XNA
{
    public static class XNATools
    {
        /// <summary>
        /// Every use of the XNA graphics device locks this object.
        /// </summary>
        public static readonly object XNASynchronizationObject = new object();

        private const string SOFTWARE_RENDERER = "Software stand-in renderer (no hardware graphics device)";

        /// <summary>
        /// Description of the graphics devices; empty when there is none at all.
        /// </summary>
        public static string CheckGraphicsCard()
        {
            return SOFTWARE_RENDERER + " on " + Environment.MachineName;
        }

        /// <summary>
        /// Description of the device the XNA renderer uses.
        /// </summary>
        public static string CheckGraphicsCardXNA()
        {
            return "XNA stand-in: " + SOFTWARE_RENDERER;
        }
    }
}
