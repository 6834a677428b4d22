/*
 * Collects the fixed string names that identify device properties and their components, from
 * dimmer, shutter and pan/tilt to colour channels, blades and beamer tool controls.
 */
namespace org.symefen.lumos.Kernel.DeviceProperties {
    /// <summary>
    /// Every member is a public const string, so its value is copied into each referencing assembly
    /// at compile time and changing one means rebuilding those assemblies; the values can also
    /// serve as switch case labels.
    /// </summary>
    public static class PropertyNameConstants {

        public const string ZOOM_PROPERTY_NAME = "ZoomProperty";

        public const string FOCUS_PROPERTY_NAME = "FocusProperty";

        /// <summary>
        /// Iris, Rotation and Strobe pair their property name with a separate type name, whose
        /// value inserts Type before the Property suffix.
        /// </summary>
        public const string IRIS_PROPERTY_NAME = "IrisProperty";
        public const string IRIS_TYPE_PROPERTY_NAME = "IrisTypeProperty";

        public const string COLORTEMP_PROPERTY_NAME = "ColortempProperty";

        public const string FOG_PROPERTY_NAME = "FogProperty";

        public const string FOG_DURATION_PROPERTY_NAME = "FogDurationProperty";

        public const string FAN_PROPERTY_NAME = "FanProperty";

        public const string HEAT_PROPERTY_NAME = "HeatProperty";

        public const string COOL_PROPERTY_NAME = "CoolProperty";

        public const string ROTATION_PROPERTY_NAME = "RotationProperty";
        public const string ROTATION_TYPE_PROPERTY_NAME = "RotationTypeProperty";

        public const string INDEX_PROPERTY_NAME = "IndexProperty";

        public const string PRISMA_PROPERTY_NAME = "PrismaProperty";

        public const string SWITCH_PROPERTY_NAME = "SwitchProperty";

        public const string MATRIX_PROPERTY_NAME = "MatrixProperty";

        public const string RADRIX_PROPERTY_NAME = "RadixProperty";

        public const string STROBE_PROPERTY_NAME = "StrobeProperty";
        public const string STROBE_TYPE_PROPERTY_NAME = "StrobeTypeProperty";
        public const string STROBE_DURATION_PROPERTY_NAME = "StrobeDurationProperty";

        public const string SHUTTER_PROPERTY_NAME = "ShutterProperty";

        /// <summary>
        /// The component names after Position, Scale and Blades carry no Property suffix, so string
        /// lookups must use values such as "Pan" and "ScaleX" exactly as written here.
        /// </summary>
        public const string POSITION_PROPERTY_NAME = "PositionProperty";
        public const string PAN_PROPERTY_NAME = "Pan";
        public const string TILT_PROPERTY_NAME = "Tilt";

        public const string SCALE_PROPERTY_NAME = "ScaleProperty";
        public const string SCALEX_PROPERTY_NAME = "ScaleX";
        public const string SCALEY_PROPERTY_NAME = "ScaleY";

        public const string BLADES_PROPERTY_NAME = "BladeProperty";
        public const string BLADE_A_PROPERTY_NAME = "BladeA";
        public const string BLADE_B_PROPERTY_NAME = "BladeB";
        public const string BLADE_C_PROPERTY_NAME = "BladeC";
        public const string BLADE_D_PROPERTY_NAME = "BladeD";
        public const string BLADE_INDEX_PROPERTY_NAME = "Bladeindex";
        public const string BLADE_TRUST_PROPERTY_NAME = "Trust";
        public const string BLADE_ANGLE_PROPERTY_NAME = "Angle";

        public const string BEAMER_TOOL_EFFECT_NAME_PROPERTY_NAME = "BeamerToolEffectNameProperty";
        public const string BEAMER_TOOL_EFFECT_VALUE_PROPERTY_NAME = "BeamerToolEffectValueProperty";
        public const string BEAMER_TOOL_MASK_NAME_PROPERTY_NAME = "BeamerToolMaskNameProperty";
        public const string BEAMER_TOOL_PLAYSPEED_PROPERTY_NAME = "BeamerToolPlaySpeedProperty";
        public const string BEAMER_TOOL_ITEM_NAME_PROPERTY_NAME = "BeamerToolItemNameProperty";
        public const string BEAMER_TOOL_PLAYLIST_PROPERTY_NAME = "BeamerToolPlayListProperty";
        public const string BEAMER_TOOL_VOLUME_PROPERTY_NAME = "BeamerToolVolumeProperty";
        public const string BEAMER_TOOL_PLAYERCONTROL_PROPERTY_NAME = "BeamerToolPlayerControlProperty";
        public const string BEAMER_TOOL_FLIP_PROPERTY_NAME = "BeamerToolFlipProperty";

        public const string GOBO_PROPERTY_NAME = "GoboProperty";
        public const string GOBOSHAKE_PROPERTY_NAME = "Goboshake";
        public const string GOBOINDEX_PROPERTY_NAME = "Goboindex";
        public const string GOBOROTATION_PROPERTY_NAME = "Goborotation";
        public const string GOBOWHEELROTATION_PROPERTY_NAME = "Gobowheelrotation";
        /// <summary>
        /// A composite format template, not a finished name: string.Format(GOBOWHEEL_PROPERTY_NAME,
        /// 2) yields "Gobowheel 2", so each wheel gets its own name.
        /// </summary>
        public const string GOBOWHEEL_PROPERTY_NAME = "Gobowheel {0}";

        public const string COLOR_PROPERTY_NAME = "ColorProperty";
        public const string COLORWHEELROTATION_PROPERTY_NAME = "Colorwheelrotation";
        /// <summary>
        /// The component names cover three colour models: RGB, CMY, and HSV spelled as Hue,
        /// Saturation and Value.
        /// </summary>
        public const string REDCOMPONENT_PROPERTY_NAME = "Red";
        public const string GREENCOMPONENT_PROPERTY_NAME = "Green";
        public const string BLUECOMPONENT_PROPERTY_NAME = "Blue";
        public const string CYANCOMPONENT_PROPERTY_NAME = "Cyan";
        public const string MAGENTACOMPONENT_PROPERTY_NAME = "Magenta";
        public const string YELLOWCOMPONENT_PROPERTY_NAME = "Yellow";
        public const string HUECOMPONENT_PROPERTY_NAME = "Hue";
        public const string VALUECOMPONENT_PROPERTY_NAME = "Value";
        public const string SATURATIONCOMPONENT_PROPERTY_NAME = "Saturation";
        /// <summary>
        /// Same template pattern as the gobo wheel: formatting with 1 gives "Colorwheel 1".
        /// </summary>
        public const string COLORWHEEL_PROPERTY_NAME = "Colorwheel {0}";

        public const string DIMMER_PROPERTY_NAME = "DimmerProperty";

        public const string EFFECTWHEELROTATION_PROPERTY_NAME = "Effectwheelrotation";

    }
}
