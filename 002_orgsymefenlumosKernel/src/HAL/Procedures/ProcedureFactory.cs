/*
 * Maps an XML element name, compared after lowercasing, to a procedure object. Each name from a
 * fixed set of known procedures becomes a HalProcedure whose ID is the element name, with a fixed
 * display name and icon, marked as known. A generic procedure element takes its name and icon from
 * its attributes and is not marked known. The address-change element gets its own procedure type,
 * and any other name yields null. KnownProcedures lists the fixed names, leaving out the generic
 * and address-change elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;

namespace org.symefen.lumos.Kernel.HAL.Procedures
{
    public class ProcedureFactory
    {
        /// <summary>
        /// Constant values must stay lowercase, because createProcedure lowercases the element name
        /// before matching, so &lt;Lamp_On&gt; matches "lamp_on".
        /// </summary>
        public const string PROCEDURE_NODE = "procedure";
        public const string LAMP_ON_NODE = "lamp_on";
        public const string LAMP_OFF_NODE = "lamp_off";
        public const string RESET_NODE = "reset";
        /// <summary>
        /// Handled by createProcedure but not listed in KnownProcedures.
        /// </summary>
        public const string SYMEFEN_STYLE_DMXADDRESS_CHANGE = "symefen_address_change";
        public const string RESET_PAN_TILT = "reset_pan_tilt";
        public const string RESET_PAN = "reset_pan";
        public const string RESET_TILT = "reset_tilt";
        public const string RESET_GOBO = "reset_gobo";
        public const string RESET_GOBOWHEEL = "reset_gobowheel";
        public const string RESET_GOBO2 = "reset_gobo2";
        public const string RESET_GOBOWHEEL2 = "reset_gobowheel2";
        public const string RESET_COLOR = "reset_color";
        public const string RESET_COLORWHEEL = "reset_colorwheel";
        public const string RESET_COLOR2 = "reset_color2";
        public const string RESET_COLORWHEEL2 = "reset_colorwheel2";
        public const string RESET_EFFECTS = "reset_effects";
        public const string RESET_ZOOM = "reset_zoom";
        public const string RESET_SHUTTER = "reset_shutter";
        public const string RESET_IRIS = "reset_iris";
        public const string RESET_FOCUS = "reset_focus";
        public const string RESET_PRISM = "reset_prism";
        public const string PAN_INVERT_ON = "pan_invert_on";
        public const string PAN_INVERT_OFF = "pan_invert_off";
        public const string TILT_INVERT_ON = "tilt_invert_on";
        public const string TILT_INVERT_OFF = "tilt_invert_off";
        public const string PAN_TILT_SWAP_ON = "pan_tilt_swap_on";
        public const string PAN_TILT_SWAP_OFF = "pan_tilt_swap_off";
        public const string DISPLAY_ON = "display_on";
        public const string DISPLAY_OFF = "display_off";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ProcedureFactory));

        /// <summary>
        /// Created eagerly when the type is first used; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static readonly ProcedureFactory instance = new ProcedureFactory();

        private ProcedureFactory()
        {
        }

        public static ProcedureFactory getInstance()
        {
            return instance;
        }

        public IHalProcedure createProcedure(XmlNode node, IDevice parent)
        {
            if (node == null) throw new ArgumentNullException("node");
            if (parent == null) throw new ArgumentNullException("parent");
            string name = node.Name.ToLowerInvariant();
            switch (name)
            {
                case LAMP_ON_NODE:
                    // The lowercased element name becomes the ID, and the true argument marks the
                    // procedure as known.
                    return new HalProcedure(name, node, parent, DummyT._("Lamp On"), "lightbulb_on", true);
                case LAMP_OFF_NODE:
                    return new HalProcedure(name, node, parent, DummyT._("Lamp Off"), "lightbulb", true);
                case RESET_NODE:
                    return new HalProcedure(name, node, parent, DummyT._("Reset"), "sign_forbidden", true);
                case RESET_PAN_TILT:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Pan/Tilt"), "sign_forbidden", true);
                case RESET_PAN:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Pan"), "sign_forbidden", true);
                case RESET_TILT:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Tilt"), "sign_forbidden", true);
                // Both element names get the same display name but different IDs; since
                // ProcedureRegistry keys by display name, a device that defines both keeps the
                // first and logs the second.
                case RESET_GOBO:
                case RESET_GOBOWHEEL:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Gobo"), "sign_forbidden", true);
                case RESET_GOBO2:
                case RESET_GOBOWHEEL2:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Gobo 2"), "sign_forbidden", true);
                case RESET_COLOR:
                case RESET_COLORWHEEL:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Color"), "sign_forbidden", true);
                case RESET_COLOR2:
                case RESET_COLORWHEEL2:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Color 2"), "sign_forbidden", true);
                case RESET_EFFECTS:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Effects"), "sign_forbidden", true);
                case RESET_ZOOM:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Zoom"), "sign_forbidden", true);
                case RESET_SHUTTER:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Shutter"), "sign_forbidden", true);
                case RESET_IRIS:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Iris"), "sign_forbidden", true);
                case RESET_FOCUS:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Focus"), "sign_forbidden", true);
                case RESET_PRISM:
                    return new HalProcedure(name, node, parent, DummyT._("Reset Prism"), "sign_forbidden", true);
                case PAN_INVERT_ON:
                    // These pass String.Empty for the icon directly, so it stays empty rather than
                    // becoming null as an empty icon attribute does in the generic case.
                    return new HalProcedure(name, node, parent, DummyT._("Pan Invert On"), String.Empty, true);
                case PAN_INVERT_OFF:
                    return new HalProcedure(name, node, parent, DummyT._("Pan Invert Off"), String.Empty, true);
                case TILT_INVERT_ON:
                    return new HalProcedure(name, node, parent, DummyT._("Tilt Invert On"), String.Empty, true);
                case TILT_INVERT_OFF:
                    return new HalProcedure(name, node, parent, DummyT._("Tilt Invert Off"), String.Empty, true);
                case PAN_TILT_SWAP_ON:
                    return new HalProcedure(name, node, parent, DummyT._("Pan Tilt Swap On"), String.Empty, true);
                case PAN_TILT_SWAP_OFF:
                    return new HalProcedure(name, node, parent, DummyT._("Pan Tilt Swap Off"), String.Empty, true);
                case DISPLAY_ON:
                    return new HalProcedure(name, node, parent, DummyT._("Display On"), String.Empty, true);
                case DISPLAY_OFF:
                    return new HalProcedure(name, node, parent, DummyT._("Display Off"), String.Empty, true);
                case PROCEDURE_NODE:
                    // A generic procedure is not marked known, so in ProcedureRegistry any name
                    // clash involving it throws.
                    return new HalProcedure(node, parent);
                case SYMEFEN_STYLE_DMXADDRESS_CHANGE:
                    return new SYMEFENStyleDMXAddressChangeProcedure(name, node, parent);
                // Unrecognized element names return null instead of throwing, and the caller has
                // to check for it.
                default: return null;
            }
        }

        /// <summary>
        /// An iterator: the names are produced lazily and the sequence restarts on each
        /// enumeration. Order is lamp, display, resets, then invert and swap pairs.
        /// </summary>
        public static IEnumerable<string> KnownProcedures()
        {
            yield return LAMP_ON_NODE;
            yield return LAMP_OFF_NODE;
            yield return DISPLAY_ON;
            yield return DISPLAY_OFF;
            yield return RESET_NODE;
            yield return RESET_PAN_TILT;
            yield return RESET_PAN;
            yield return RESET_TILT;
            yield return RESET_GOBO;
            yield return RESET_GOBOWHEEL;
            yield return RESET_GOBO2;
            yield return RESET_GOBOWHEEL2;
            yield return RESET_COLOR;
            yield return RESET_COLORWHEEL;
            yield return RESET_COLOR2;
            yield return RESET_COLORWHEEL2;
            yield return RESET_EFFECTS;
            yield return RESET_ZOOM;
            yield return RESET_SHUTTER;
            yield return RESET_IRIS;
            yield return RESET_FOCUS;
            yield return RESET_PRISM;
            yield return PAN_INVERT_ON;
            yield return PAN_INVERT_OFF;
            yield return TILT_INVERT_ON;
            yield return TILT_INVERT_OFF;
            yield return PAN_TILT_SWAP_ON;
            yield return PAN_TILT_SWAP_OFF;
        }
    }
}
