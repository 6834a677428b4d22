// Stand-in for the maker's shared library (LumosLIB): option flags of a parameter.
using System;

namespace LumosLIB.Kernel
{
    [Flags]
    public enum EGenericParameterOptions : ulong
    {
        None = 0,
        Writable = 1UL << 0,
        HIGHLIGHT = 1UL << 1,
        Dynamic = 1UL << 2,
        ReadOnly = 1UL << 3,
        standard = 1UL << 4,
        read_only = 1UL << 5,
        not_blackoutable = 1UL << 6,
        SETTABLE = 1UL << 7,
        READABLE = 1UL << 8,
        NoMIDLUmbindExport = 1UL << 9,
        CONFIGURABLE = 1UL << 10,
        VISIBLE = 1UL << 11,
        STANDARD_NUMERIC_FIELD = 1UL << 12,
        SERIALIZABLE = 1UL << 13,
        RESTRICT_OPTIONS = 1UL << 14,
        OptionsFixed = 1UL << 15,
        Optional = 1UL << 16,
        MAKE_LIST = 1UL << 17,
        Hidden = 1UL << 18,
        Enum = 1UL << 19,
        Element = 1UL << 20,
        Editable = 1UL << 21,
        ALLOW_DEVICE_BEAM_OVERWRITE = 1UL << 22,
        UniquePositiveValue = 1UL << 23,
        UI_EDITONLY = 1UL << 24,
        SkipUnsetOption = 1UL << 25,
        Readable = 1UL << 26,
        REQUIRED = 1UL << 27,
        PerBeam = 1UL << 28,
        OVERWRITE_WITH_DEVICE = 1UL << 29,
        OPTIONAL = 1UL << 30,
        NOT_EDITABLE = 1UL << 31,
        NON_NULL_ACCESS = 1UL << 32,
        MUST_BE_INSTANCE = 1UL << 33,
        IsDisplayedOnGUI = 1UL << 34,
        HAS_RANGE_BORDERS = 1UL << 35,
        GenericTypeOptionList = 1UL << 36,
        FIXED_ENUM = 1UL << 37,
        Enumerable = 1UL << 38,
        EXPLICIT_LISTOFVALUES = 1UL << 39,
        ENUMERATED = 1UL << 40,
        DISPLAY = 1UL << 41,
        CONST_VALUE_AFTER_SET = 1UL << 42,
        AllowPresetChanges = 1UL << 43
    }
}
