// Stand-in for the maker's shared library (LumosLIB): a fanned value as the GUI sends and shows it.
using System;
using Lumos.GUI.UICustomization;

namespace LumosLIB.Kernel.Scene.Fanning
{
    /// <summary>
    /// Operator and values of a fanned value; the kernel turns it into its IFannedValue.
    /// </summary>
    public interface IFannedValueContainer
    {
        string Operator { get; }

        object[] FanningValues { get; }

        /// <summary>
        /// The type of the values the container holds.
        /// </summary>
        Type FanningValuesType { get; }

        EUiValueType UiValueType { get; }

        bool isValid { get; }
    }

    /// <summary>
    /// Values and presentation a container is created from.
    /// </summary>
    [Serializable]
    public sealed class FannedValueCreationContext
    {
        public FannedValueCreationContext(string op, object[] values, EUiValueType uiValueType)
        {
            Operator = op ?? string.Empty;
            Values = values ?? new object[0];
            UiValueType = uiValueType;
        }

        public string Operator { get; }

        public object[] Values { get; }

        public EUiValueType UiValueType { get; }
    }

    /// <summary>
    /// Values of a fanning that can compute the values in between two of them.
    /// </summary>
    public interface IFanningSupport
    {
        /// <summary>
        /// True if the value fans itself (fannTo) instead of through a type converter.
        /// </summary>
        bool SupportNeeded { get; }

        /// <summary>
        /// The count values between this one and target (both excluded), as object[].
        /// </summary>
        object fannTo(IFanningSupport target, int count);
    }
}
