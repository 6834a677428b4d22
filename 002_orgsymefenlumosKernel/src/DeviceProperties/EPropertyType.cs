namespace org.symefen.lumos.Kernel.DeviceProperties
{
    /// <summary>
    /// What a device property is; it decides how the property is mixed and lets nodes and
    /// commands find "the dimmer", "the position"... of a device. Several names stand for the
    /// same kind (the names of the DDF effect types, of the programmer inputs and of the property
    /// classes). COLORING and NONSTACKABLE are flags: a gobo is a non-stackable colouring
    /// property.
    /// </summary>
    public enum EPropertyType
    {
        NONE = 0,
        Unknown = NONE,

        DIMMER = 1,
        Intensity = DIMMER,
        INTENSITY = DIMMER,
        IntensityProperty = DIMMER,
        INT = DIMMER,
        // The first numeric property lumosProgrammer sets to full.
        FORMAT_NUMERIC = DIMMER,

        SHUTTER = 2,
        Shutter = SHUTTER,
        // The first bool property lumosProgrammer switches on.
        FORMAT_BOOLEAN = SHUTTER,

        STROBE = 3,
        Strobe = STROBE,
        StrobeType = 4,
        StrobeDuration = 5,

        ColorProperty = 6,
        Color = ColorProperty,
        COLOR = ColorProperty,
        COLOR_RGB = ColorProperty,
        ColorR = 7,
        ColorG = 8,
        ColorB = 9,
        ColorC = 10,
        ColorM = 11,
        ColorY = 12,
        ColorH = 13,
        ColorS = 14,
        ColorV = 15,
        ColorCWHL = 16,
        Colortemp = 17,
        ColorTemperature = Colortemp,

        POSITION = 18,
        Position = POSITION,
        PositionPAN = 19,
        PAN = PositionPAN,
        PositionTILT = 20,
        TILT = PositionTILT,

        ZoomProperty = 21,
        Zoom = ZoomProperty,
        FocusProperty = 22,
        Focus = FocusProperty,
        IrisProperty = 23,
        Iris = IrisProperty,
        Frost = 24,
        Prism = 25,
        PrismIndex = 26,
        Prismindex = PrismIndex,
        PrismRotation = 27,
        Prismrotation = PrismRotation,

        GoboGBBA = 28,
        GoboIndex = 29,
        Goboindex = GoboIndex,
        GoboRotation = 30,
        Goborotation = GoboRotation,
        GoboShake = 31,

        Index = 32,
        RotationProperty = 33,
        Rotation = RotationProperty,
        RotationType = 34,
        WheelRotation = 35,
        WHEEL_ROTATION = 36,

        Scale = 37,
        ScaleX = 38,
        ScaleY = 39,

        BLADES = 40,
        BLADESINDEX = 41,

        MatrixProperty = 42,
        Matrix = MatrixProperty,
        MATRIX = MatrixProperty,
        MatrixMask = MatrixProperty,
        // The matrix property carries the patching of a matrix device.
        Patching = MatrixProperty,
        PIXELMATRIX = 43,
        Image = 45,
        Radix = 46,
        RADIX = Radix,

        Fog = 47,
        FOG = Fog,
        Heat = 48,
        HEAT = Heat,
        COOL = 49,
        ICE = COOL,
        Fan = 50,
        Switch = 51,
        // The first enum property lumosProgrammer switches on.
        FORMAT_ENUMERATION = Switch,

        GENERIC = 52,
        GENERIC_NUMERAL = 53,
        VIRTUAL = 54,
        RING_ROTATION = 55,
        RING_INDEX = 56,
        COMPOSITE_2 = 57,

        COLORING = 1 << 16,
        NONSTACKABLE = 1 << 17,
        Gobo = COLORING | NONSTACKABLE,
        GOBO = Gobo
    }
}
