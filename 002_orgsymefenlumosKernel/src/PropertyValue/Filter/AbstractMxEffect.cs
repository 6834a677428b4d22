/*
 * Base for effects that draw into matrix-typed device properties. doFilter takes the Matrix out of
 * the incoming value and calls the subclass's time-based processMatrix. If the effect reports that
 * it acted, the result is merged over the original using the delegate chosen by BlendMode, or
 * replaces the original outright when it is empty. Blend-Mode and Speed are exposed as attachable
 * parameters and read or written by name. Cloning copies both onto the instance the subclass
 * creates, and the icon preview runs the effect on an empty square matrix.
 */
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Blending;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IDeviceProperty = org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public abstract class AbstractMxEffect : AbstractEffectFilter
    {

        private string blendMode;
        /// <summary>
        /// Resolved from BlendingManager each time BlendMode is set. It stays null when the name is
        /// unknown, and that null is what reaches Matrix.Merge.
        /// </summary>
        private Func<byte, byte, byte> blendDelegate;

        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="timeInMs"></param>
        /// <returns>True, if Efect processed the Matrix in any way</returns>
        protected abstract bool processMatrix(Matrix input, out Matrix output, long timeInMs);
        protected abstract AbstractMxEffect cloneAbstractMxEffect();

        /// <summary>
        /// A null blend mode falls back to the default mode.
        /// </summary>
        protected AbstractMxEffect(object speed, string blendMode = null) : base(AttachableConstants.MATRIX_EFFECT_TYPE_DISPLAYNAME)
        {
            this.BlendMode = blendMode ?? BlendingManager.DEFAULT_Blend_Mode;
            this.Speed = speed;
        }

        [UpdateParameter(true)]
        public string BlendMode
        {
            get { return blendMode; }
            set
            {
                blendMode = value.ToString();
                if (blendMode != null)
                {
                    // Looks up the blend mode instance by name to get its doBlend function.
                    IBlendMode blendMode = BlendingManager.getInstance().getBlendModeInstance(this.blendMode);
                    if (blendMode != null)
                        blendDelegate = blendMode.doBlend;
                    else
                        blendDelegate = null;
                }
                else
                {
                    blendDelegate = null;
                }
            }
        }

        /// <summary>
        /// Registered modes plus the current one, so a mode that is not registered stays in the
        /// choices. Distinct removes the duplicate when it is registered.
        /// </summary>
        public string[] AvailableBlendModes => BlendingManager.getInstance().BlendModes.Append(new[] {BlendMode}).Distinct().ToArray();

        [UpdateParameter(true)]
        public object Speed { get; set; }

        /// <summary>
        /// Upper bound shown for the Speed parameter. Subclasses may raise or lower it.
        /// </summary>
        protected virtual double SpeedUpperBound => 15;

        /// <summary>
        /// Only device properties whose type instance is MatrixType are accepted.
        /// </summary>
        public sealed override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop) =>
            prop is IDeviceProperty && ((IDeviceProperty) prop).getTypeInstance() is MatrixType;

        protected sealed override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
        {
            Matrix input2 = (Matrix) input.Value;
            // The same variable is passed as input and as output, so after the call it holds the
            // effect's result.
            if (processMatrix(input2, out input2, timeInMs))
            {
                var result = input.baseClone();
                // An empty original is simply replaced. Otherwise the effect output is merged onto
                // a copy of the original with the blend delegate.
                if (!((Matrix) input.Value).Empty)
                    result.Value = Matrix.Merge((Matrix) input.Value, input2, true, blendDelegate);
                else
                    result.Value = input2;
                return result;
            }
            // When the effect did nothing, the same input instance is returned, not a clone.
            return input;
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                yield return new AttachableParameter("Blend-Mode", null, typeof(String), AvailableBlendModes);
                // Speed in Hz, offered from 0 up to SpeedUpperBound.
                yield return new AttachableParameter("Speed", "Hz", typeof(NumericFannedValue))
                {
                    LowerBound = 0D,
                    UpperBound = SpeedUpperBound,
                    ValueType = Lumos.GUI.UICustomization.EUiValueType.NUMERICFANNEDHERTZ
                };
            }
        }

        protected override object getParameterInternal(string name)
        {
            // Parameter names are matched without regard to case.
            if (name.EqualsIgnoreCase("Blend-Mode"))
                return BlendMode;
            else if (name.EqualsIgnoreCase("Speed"))
                return FannedValueManager.getInstance().convertToContainerInstance(Speed, Lumos.GUI.UICustomization.EUiValueType.NUMERICFANNEDHERTZ);
            return base.getParameterInternal(name);
        }

        protected override bool setParameterInternal(string name, object value)
        {
            if (name.EqualsIgnoreCase("Blend-Mode"))
            {
                // Names not found in AvailableBlendModes are rejected.
                if (AvailableBlendModes.Contains(value.ToString()))
                {
                    BlendMode = value.ToString();
                    return true;
                }
                return false;
            }
            else if (name.EqualsIgnoreCase("Speed") && FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                Speed = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            return base.setParameterInternal(name, value);
        }

        protected Color mixColors(Color c1, Color c2, double factor)
        {
            // Passes c2 first and c1 second to ColorTools.Blend.
            return ColorTools.Blend(c2, c1, factor);
        }

        public override bool SupportsAnimation => true;

        protected override Bitmap getPicture(int iconSize, long timeInMs)
        {
            // The preview runs the effect at the given time on an empty iconSize by iconSize
            // matrix. It falls back to the base picture if no matrix comes back.
            Matrix m = Matrix.FromBounds(iconSize, iconSize);
            processMatrix(m, out m, timeInMs);
            if (m != null) return m.ToBitmap();
            else return base.getPicture(iconSize, timeInMs);
        }

        protected sealed override AbstractFilter cloneAbstractFilter()
        {
            // The subclass creates the instance, then the shared settings are copied onto it.
            AbstractMxEffect res = cloneAbstractMxEffect();
            res.BlendMode = BlendMode;
            res.Speed = Speed;
            return res;
        }
    }
}
