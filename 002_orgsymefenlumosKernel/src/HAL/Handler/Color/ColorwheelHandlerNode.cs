/*
 * Maps a requested color (an EnumColor aimed at a wheel index, or a plain System.Drawing.Color) to
 * one of this wheel's discrete slots and writes that slot's DMX value. HandleColorValue first
 * snaps the color to the nearest entry of PossibleColors, unless the context asks to skip that
 * search. It then passes the result to handlePropValue, which finds the slot, updates the actual
 * value and, where needed, writes the DMX bag under a SINGLE dependency block on DMXOffset.
 * enableRGB and enableMatrix bypass the slots: they write fixed enable values and set
 * CurrentValueIndex to the marker -2.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    using Color = System.Drawing.Color;

    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once InconsistentNaming
    internal sealed class ColorwheelHandlerNode : AbstractColorwheelHandlerNode<ColorwheelProperty>
    {
        #region member variables
        private ColorwheelHandlerNode() { }

        /// <summary>
        /// Read only while CurrentValueIndex is -2. Once a normal color sets a real slot index, the
        /// next enable call writes again, even with the same value.
        /// </summary>
        private DMXRangeWithDiscreteValue lastEnabledValue;

        /// <summary>
        /// The logger to write logs to log files, windows etc
        /// <list type="bullet">
        /// <item>TRACE: /</item>
        /// <item>DEBUG: /</item>
        /// <item>INFO: /</item>
        /// <item>WARN: /</item>
        /// <item>ERROR: /</item>
        /// <item>FATAL: /</item>
        /// </list>
        /// </summary>
        // ReSharper disable once InconsistentNaming
        private static new readonly ILumosLog log = LumosLogger.getInstance<ColorwheelHandlerNode>();

        /// <summary>
        /// Hands the base class this type's own static logger, which hides the inherited one
        /// through `new`.
        /// </summary>
        protected override ILumosLog Log
        {
            get { return log; }
        }

        #endregion

        #region actions

        /// <summary>
        /// Handle an EnumColor Value.
        /// </summary>
        /// <param name="ctx">Context</param>
        /// <returns><c>true</c> if handled</returns>
        protected override bool HandleColorValue(HALHandleContext ctx)
        {
            Color goodC;
            // Null for any other value type, which then falls through to the Color check.
            EnumColor ec = ctx.Value as EnumColor;
            if (ec != null)
            {
                // A wheel index of -1 means the color may land on any wheel. An EnumColor for a
                // different wheel makes the method return false, so this node does not handle it.
                if (ec.ColorwheelIndex == WheelIndex || ec.ColorwheelIndex == -1)
                {
                    // With SkipValueSearch the color is used as given. If it is not exactly one of
                    // PossibleColors, handlePropValue finds no slot and the call ends with false.
                    if (!ctx.SkipValueSearch)
                        ColorTools.matchingColor(ec.ColorColor, PossibleColors, out goodC, HALSettings.ColorModel);
                    else
                        goodC = ec.ColorColor;
                }
                else
                    return false;
            }
            else if (ctx.Value is Color)
            {
                if (!ctx.SkipValueSearch)
                    ColorTools.matchingColor((Color)ctx.Value, PossibleColors, out goodC, HALSettings.ColorModel);
                else
                    goodC = (Color)ctx.Value;
            }
            else
                return false;

            // isNestedChange is false here, so DMX is written only when the range changes or the
            // wheel is shared.
            ec = handlePropValue(goodC, ctx, false);
            if (ec != null)
            {
                // On success the context gets a one-item bag holding the property and the resolved
                // EnumColor.
                ctx.AddHandleBag(CreateOneItem(ctx.Property, ec));
                return true;
            }

            return false;
        }

        protected override EnumColor handlePropValue(EnumColor item, HALHandleContext ctx, bool isNestedChange)
        {
            return handlePropValue(item.ColorColor, ctx, isNestedChange);
        }

        private EnumColor handlePropValue(Color input, HALHandleContext ctx, bool isNestedChange)
        {
            // Exact match in PossibleColors, which keeps PossibleValues order. The check against
            // HALValues.Count keeps idx usable there when the lists differ in length.
            int idx = LumosTools.IndexOf(PossibleColors, c => ColorTools.ColorsEqual(c, input));
            if (idx >= 0 && idx < HALValues.Count)
            {
                EnumColor ec = HALValues[idx];
                // matching colorwheel tree value
                DMXRangeWithDiscreteValue dmxVal = getPossibleValues(EHandlerValueType.POSSIBLE).FirstOrDefault<DMXRangeWithDiscreteValue>(c => c.Value is EnumColor && ColorTools.ColorsEqual((Color)(EnumColor)c.Value, ec.ColorColor));
                if (dmxVal != null)
                {
                    // found matching colorwheel tree value
                    EValueChangeType changeType = EValueChangeType.NONE;
                    // setActualValue fills changeType. Its RANGE bit means the chosen DMX range
                    // differs from the previous one.
                    setActualValue(dmxVal, ref changeType, ctx);
                    // Example: the same slot requested twice on a non-shared wheel, not nested,
                    // sets no RANGE bit. Nothing is sent, but the index and the returned Value are
                    // still updated.
                    if ((changeType & EValueChangeType.RANGE) == EValueChangeType.RANGE || isNestedChange || IsSharedWheel)
                    {
                        // handle value changed or device has a shared wheel => create DMXBag and send message

                        // get dmxValueBag
                        DMXValueBag bag = new DMXValueBag();
                        // A result that is not a DMXValueBag keeps the freshly created bag.
                        object tmp = dmxVal.getValue(input, NestedHandlerNames);
                        if (tmp is DMXValueBag)
                            bag = (DMXValueBag)tmp;

                        if (bag.Initialized)
                        {
                            // The block is keyed by the DMX offset text and taken before the
                            // write.
                            aquireDependencyBlock(DMXOffset.ToString(), EDependencyBlockType.SINGLE, ctx);
                            setDMXValue(DMXOffset, bag.DMXValue, ctx);

                            if (ColorTools.ColorsEqual(input, Color.White))
                            {
                                // color was White => release lock
                                releaseDependencyBlock(DMXOffset.ToString(), ctx);
                            }
                            else
                            {
                                // unlock done by worker (RGB-Plus, RGB-Plus/WS or turning off).
                                informSharedWheelsOnChange(ctx);
                            }
                        }
                    }
                    // Set even when no DMX was written, so Value reflects the requested slot.
                    CurrentValueIndex = idx;
                    return Value;
                }
            }
            // Reached when the color is not in the list, idx is out of range, or no range matches.
            // HandleColorValue then reports false.
            return null;
        }

        public void enableRGB(HALHandleContext ctx)
        {
            enableXValue(ctx, EnableRGBValue);
        }
        public void enableMatrix(HALHandleContext ctx)
        {
            enableXValue(ctx, EnableMatrixValue);
        }
        /// <summary>
        /// Writes a fixed enable value and marks the wheel with index -2, so a second call with the
        /// same value while still enabled sends nothing.
        /// </summary>
        private void enableXValue(HALHandleContext ctx, DMXRangeWithDiscreteValue value)
        {
            // A null enable value is a no-op and leaves CurrentValueIndex unchanged.
            if (value == null) return;
            if (CurrentValueIndex == -2 && value == lastEnabledValue) return;

            DMXValueBag bag = new DMXValueBag();
            object tmp = value.getValue(null, NestedHandlerNames);
            if (tmp is DMXValueBag)
                bag = (DMXValueBag)tmp;

            // Unlike handlePropValue, the block is always released right after the single write.
            if (bag.Initialized)
            {
                aquireDependencyBlock(DMXOffset.ToString(), EDependencyBlockType.SINGLE, ctx);
                setDMXValue(DMXOffset, bag.DMXValue, ctx);
                releaseDependencyBlock(DMXOffset.ToString(), ctx);
            }

            // -2 cannot collide with a real slot index, which is always 0 or more.
            CurrentValueIndex = -2;
            lastEnabledValue = value;
        }

        /// <summary>
        /// Casts ParentHandler to ColorHandlerNode; any other parent type throws
        /// InvalidCastException.
        /// </summary>
        protected override IDevicePropertyBase GetPropertyForNestedValueChangedEvent()
        {
            // correct parent type
            return ((ColorHandlerNode)ParentHandler).getColorwheelProperty(WheelIndex);
        }

        /// <summary>
        /// Builds a new read-only list on each get, in PossibleValues order.
        /// </summary>
        public ReadOnlyCollection<Color> PossibleColors
        {
            get
            {
                return PossibleValues.Select(c => c.ColorColor).ToList().AsReadOnly();
            }
        }

        protected override ENestedHandlerUsage InitializeNested
        {
            get { return ENestedHandlerUsage.BEFORE; }
        }

        #endregion

        #region single mode

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                // The root property of this wheel's colorwheel property, looked up on the parent
                // by WheelIndex.
                return ((ColorHandlerNode)ParentHandler).getColorwheelProperty(WheelIndex).RootDeviceProperty;
            }
        }

        #endregion
    }
}
