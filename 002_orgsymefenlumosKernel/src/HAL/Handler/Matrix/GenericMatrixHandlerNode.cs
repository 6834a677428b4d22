/*
 * Maps a rows-by-columns colour matrix, a colour value and a dimmer value onto patched devices.
 * Single-pixel devices receive the colour of their cell, matrix devices receive the submatrix
 * covering their region, and dimmer and shutter values are forwarded per device. getPropertyWorker
 * picks one of three handlers, and each handler builds a per-device function that it passes to
 * ProcessFlatedList. The colour and matrix handlers share ColorValue and MatrixValue, so whichever
 * value arrives later is blended with the last stored value of the other through the selected
 * blend mode. Changing the size resets the patched devices first, then rebuilds the device list
 * and clears the stored matrix, while MatrixHandlerTools builds a highlight test pattern for any
 * size.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Blending;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix
{
    using Color = System.Drawing.Color;

    public static class MatrixHandlerTools
    {
        /// <summary>
        /// Builds a test pattern for the given size and throws for non-positive sizes. A 1x1 matrix
        /// is plain white, while single-row and single-column sizes are delegated so that their two
        /// end cells differ.
        /// </summary>
        public static Kernel.PropertyType.Matrix GenerateMatrixHighlightValue(int rows, int columns, bool monochrome)
        {
            if (rows <= 0)
                throw new ArgumentOutOfRangeException("rows");
            if (columns <= 0)
                throw new ArgumentOutOfRangeException("columns");

            // 1x1-Matrix
            if (rows == 1 && columns == 1)
            {
                return Kernel.PropertyType.Matrix.FromColor(1, 1, Color.White);
            }
            // 1xN-Matrix
            else if (rows == 1)
            {
                return GenerateSingleRowMatrixValue(columns, monochrome);
            }
            // Nx1-Matrix
            else if (columns == 1)
            {
                return GenerateSingleColumnMatrixValue(rows, monochrome);
            }
            // MxN-Matrix
            else
            {
                // Starts all black and paints only the border (top row, the outer columns of the
                // inner rows, and the bottom row), so the interior stays black.
                Kernel.PropertyType.Matrix matrixValue = Kernel.PropertyType.Matrix.FromColor(rows, columns, Color.Black);
                // obere Reihe
                if (monochrome)
                {
                    // Monochrome marks the top row by lighting only even columns, while the bottom
                    // row is fully lit. For example, 5 columns give white at columns 0, 2 and 4 on
                    // top, so top and bottom differ without colour.
                    for (int col = 0; col < columns; col += 2)
                        matrixValue[0, col] = Color.White;
                    // Rows 0 and rows-1 are skipped because the top and bottom loops paint them,
                    // so with rows == 2 this loop does nothing.
                    for (int row = 1; row < rows - 1; row++)
                        matrixValue[row, columns - 1] = matrixValue[row, 0] = Color.White;
                    for (int col = 0; col < columns; col++)
                        matrixValue[rows - 1, col] = Color.White;
                }
                else
                {
                    // In colour mode the whole top row is green, against white sides and a white
                    // bottom row.
                    for (int col = 0; col < columns; col++)
                        matrixValue[0, col] = Color.Green;
                    for (int row = 1; row < rows - 1; row++)
                        matrixValue[row, columns - 1] = matrixValue[row, 0] = Color.White;
                    for (int col = 0; col < columns; col++)
                        matrixValue[rows - 1, col] = Color.White;
                }
                return matrixValue;
            }
        }

        /// <summary>
        /// columns is at least 2 here because the caller handles 1x1, so the first and last cells
        /// are distinct. They get different colours (gray/white or blue/red) and the middle stays
        /// black.
        /// </summary>
        private static Kernel.PropertyType.Matrix GenerateSingleRowMatrixValue(int columns, bool monochrome)
        {
            Kernel.PropertyType.Matrix matrixValue = Kernel.PropertyType.Matrix.FromColor(1, columns, Color.Black);
            if (monochrome)
            {
                matrixValue[0, 0] = Color.Gray;
                matrixValue[0, columns - 1] = Color.White;
            }
            else
            {
                matrixValue[0, 0] = Color.Blue;
                matrixValue[0, columns - 1] = Color.Red;
            }
            return matrixValue;
        }

        /// <summary>
        /// Column counterpart of the single-row case: rows is at least 2, and the first and last
        /// cells differ (gray/white or green/white).
        /// </summary>
        private static Kernel.PropertyType.Matrix GenerateSingleColumnMatrixValue(int rows, bool monochrome)
        {
            Kernel.PropertyType.Matrix matrixValue = Kernel.PropertyType.Matrix.FromColor(rows, 1, Color.Black);
            if (monochrome)
            {
                matrixValue[0, 0] = Color.Gray;
                matrixValue[rows - 1, 0] = Color.White;
            }
            else
            {
                matrixValue[0, 0] = Color.Green;
                matrixValue[rows - 1, 0] = Color.White;
            }
            return matrixValue;
        }
    }
    /// <summary>
    /// bildet generische Matrixpixel auf die benutzten Geräte ab.
    /// </summary>
    internal sealed class GenericMatrixHandlerNode : AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>
    {
        /// <summary>
        /// One logger shared by all instances, exposed to the base class through the Log override.
        /// </summary>
        static readonly ILumosLog log = LumosLogger.getInstance<GenericMatrixHandlerNode>();
        protected override ILumosLog Log { get { return log; } }

        /// <summary>
        /// Created lazily by PropHandleProperties on first access and reused afterwards.
        /// matrixProperty is also what SingleHandleProperty returns and what handleColorValue
        /// records its side-effect matrix on.
        /// </summary>
        MatrixProperty matrixProperty;
        DimmerProperty dimmerProperty;
        ColorProperty colorProperty;

        /// <summary>
        /// The size lives in Patching, so replacing Patching changes Rows and Columns too. The
        /// private setter ignores values below 1 and unchanged values. Otherwise it resets the
        /// patched devices before the change, then rebuilds the device list and clears MatrixValue
        /// after it.
        /// </summary>
        public int Rows
        {
            get { return this.Patching.Rows; }
            private set
            {
                if (value >= 1 && value != this.Rows)
                {
                    this.OnRowsChanging();
                    this.Patching.Rows = value;
                    this.OnRowsChanged();
                }
            }
        }

        /// <summary>
        /// Same rules and call order as Rows, applied to the column count.
        /// </summary>
        public int Columns
        {
            get { return this.Patching.Columns; }
            private set
            {
                if (value >= 1 && value != this.Columns)
                {
                    this.OnColumnsChanging();
                    this.Patching.Columns = value;
                    this.OnColumnsChanged();
                }
            }
        }

        string blendMode;
        /// <summary>
        /// Stores the name as given and resolves it to blendDelegate. A null name, or one the
        /// BlendingManager does not know, leaves blendDelegate null, and that null is what
        /// Matrix.Merge then receives.
        /// </summary>
        public string BlendMode
        {
            get { return blendMode; }
            set
            {
                blendMode = value;
                if (blendMode != null)
                {
                    IBlendMode newBlend = BlendingManager.getInstance().getBlendModeInstance(blendMode);
                    if (newBlend != null)
                        blendDelegate = newBlend.doBlend;
                    else
                        blendDelegate = null;
                }
                else
                    blendDelegate = null;
            }
        }

        /// <summary>
        /// Registered blend modes plus the current name, deduplicated. The current value is
        /// therefore always listed, even if it is not registered, and setPropParameter accepts it
        /// again.
        /// </summary>
        public string[] AvailableBlendModes { get => BlendingManager.getInstance().BlendModes.Append(BlendMode).Distinct().ToArray(); }

        Func<byte, byte, byte> blendDelegate;
        /// <summary>
        /// Last matrix received by handleMatrixValue, stored without the colour merged in. It is
        /// null until the first matrix arrives or the size changes, which replaces it with an empty
        /// Rows x Columns matrix.
        /// </summary>
        Kernel.PropertyType.Matrix MatrixValue { get; set; }
        Kernel.PropertyType.LumosColor _colorValue;
        /// <summary>
        /// Last colour from handleColorValue. While it is null, handleMatrixValue passes matrices
        /// through without blending.
        /// </summary>
        Kernel.PropertyType.LumosColor ColorValue
        {
            get { return _colorValue; }
            set
            {
                _colorValue = value;
                OnColorValueChanged();
            }
        }
        /// <summary>
        /// Called on every ColorValue assignment, but its body is empty.
        /// </summary>
        void OnColorValueChanged()
        { }

        #region Konstruktion

        /// <summary>
        /// Starts with a 4x4 patching and the manager's default blend mode, and setting BlendMode
        /// here also resolves blendDelegate.
        /// </summary>
        private GenericMatrixHandlerNode() : base(new MatrixPatching(4, 4))
        {
            this.BlendMode = BlendingManager.DEFAULT_Blend_Mode;
        }

        #endregion

        #region Property-Eigenschaften

        /// <summary>
        /// Runs before Patching.Rows changes, so the reset values go to the devices patched under
        /// the old size.
        /// </summary>
        void OnRowsChanging()
        {
            ResetPatchedDevices();
        }

        /// <summary>
        /// After the change, rebuilds the device list for the new size and drops the stored matrix,
        /// whose bounds no longer match.
        /// </summary>
        void OnRowsChanged()
        {
            RecreateFlattedList();
            ResetMatrixValue();
        }

        /// <summary>
        /// Same ordering as for rows: reset the devices while the old column count is still in
        /// place.
        /// </summary>
        void OnColumnsChanging()
        {
            ResetPatchedDevices();
        }

        /// <summary>
        /// Rebuilds the list and clears the stored matrix once the new column count is set.
        /// </summary>
        void OnColumnsChanged()
        {
            RecreateFlattedList();
            ResetMatrixValue();
        }

        #endregion

        #region Patching-Eigenschaften

        protected override string GetDeviceIDFromPatch(MatrixPatch patch)
        {
            return patch.DeviceID;
        }

        /// <summary>
        /// Filters patched devices: every device needs a colour property, and matrix patches also
        /// need a matrix property and a positive size. A matrix device missing its colour property
        /// is logged as a warning, and every other rejection as an error.
        /// </summary>
        protected override bool UsePatchedDevice(AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>.PatchedDeviceBag bag)
        {
            MatrixPatch patch = bag.Patch;
            if (bag.ColorProperty == null)
            {
                if (patch.Type == EPatchType.Matrix)
                    log.Warn("Matrix Device with ID {0} doesn't provide Color Property! It is removed from Patching list!", patch.DeviceID);
                else
                    log.Error("Device with ID {0} doesn't provide Color Property! It is removed from Patching list!", patch.DeviceID);
                return false;
            }
            else if (bag.MatrixProperty == null && patch.Type == EPatchType.Matrix)
            {
                log.Error("Device with ID {0} doesn't provide Matrix Property! It is removed from Patching list!", patch.DeviceID);
                return false;
            }
            else if ((bag.Rows <= 0 || bag.Columns <= 0) && patch.Type == EPatchType.Matrix)
            {
                log.Error("Device with ID {0} has 0-Size: {1}/{2}! It is removed from Patching list!", patch.DeviceID, bag.Rows, bag.Columns);
                return false;
            }
            return true;
        }

        protected override Func<AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>.PatchedDeviceBag, Tuple<IDeviceProperty, object>[]> GetResetPatchedDevicesFunc() => (bag) =>
        {
            // Four slots match the four optional properties, and absent properties leave trailing
            // null entries. The reset state is white colour, an empty matrix of the device's own
            // size for matrix patches, dimmer 0 and shutter closed.
            Tuple<IDeviceProperty, object>[] pair = new Tuple<IDeviceProperty, object>[4];
            int i = 0;
            if (bag.ColorProperty != null)
                pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.ColorProperty, Kernel.PropertyType.LumosColor.White);

            if (bag.MatrixProperty != null && bag.Patch.Type == EPatchType.Matrix)
            {
                var matrix = Kernel.PropertyType.Matrix.FromBounds(bag.Rows, bag.Columns);
                matrix.Empty = true;
                pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.MatrixProperty, matrix);
            }

            if (bag.DimmerProperty != null)
                pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.DimmerProperty, 0.0d);

            if (bag.ShutterProperty != null)
                pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.ShutterProperty, LumosBoolean.FALSE);

            return pair;
        };

        private void ResetMatrixValue()
        {
            this.MatrixValue = Kernel.PropertyType.Matrix.FromBounds(this.Rows, this.Columns);
            this.MatrixValue.Empty = true;
        }

        #endregion

        #region Property-Handling

        /// <summary>
        /// Chooses the handler by property type and returns null for any other property.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is MatrixProperty)
                return handleMatrixValue;
            if (prop is DimmerProperty)
                return this.handleDimmerValue;
            if (prop is ColorProperty)
                return this.handleColorValue;
            return null;
        }

        private const string PARA_CONTROL_SHUTTER = "Control Shutter";

        /// <summary>
        /// Accepts only double values and returns false otherwise. It forwards the dimmer to each
        /// device that has one, opens or closes shutters when ControlShutter is on, records the
        /// value in the context and stores it in DimmerValue.
        /// </summary>
        private bool handleDimmerValue(HALHandleContext ctx)
        {
            if (!(ctx.Value is double))
                return false;

            double dim = (double)ctx.Value;

            var getProperties = new Func<AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>.PatchedDeviceBag, Tuple<IDeviceProperty, object>[]>((bag) =>
            {
                // Two slots, one for the dimmer and one for the shutter, with unused slots left
                // null.
                Tuple<IDeviceProperty, object>[] pair = new Tuple<IDeviceProperty, object>[2];
                int i = 0;
                if (bag.DimmerProperty != null)
                    pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.DimmerProperty, dim);
                if (this.ControlShutter && bag.ShutterProperty != null)
                {
                    /* Hier muss verhindert werden, dass wenn die Helligkeit per Matrix definiert wird,
                     * das Gerät die Shutter früh schließt. Deshalb wird zwischen den beiden Fällen
                     * unterscheiden, dass bei Matrix der metrische Toleranzbereich größer ist als bei
                     * Dimmer.
                     */
                    int deviation = bag.DimmerProperty == null ? 50 : 1;
                    // For example, dim 30 closes the shutter on a device without a dimmer (30 <
                    // 50) but opens it on a device with one (30 >= 1), and dim 0.5 closes both.
                    var newValue = (Kernel.PropertyType.LumosBoolean)((double)dim >= deviation);
                    // Compared with the shutter's current value, so a shutter entry is added only
                    // when its open/closed state actually changes.
                    var prevValue = bag.ShutterProperty.CurrentValue.Value;

                    if (!object.Equals(prevValue, newValue))
                        pair[i++] = Tuple.Create<IDeviceProperty, object>(bag.ShutterProperty, newValue);
                }
                return pair;
            });
            ProcessFlatedList(getProperties, ctx);

            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, dim, HandlerName, getDependencies()));
            this.DimmerValue = dim;
            return true;
        }

        /// <summary>
        /// Accepts only LumosColor values and returns false otherwise. Matrix devices take the
        /// colour directly through their own colour property, so the per-device function below
        /// skips every non-matrix patch, and single pixels get the colour through the matrix path
        /// further down.
        /// </summary>
        private bool handleColorValue(HALHandleContext ctx)
        {
            var value = ctx.Value as Kernel.PropertyType.LumosColor;
            if (value == null)
                return false;

            this.ColorValue = value;

            var getProperties = new Func<AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>.PatchedDeviceBag, Tuple<IDeviceProperty, object>[]>((bag) =>
            {
                if (bag.Patch.Type != EPatchType.Matrix)
                    return null;
                Tuple<IDeviceProperty, object>[] pair = null;
                if (bag.ColorProperty != null)
                    pair = new Tuple<IDeviceProperty, object>[] { Tuple.Create<IDeviceProperty, object>(bag.ColorProperty, value) };
                return pair;
            });
            ProcessFlatedList(getProperties, ctx);

            // Black counts as empty. With no stored matrix yet, the colour fills a full-size
            // matrix that is flagged Empty when the colour is black; otherwise the colour is
            // blended into the stored matrix through blendDelegate.
            var m = (this.ColorValue ?? LumosColor.Black).ColorValue;
            bool empty = ColorTools.ColorsEqual(m, Color.Black);
            Kernel.PropertyType.Matrix matrix;
            if (this.MatrixValue == null)
            {
                var temp = Kernel.PropertyType.Matrix.FromColor(this.Rows, this.Columns, m);
                temp.Empty = empty;
                matrix = temp;
            }
            else
            {
                matrix = Kernel.PropertyType.Matrix.Merge(m, this.MatrixValue, blendDelegate);
            }

            // Passing null as the patched-matrix argument means only single-pixel devices take
            // cells from this matrix, since matrix devices already received the plain colour
            // above.
            handleMatrixValue(matrix, null, ctx);
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, value, HandlerName, getDependencies()));

            // Creates a nested context for the node's matrix property marked as a side effect, and
            // records the merged matrix for that property as well.
            var ctx_m = ctx.CreateNestedContext(this.matrixProperty, matrix, null, this.HandlerName);
            ctx_m.IsSideEffect = true;
            ctx.AddHandleBag(new PropertyValueHandleBag(this.matrixProperty, matrix, HandlerName, getDependencies()));

            return true;
        }

        /// <summary>
        /// Accepts only MatrixType values and returns false otherwise. A matrix larger than the
        /// configured size in either dimension is cut to its top-left Rows x Columns part.
        /// </summary>
        private bool handleMatrixValue(HALHandleContext ctx)
        {
            MatrixType mt = ctx.PropertyValue.Type as MatrixType;
            if (mt == null)
                return false;

            var matrix = mt.MatrixValue;
            if (this.Columns < mt.Columns || this.Rows < mt.Rows)
                matrix = matrix.Submatrix(0, 0, this.Rows, this.Columns);

            /* 
             * Merge Colors with Matrix
             * But the Matrix for the patched Matrixes should be the original value
             */
            var matrixWithColors = matrix;
            // Single pixels and the recorded value get the colour-blended matrix. Matrix devices
            // get the unblended one, because their colour property already carries the colour.
            if (this.ColorValue != null)
                matrixWithColors = Kernel.PropertyType.Matrix.Merge(this.ColorValue.ColorValue, matrix, this.blendDelegate);

            handleMatrixValue(matrixWithColors, matrix, ctx);

            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, matrixWithColors, HandlerName, getDependencies()));

            // Stored unblended, so a later colour change is blended into the plain matrix rather
            // than into one that already contains the previous colour.
            this.MatrixValue = matrix;
            return true;
        }

        /// <summary>
        /// Shared by both handlers: m feeds single-pixel devices, and matrixForPatchedMatrixes
        /// feeds matrix devices or skips them when null.
        /// </summary>
        private void handleMatrixValue(Kernel.PropertyType.Matrix m, Kernel.PropertyType.Matrix matrixForPatchedMatrixes, HALHandleContext ctx)
        {
            var getProperties = new Func<AbstractPatchedDevicesHandlerNode<MatrixPatching, MatrixPatch>.PatchedDeviceBag,
                    Tuple<IDeviceProperty, object>[]>((bag) =>
                    {
                        // For a non-empty matrix, any patch reaching past its edge gets nothing;
                        // with 4 columns, a region whose Right is 5 is skipped. Empty matrices
                        // bypass this bounds check.
                        if (!m.Empty)
                        {
                            if (bag.Patch.Region.Right > m.Columns || bag.Patch.Region.Bottom > m.Rows)
                                return null;
                        }

                        if (bag.Patch.Type == EPatchType.SinglePixel && bag.ColorProperty != null)
                        {
                            // The indexer takes the row first, so Region.Y selects the row and
                            // Region.X the column.
                            var value = (Kernel.PropertyType.LumosColor)m[bag.Patch.Region.Y, bag.Patch.Region.X];
                            return new Tuple<IDeviceProperty, object>[] { Tuple.Create<IDeviceProperty, object>(bag.ColorProperty, value) };
                        }
                        else if (bag.Patch.Type == EPatchType.Matrix && matrixForPatchedMatrixes != null && bag.MatrixProperty != null)
                        {
                            // Cut at the region's top-left corner with the device's own size. For
                            // example, Y 1, X 2 and a 2x3 device take rows 1 to 2 and columns 2 to
                            // 4.
                            var value = matrixForPatchedMatrixes
                                .Submatrix(bag.Patch.Region.Y, bag.Patch.Region.X, bag.Rows, bag.Columns);
                            return new Tuple<IDeviceProperty, object>[] { Tuple.Create<IDeviceProperty, object>(bag.MatrixProperty, value) };
                        }
                        return null;
                    });
            ProcessFlatedList(getProperties, ctx);
        }
        #endregion

        #region PropHandling

        const string PARA_ROWS = "Rows", PARA_COLUMNS = "Columns", PARA_PATCHING = "Patching";
        /// <summary>
        /// Creates the three handled properties on first access, bound to ParentBeam, and builds a
        /// new list on every call with the same dependencies for each property.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (this.matrixProperty == null)
                {
                    this.matrixProperty = new MatrixProperty(this.ParentBeam);
                }
                if (this.dimmerProperty == null)
                {
                    this.dimmerProperty = new DimmerProperty(this.ParentBeam);
                }
                if (this.colorProperty == null)
                {
                    this.colorProperty = new ColorProperty(this.ParentBeam, 0, true, false, false);
                }
                return new List<PropertyDependencyBag>() {
                    new PropertyDependencyBag (this.matrixProperty, getDependencies ()),
                    new PropertyDependencyBag (this.dimmerProperty, getDependencies ()),
                    new PropertyDependencyBag (this.colorProperty, getDependencies ())
                };
            }
        }

        /// <summary>
        /// The matrix type follows the current size, the dimmer is a double from 0 to 100, and the
        /// colour starts black.
        /// </summary>
        protected override Kernel.PropertyType.IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is MatrixProperty)
                return new MatrixType(this.Rows, this.Columns);
            if (prop is DimmerProperty)
                return new IntensityType<double>(0, 100.0, null);
            if (prop is ColorProperty)
                return new ColorType()
                {
                    ColorValue = Kernel.PropertyType.LumosColor.Black
                };
            return null;
        }

        /// <summary>
        /// Extends the base list, or a new list if the base returns null. The matrix property
        /// exposes size, patching and blend mode, and the colour property exposes the shutter
        /// switch.
        /// </summary>
        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            List<DevicePropertyParameter> l = base.getPropParameters(prop) ?? new List<DevicePropertyParameter>();
            if (prop is MatrixProperty)
            {
                l.Add(new DevicePropertyParameter(PARA_ROWS, typeof(int), LumosLIB.Kernel.EGenericParameterOptions.STANDARD_NUMERIC_FIELD));
                l.Add(new DevicePropertyParameter(PARA_COLUMNS, typeof(int), LumosLIB.Kernel.EGenericParameterOptions.STANDARD_NUMERIC_FIELD));
                l.Add(new DevicePropertyParameter(PARA_PATCHING, typeof(MatrixPatching), LumosLIB.Kernel.EGenericParameterOptions.UI_EDITONLY));
                l.Add(new DevicePropertyParameter("Blend-Mode", typeof(string), LumosLIB.Kernel.EGenericParameterOptions.EXPLICIT_LISTOFVALUES, AvailableBlendModes));
            }
            if (prop is ColorProperty)
            {
                l.Add(new DevicePropertyParameter(PARA_CONTROL_SHUTTER, typeof(bool)));
            }
            return l;
        }

        /// <summary>
        /// Names not matched here, including unknown names on these two properties, fall through to
        /// the base class.
        /// </summary>
        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            if (prop is MatrixProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_ROWS:
                        return this.Rows;
                    case PARA_COLUMNS:
                        return this.Columns;
                    case PARA_PATCHING:
                        return this.Patching;
                    case "Blend-Mode":
                        return this.BlendMode;
                }
            }
            if (prop is ColorProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_CONTROL_SHUTTER:
                        return this.ControlShutter;
                }
            }
            return base.getPropParameter(parameter, prop);
        }

        /// <summary>
        /// Returns true when a value was applied, false when it was rejected, and otherwise defers
        /// to the base class. Rows and Columns return false for non-int values, for values below 1
        /// and for the current size.
        /// </summary>
        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is MatrixProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_ROWS:
                        if (value is int && (int)value >= 1 && (int)value != this.Rows)
                        {
                            this.Rows = (int)value;
                            return true;
                        }
                        return false;
                    case PARA_COLUMNS:
                        if (value is int && (int)value >= 1 && (int)value != this.Columns)
                        {
                            this.Columns = (int)value;
                            return true;
                        }
                        return false;
                    case PARA_PATCHING:
                        if (value is MatrixPatching)
                        {
                            MatrixPatching patching = (MatrixPatching)value;
                            // Rows and Columns are read from Patching, so assigning a new object
                            // also sets the size.
                            this.Patching = patching;
                            return true;
                        }
                        return false;
                    case "Blend-Mode":
                        // Only names listed in AvailableBlendModes are accepted, and that list
                        // includes the current name.
                        if (AvailableBlendModes.Contains(value.ToString()))
                        {
                            this.BlendMode = value.ToString();
                            return true;
                        }
                        return false;
                }
            }
            if (prop is ColorProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_CONTROL_SHUTTER:
                        if (value is bool)
                        {
                            this.ControlShutter = (bool)value;
                            return true;
                        }
                        return false;
                }
            }
            return base.setPropParameter(parameter, value, prop);
        }

        /// <summary>
        /// The dimmer highlights at full 100, and the matrix gets the coloured test pattern at the
        /// current size.
        /// </summary>
        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is DimmerProperty)
                return 100.0;
            if (prop is MatrixProperty)
            {
                return MatrixHandlerTools.GenerateMatrixHighlightValue(this.Rows, this.Columns, false);
            }
            return base.getPropHighlightValue(prop);
        }

        /// <summary>
        /// Null until PropHandleProperties has created the properties.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty
        {
            get { return matrixProperty; }
        }

        /// <summary>
        /// Every handle bag in this class uses this single empty dependency.
        /// </summary>
        protected override IEnumerable<string> getDependencies()
        {
            yield return "";
        }
        #endregion
    }
}
