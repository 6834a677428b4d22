/*
 * Drives a pixel matrix fixture from three properties: a matrix image, a dimmer level and a single
 * color. Each of them re-renders the whole grid through handleMatrixAndDimmerAndColorValue.
 * parseXmlNode must run first: it reads the grid size and picks one of two modes. With a
 * non-negative DMXOffset the node writes DMX channels itself from a per-pixel offset table;
 * otherwise it forwards each pixel to nested RGB or intensity handler nodes. The incoming matrix
 * is resized to the grid, wrapped in rotate and mirror decorators, and merged with the stored
 * color through the selected blend mode. Preheat, limit, curve, mirroring, rotation, white mixing
 * and blend mode are parameters of the matrix property, and several of them replay the last handle
 * context so the output updates at once.
 */
using log4net;
using LumosLIB.Kernel;
using LumosLIB.Kernel.HAL.Matrix;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Color;
using org.symefen.lumos.Kernel.HAL.Handler.Matrix.Decorator;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Blending;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using DMXLIB;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix
{
	using Color = System.Drawing.Color;
	using Matrix = org.symefen.lumos.Kernel.PropertyType.Matrix;

	// This Node handles Matrices
	internal sealed class MatrixHandlerNode : AbstractDMXHandlerNode
{
	/// <summary>
	/// Parameter names offered on the matrix property, and also looked up by name on each nested
	/// intensity node when values are forwarded.
	/// </summary>
	private const String PREHEAT_PARA = "Preheat";
	private const String LIMIT_PARA = "Limit";
	private const String DIMMING_CURVES_PARA = "Dimming Curves";
		
	private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance<MatrixHandlerNode>();
		
	/// <summary>
	/// Dependency keys claimed by this node. In direct mode they are DMX channel numbers as
	/// strings; in nested mode they are the union of the nested nodes' keys. They are rebuilt at
	/// the end of parseXmlNode.
	/// </summary>
	private readonly HashSet<String> dependencies = new HashSet<String>();
		
		
	/// <summary>
	/// Nested color pixels keyed by Point(column, row); filled only in nested non-monochrome mode.
	/// </summary>
	private readonly Dictionary<System.Drawing.Point, RGBColorHandlerNode> _rgbNodes = new Dictionary<Point, RGBColorHandlerNode>();
	private org.symefen.lumos.Kernel.DeviceProperties.MatrixProperty matrixProperty;
		
	/// <summary>
	/// Nested intensity pixels keyed by Point(column, row); filled only in nested monochrome mode.
	/// </summary>
	private readonly Dictionary<System.Drawing.Point, IntensityHandlerNode> _intensityNodes = new Dictionary<Point, IntensityHandlerNode>();
	private org.symefen.lumos.Kernel.DeviceProperties.DimmerProperty dimmerProperty;
		
	/// <summary>
	/// First DMX channel of each pixel in direct mode. For color pixels red is here, green and blue
	/// follow, and white sits WhiteOffset channels after it.
	/// </summary>
	private readonly Dictionary<System.Drawing.Point, int> _dmxOffsets = new Dictionary<Point, int>();
	private org.symefen.lumos.Kernel.DeviceProperties.ColorProperty colorProperty;
		
	/// <summary>
	/// Converts RGB to RGBW in direct mode; RGBWLogicHandling keeps its Mode in step with the
	/// nested RGB nodes.
	/// </summary>
	private readonly RGBWLogic _logic = new RGBWLogic();
		
	/// <summary>
	/// Preheat and limit are percentages (0–100) handed to IntensityTools together with the dimming
	/// curve; only monochrome output uses them.
	/// </summary>
	private double preheat = 0;
	private double limit = 100;
	private IFadeCurve dimmingCurve = CurveManager.getInstance().getFadeCurveInstance(CurveManager.DEFAULT_FADE_CURVE);

	private bool _mirrorVertical;
	private bool _mirrorHorizontal;
	/// <summary>
	/// Number of clockwise quarter turns; setPropParameter sets it to 0–3.
	/// </summary>
	private int _rotateQuarter;

	private String blendMode;
	/// <summary>
	/// Resolved from blendMode. It stays null when the name is not a registered blend mode, and is
	/// handed to Matrix.Merge as it is.
	/// </summary>
	private Func<byte, byte, byte> blendDelegate;

		
	private MatrixHandlerNode()
 {
     // Full brightness until a dimmer value arrives; -1 marks "no white channel" until
     // parseXmlNode reads whiteoffset.
     DimmerValue = 1.0;
     WhiteOffset = -1;
     // The default curve must resolve, because the monochrome path passes it to IntensityTools on
     // every render.
     if (DimmingCurve == null) throw new InvalidOperationException("Fade curve is null!");
     BlendMode = BlendingManager.DEFAULT_Blend_Mode;
 }


	private double Preheat
	{
		get
		{
			return preheat;
		}
		set
		{
			preheat = value;

			// In direct mode the value is applied during rendering, so the last context is
			// replayed. In nested mode the intensity nodes do the dimming, so each one gets the
			// value through its own parameter of the same name, if it has one.
			if(DMXOffset >= 0)
			{
				HALHandleContext lastHandleContext = getLastHandleContext();
				if(lastHandleContext != null) handleMatrixAndDimmerAndColorValue(lastHandleContext);
			}
			else
			{
				foreach (var intensityNode in _intensityNodes.Values)
				{
					DevicePropertyParameter para = intensityNode.getParameters(intensityNode.DimmerProperty).WithName(PREHEAT_PARA);
					if (para != null) intensityNode.setParameter(para, preheat, intensityNode.DimmerProperty);
				}
			}
		}
	}
	/// <summary>
	/// Same replay-or-forward rule as Preheat, applied to the limit.
	/// </summary>
	private double Limit
	{
		get
		{
			return limit;
		}
		set
		{
			limit = value;

			if(DMXOffset >= 0)
			{
				HALHandleContext lastHandleContext = getLastHandleContext();
				if(lastHandleContext != null) handleMatrixAndDimmerAndColorValue(lastHandleContext);
			}
			else
			{
				foreach (var intensityNode in _intensityNodes.Values)
				{
					DevicePropertyParameter para = intensityNode.getParameters(intensityNode.DimmerProperty).WithName(LIMIT_PARA);
					if (para != null) intensityNode.setParameter(para, limit, intensityNode.DimmerProperty);
				}
			}
		}
	}
	/// <summary>
	/// Same replay-or-forward rule as Preheat, applied to the dimming curve.
	/// </summary>
	private IFadeCurve DimmingCurve
	{
		get
		{
			return dimmingCurve;
		}
		set
		{
			dimmingCurve = value;

			if(DMXOffset >= 0)
			{
				HALHandleContext lastHandleContext = getLastHandleContext();
				if(lastHandleContext != null) handleMatrixAndDimmerAndColorValue(lastHandleContext);
			}
			else
			{
				foreach (var intensityNode in _intensityNodes.Values)
				{
					DevicePropertyParameter para = intensityNode.getParameters(intensityNode.DimmerProperty).WithName(DIMMING_CURVES_PARA);
					if (para != null) intensityNode.setParameter(para, dimmingCurve, intensityNode.DimmerProperty);
				}
			}
		}
	}



	/// <summary>
	/// Grid size from the rows and columns attributes. Points always use X for the column and Y for
	/// the row, while matrices are indexed [row, column].
	/// </summary>
	public int Rows { get; private set; }
	public int Columns { get; private set; }
	public bool Monochrome { get; private set; }
	public bool HasTrueWhite { get; private set; }
	/// <summary>
	/// Channel distance from a pixel's red channel to its white channel, or -1 when there is none;
	/// in direct mode HasTrueWhite follows from it.
	/// </summary>
	private int WhiteOffset { get; set; }

	/// <summary>
	/// Dimmer as a factor from 0 to 1, multiplied into every output value.
	/// </summary>
	public double DimmerValue { get; private set; }

	public bool MirrorVertical
	{
		get { return _mirrorVertical; }
		private set
		{
			// An unchanged value returns early, so the decorator stack is not rebuilt and replayed
			// for nothing.
			if (_mirrorVertical == value) return;
			_mirrorVertical = value;
			ReprocessMatrixOnWrapperChanged(); // refresh
		}
	}

	public bool MirrorHorizontal
	{
		get { return _mirrorHorizontal; }
		private set
		{
			if (_mirrorHorizontal == value) return;
			_mirrorHorizontal = value;
			ReprocessMatrixOnWrapperChanged(); // refresh
		}
	}

	public int RotateQuarter
	{
		get { return _rotateQuarter; }
		private set
		{
			if (_rotateQuarter == value) return;
			_rotateQuarter = value;
			ReprocessMatrixOnWrapperChanged(); // refresh
		}
	}

	public String BlendMode
	{
		get { return blendMode; }
		set
		{
			blendMode = value.ToString();

			// Looks up the blend implementation by name; an unknown name leaves blendDelegate
			// null.
			if (blendMode != null)
			{
				IBlendMode blendModeInst = BlendingManager.getInstance().getBlendModeInstance(blendMode);
				if (blendModeInst != null) blendDelegate = blendModeInst.doBlend;
				else blendDelegate = null;
			}
			else blendDelegate = null;
		}
	}

	public String[] AvailableBlendModes
	{
		// The current mode is appended so it is always listed, even when the manager does not know
		// it; Distinct drops the duplicate when it is already there.
		get { return BlendingManager.getInstance().BlendModes.Append(BlendMode).Distinct().ToArray(); }
	}

	/// <summary>
	/// Last color received. It is null until a color value arrives, and black is used in its place.
	/// </summary>
	private LumosColor ColorValue
	{
		get;
		set;
	}

	/// <summary>
	/// Last incoming matrix after resizing and wrapping in the mirror and rotate decorators; null
	/// until a matrix value arrives.
	/// </summary>
	private IMatrix MatrixValue
	{
		get;
		set;
	}

	private ERGBWLogicHandling RGBWLogicHandling
	{
		get
		{
			return _logic.Mode;
		}
		set
		{
			_logic.Mode = value;
			// Nested RGB nodes do their own white mixing, so the mode is pushed to each of them as
			// well as to the local logic.
			_rgbNodes.Values.ForEach(node => node.RGBWLogic.Mode = value);
		}
	}

		
	/// <summary>
	/// Rebuilds the decorator stack from the unwrapped matrix after a mirror or rotation change,
	/// then re-renders with the last context. Nothing happens before the first render and the first
	/// matrix value; the new settings then take effect when the next matrix is wrapped.
	/// </summary>
	private void ReprocessMatrixOnWrapperChanged()
	{
		HALHandleContext lastHandleContext = getLastHandleContext();
		if (lastHandleContext != null && this.MatrixValue != null)
		{
			// we need to recreate the wrapper stack :/
			MatrixValue = WrapMatrix(MatrixValue.Unwrap());
			handleMatrixAndDimmerAndColorValue(lastHandleContext);
		}
	}

	/// <summary>
	/// Reads grid size, color mode, white offset and pixel order, then builds either the DMX offset
	/// table or the point-to-node maps, and finally the dependency set. DMXOffset is only consulted
	/// after base.parseXmlNode has run.
	/// </summary>
	public override void parseXmlNode(XmlNode ddfnode)
	{
		// Rows
		int? rowAttr = ConvertAndThrow("rows", ddfnode, 0, Int32.MaxValue);
		// A missing attribute is an error; the accepted range is the one passed to
		// ConvertAndThrow.
		if (rowAttr.HasValue) Rows = rowAttr.Value;
		else throw XmlParseExceptionFactory.MissingAttribute("rows", ddfnode);

		// Columns
		rowAttr = ConvertAndThrow("columns", ddfnode, 0, Int32.MaxValue);
		if (rowAttr.HasValue) Columns = rowAttr.Value;
		else throw XmlParseExceptionFactory.MissingAttribute("columns", ddfnode);

		// Mirroring and Rotation is configured via parameters

		// Monochrome
		base.parseXmlNode(ddfnode);
		Monochrome = "true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("monochrome")) || "true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("monocrome")); // the later is not a typo, but some backwards compatibility!

		// true white
		int? itsAnInt = ConvertAndThrow("whiteoffset", ddfnode, 3, LumosDMXConstants.UNIVERSE_SIZE - 1);
		int amountOfPixel = Rows * Columns; // check constraints
		// Channels needed: one per pixel for monochrome, otherwise whiteoffset + 1 per pixel, or 3
		// without whiteoffset (2 + 1). For example, 4×4 pixels with whiteoffset 3 need 16 × 4 = 64
		// channels, and the block starting at DMXOffset must end below MAX_DMX_OUT_CHANNEL.
		int amountOfDataToRead = Monochrome ? amountOfPixel : amountOfPixel * ((itsAnInt ?? 2) + 1);
		if (DMXOffset + amountOfDataToRead >= LumosConstants.MAX_DMX_OUT_CHANNEL) throw new XmlParseException(Translatable._("Amount of Pixel defined by \"columns\" and \"rows\" Attribute in Node \"{0}\" invalid", ddfnode.Name), ddfnode);
			
		// calculate Order
		int orderType;
		String orderElmVal;
		if (DMXOffset >= 0)
		{
			orderElmVal = ddfnode.GetAttributeIgnoreCase("ordertype");
			// A non-numeric or absent ordertype falls back to 3 when rowsfirst is true, else to 1.
			// The warning is logged only when an unusable value was actually given.
			if (!orderElmVal.TryConvertToInt32(out orderType))
			{
				if ("true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("rowsfirst"))) orderType = 3;
				else orderType = 1;
				if (orderElmVal != null)
				{
					log.Warn("Invalid ordertype configured: {0}. Fallback to default = {1}", orderElmVal, orderType);
				}
			}
			// Only order types 1 to 4 are accepted; anything else becomes 1.
			if (orderType < 1 || orderType > 4)
			{
				log.Warn("Invalid ordertype configured: {0}. Fallback to default = 1", orderType);
				orderType = 1;
			}

			// generate ordering
			WhiteOffset = itsAnInt ?? -1;
			HasTrueWhite = WhiteOffset >= 0;
					
			IEnumerable<Point> pointEnumerator = MatrixPointEnumerableFactory.CreateEnumerable(orderType, Columns, Rows);
			int dmxoffset = this.DMXOffset;
			// Assigns consecutive channel blocks in the configured pixel order. For example,
			// DMXOffset 10 with whiteoffset 3 gives the first pixel 10 (R 10, G 11, B 12, W 13)
			// and the next one 14; the stride is 3 without white and 1 for monochrome.
			foreach (Point point in pointEnumerator)
			{
				_dmxOffsets[point] = dmxoffset;
						
				if (!Monochrome)
				{
					if (HasTrueWhite) dmxoffset += WhiteOffset + 1;
					else dmxoffset += 3;
				}
				else dmxoffset++;
			}
		}
		// init nodes
		else
		{
			// Nested mode needs exactly one nested handler of the matching type per pixel.
			int nestedAmoutOfHandlers = Monochrome ? NestedHandlers.OfType<IntensityHandlerNode>().Count() : NestedHandlers.OfType<RGBColorHandlerNode>().Count();
			if (nestedAmoutOfHandlers != amountOfPixel) throw new XmlParseException(Translatable._("Not all Pixels have been defined. {0}/{1} are defined", nestedAmoutOfHandlers, amountOfPixel), ddfnode);

			if (!Monochrome)
			{
				// create references
				using (var enumerator = NestedHandlers.OfType<RGBColorHandlerNode>().GetEnumerator())
				{
					// Handlers are assigned in document order, row by row, so the first Columns
					// handlers form row 0. The count check above guarantees a handler for every
					// pixel visited, and each handler's Tag is set to its point.
					enumerator.MoveNext();
					for (int i = 0; i < Rows; i++)
					{
						for (int j = 0; j < Columns; j++)
						{
							Point point = new Point(j, i);
							_rgbNodes[point] = enumerator.Current;
							enumerator.Current.Tag = point;
							enumerator.MoveNext();
						}
					}
				}

				// check if anyone has white
				HasTrueWhite = _rgbNodes.Values.Any(node => node.HasTrueWhite);
			}
			else
			{
				// create references
				using (var enumerator = NestedHandlers.OfType<IntensityHandlerNode>().GetEnumerator())
				{
					enumerator.MoveNext();
					for (int i = 0; i < Rows; i++)
					{
						for (int j = 0; j < Columns; j++)
						{
							Point point = new Point(j, i);
							_intensityNodes[point] = enumerator.Current;
							enumerator.Current.Tag = point;
							enumerator.MoveNext();
						}
					}
				}
			}
		}

		// Setup Dependencies
		dependencies.Clear();
		if (DMXOffset >= 0)
		{
			if (Monochrome)
			{
				dependencies.AddRange(_dmxOffsets.Values.Select(c => c.ToString()));
			}
			else
			{
				// Each color pixel claims its red, green and blue channels, plus c + WhiteOffset
				// when white is present.
				dependencies.AddRange(_dmxOffsets.Values.SelectMany(c => HasTrueWhite ? new int[] { c, c + 1, c + 2, c + WhiteOffset } : new int[] { c, c + 1, c + 2 }).Select(c => c.ToString()));
			}
		}
		else
		{
			// In nested mode the nested nodes own the actual channels. Their keys are gathered
			// here so setDependencyOwnerHook can pass ownership on.
			dependencies.AddRange(_rgbNodes.Values.SelectMany(c => c.Dependencies));
			dependencies.AddRange(_intensityNodes.Values.SelectMany(c => c.Dependencies));
		}
	}


	/// <summary>
	/// Routes each property to its handler. All three end in the same render, so the latest matrix,
	/// dimmer and color are always combined.
	/// </summary>
	protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
	{
		if (prop is MatrixProperty) return new PropertyHandlerWorker(handleMatrixValue);
		if (prop is DimmerProperty) return new PropertyHandlerWorker(handleDimmerValue);
		if (prop is ColorProperty) return new PropertyHandlerWorker(handleColorValue);
		return null;
	}


	private bool handleMatrixValue(HALHandleContext ctx)
	{
		MatrixType mt = ctx.PropertyValue.Type as MatrixType;
		if (mt != null)
		{
			Matrix prepared = mt.MatrixValue;
			// A matrix of a different size is converted to this grid's Rows × Columns before it is
			// wrapped.
			if (Columns != prepared.Columns || Rows != prepared.Rows) prepared = org.symefen.lumos.Kernel.PropertyType.Matrix.FromMatrix(Rows, Columns, prepared);
			MatrixValue = WrapMatrix(prepared);
			Matrix hk = handleMatrixAndDimmerAndColorValue(ctx);
			// The reported value is the merged frame before dimming, not the raw input.
			ctx.AddHandleBag(CreateOneItem(matrixProperty, hk));
			return true;
		}
		// Values that are not a MatrixType are rejected.
		return false;
	}

	private bool handleDimmerValue(HALHandleContext ctx)
	{
		// ctx.Value is a percentage: 50 becomes 0.5, and 150 is clamped to 1.0.
		DimmerValue = LumosTools.Limit(((double)(ctx.Value)) / 100d, 0d, 1d);

		Matrix hk = handleMatrixAndDimmerAndColorValue(ctx);
		// Reports the clamped level back as a percentage.
		ctx.AddHandleBag(CreateOneItem(dimmerProperty, (DimmerValue * 100.0)));
			
		// A dimmer change also changes the matrix output, so a nested context for the matrix
		// property is created and flagged as a side effect.
		var v = ctx.CreateNestedContext(matrixProperty, hk, null, HandlerName);
		v.IsSideEffect = true;
		ctx.AddHandleBag(CreateOneItem(matrixProperty, hk));
		return true;
	}

	private bool handleColorValue(HALHandleContext ctx)
	{
		LumosColor color = ctx.Value as LumosColor;
		// Anything other than a LumosColor is rejected and leaves the stored color unchanged.
		if (color == null) return false;
			
		ColorValue = color;
		Matrix hk = handleMatrixAndDimmerAndColorValue(ctx);
		ctx.AddHandleBag(CreateOneItem(colorProperty, color));

		var v = ctx.CreateNestedContext(matrixProperty, hk, null, HandlerName);
		v.IsSideEffect = true;
		ctx.AddHandleBag(CreateOneItem(matrixProperty, hk));
		return true;
	}
		
	/// <summary>
	/// Combines the stored color, matrix and dimmer into one frame and writes it through the
	/// mode-specific method. With no matrix the whole grid takes the color, and a black color marks
	/// the frame Empty; otherwise the color is merged into the matrix with the blend delegate.
	/// Returns the undimmed frame.
	/// </summary>
	private Matrix handleMatrixAndDimmerAndColorValue(HALHandleContext ctx)
	{
		// know that we have all
		LumosColor useColor = ColorValue ?? LumosColor.Black;
		bool isBlack = useColor.ColorValue.ColorsEqual(Color.Black);

		Matrix toProcess;
		if (MatrixValue == null)
		{
			toProcess = org.symefen.lumos.Kernel.PropertyType.Matrix.FromColor(Rows, Columns, useColor.ColorValue);
			toProcess.Empty = isBlack;
		}
		else toProcess = org.symefen.lumos.Kernel.PropertyType.Matrix.Merge(useColor.ColorValue, MatrixValue.ToMatrix(), blendDelegate);


		// it's ours
		if (DMXOffset >= 0)
		{
			if (Monochrome) handleMatrixAndDimmerAndColorValueSelfMonochrome(ctx, toProcess);
			else handleMatrixAndDimmerAndColorValueSelfColor(ctx, toProcess);
		}
		// it's for nested
		else
		{
			handleMatrixAndDimmerAndColorValueNested(ctx, toProcess);
		}

		return toProcess;
	}

	/// <summary>
	/// Writes R, G, B and the optional W channel for each pixel. Dependency blocks are taken by
	/// timestamp before writing; for an Empty frame they are released again right after the values
	/// are written.
	/// </summary>
	private void handleMatrixAndDimmerAndColorValueSelfColor(HALHandleContext ctx, IMatrix toProcess)
	{
		var enumerator = _dmxOffsets.AsEnumerable();
		// Non-empty frames skip pixels outside the frame's size, while an Empty frame covers every
		// mapped pixel.
		if (!toProcess.Empty) enumerator = enumerator.Where(c => c.Key.X < toProcess.Columns && c.Key.Y < toProcess.Rows);
		foreach (var kvp in enumerator)
		{
			Color appliedColor = toProcess[kvp.Key.Y, kvp.Key.X];
			int redOffset = kvp.Value;
			int greenOffset = kvp.Value + 1;
			int blueOffset = kvp.Value + 2;
			int whiteOffset = kvp.Value + WhiteOffset;

			this.aquireDependencyBlock(redOffset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
			this.aquireDependencyBlock(greenOffset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
			this.aquireDependencyBlock(blueOffset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
			if (HasTrueWhite) this.aquireDependencyBlock(whiteOffset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);

			// calculate value
			byte red = appliedColor.R;
			byte green = appliedColor.G;
			byte blue = appliedColor.B;
			byte white = 0x00;
			if (HasTrueWhite)
			{
				// With a white channel, the RGBW logic recomputes all four components from the RGB
				// value before dimming.
				var processed = _logic.calculateByte(red, green, blue);
				red = processed.R;
				green = processed.G;
				blue = processed.B;
				white = processed.W;
			}

			// apply dimming
			setDMXValue(redOffset, (byte)Math.Round(red * DimmerValue), ctx);
			setDMXValue(greenOffset, (byte)Math.Round(green * DimmerValue), ctx);
			setDMXValue(blueOffset, (byte)Math.Round(blue * DimmerValue), ctx);
			if (HasTrueWhite) setDMXValue(whiteOffset, (byte)Math.Round(white * DimmerValue), ctx);

			if (toProcess.Empty)
			{
				this.releaseDependencyBlock(redOffset.ToString(), ctx);
				this.releaseDependencyBlock(greenOffset.ToString(), ctx);
				this.releaseDependencyBlock(blueOffset.ToString(), ctx);
				if (HasTrueWhite) this.releaseDependencyBlock(whiteOffset.ToString(), ctx);
			}
		}
	}

	/// <summary>
	/// One channel per pixel. The pixel's luminance uses weights 0.3, 0.59 and 0.11, which sum to 1
	/// so white stays 255. It is then dimmed and shaped by preheat, limit and curve.
	/// </summary>
	private void handleMatrixAndDimmerAndColorValueSelfMonochrome(HALHandleContext ctx, IMatrix toProcess)
	{
		var enumerator = _dmxOffsets.AsEnumerable();
		if (!toProcess.Empty) enumerator = enumerator.Where(c => c.Key.X < toProcess.Columns && c.Key.Y < toProcess.Rows);
		foreach (var kvp in enumerator)
		{
			Color appliedColor = toProcess[kvp.Key.Y, kvp.Key.X];

			// calculate value (0.3*R + 0.59*G + 0.11*B)
			double value = ((0.3 * appliedColor.R + 0.59 * appliedColor.G + 0.11 * appliedColor.B) * DimmerValue);
			int offset = kvp.Value;

			// apply dimming
			value = value * 100d / 255d;
			value = IntensityTools.CalculateValueUsingEverything(value, Preheat, Limit, DimmingCurve);
			value = value * 255d / 100d;

			this.aquireDependencyBlock(offset.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
			setDMXValue(offset, (byte)Math.Round(value), ctx);

			// As in the color path, an Empty frame gives the channel back after writing.
			if (toProcess.Empty) this.releaseDependencyBlock(offset.ToString(), ctx);
		}
	}

	/// <summary>
	/// Forwards each pixel as a nested context that carries the parent's timestamp. Color nodes
	/// receive the pixel color and get DimmerValue set directly. Intensity nodes receive a dimmer
	/// percentage built from the same luminance formula and already multiplied by DimmerValue.
	/// </summary>
	private void handleMatrixAndDimmerAndColorValueNested(HALHandleContext ctx, IMatrix toProcess)
	{
		var enumeratorColor = _rgbNodes.AsEnumerable();
		var enumeratorGray = _intensityNodes.AsEnumerable();
		if (!toProcess.Empty)
		{
			enumeratorColor = enumeratorColor.Where(c => c.Key.X < toProcess.Columns && c.Key.Y < toProcess.Rows);
			enumeratorGray = enumeratorGray.Where(c => c.Key.X < toProcess.Columns && c.Key.Y < toProcess.Rows);
		}

		foreach (var kvp in enumeratorColor)
		{
			Color appliedColor = toProcess[kvp.Key.Y, kvp.Key.X];
						
			HALHandleContext value = ctx.CreateNestedContext(kvp.Value.ColorProperty, appliedColor, ctx.PropertyValue.Timestamp, HandlerName);
			kvp.Value.DimmerValue = DimmerValue;
			kvp.Value.handleValue(value);
		}
		foreach (var kvp in enumeratorGray)
		{
			Color appliedColor = toProcess[kvp.Key.Y, kvp.Key.X];
			// RuleOfThree maps the 0–255 luminance onto the dimmer's 0–100 scale; luminance 127.5
			// at dimmer 0.5 gives 50 × 0.5 = 25.
			double value = LumosTools.RuleOfThree(0.3 * appliedColor.R + 0.59 * appliedColor.G + 0.11 * appliedColor.B, 255d, 0d, 100d, 0d, LumosTools.ERuleOfThreeBehavior.NONE) * DimmerValue;
			HALHandleContext ctx2 = ctx.CreateNestedContext(kvp.Value.DimmerProperty, value, ctx.PropertyValue.Timestamp, HandlerName);
			kvp.Value.handleValue(ctx2);
		}
	}

		
	/// <summary>
	/// Stacks decorators on the raw matrix; a null input is returned as is. Mirroring both axes
	/// equals a half turn, so two quarters are added instead, and a requested half turn then needs
	/// no decorator at all; both mirrors with RotateQuarter 1 give a rotation of 3. Otherwise
	/// rotation wraps innermost, then the horizontal mirror, then the vertical mirror.
	/// </summary>
	private IMatrix WrapMatrix(Matrix input)
	{
		IMatrix output = input;
		if (input == null) return output;

		if (MirrorHorizontal && MirrorVertical)
		{
			// change by +2, cause it's devidable by 4
			if (RotateQuarter != 2) output = new MatrixRotateDecorator(RotateQuarter + 2, output);
		}
		else
		{
			if (RotateQuarter != 0) output = new MatrixRotateDecorator(RotateQuarter, output);
			if (MirrorHorizontal) output = new MirrorHorizontalDecorator(output);
			if (MirrorVertical) output = new MirrorVerticalDecorator(output);
		}
		return output;
	}

		
	/// <summary>
	/// The matrix property is created lazily on first access and carries this node's full
	/// dependency set.
	/// </summary>
	protected override List<PropertyDependencyBag> PropHandleProperties
	{
		get
		{
			if (matrixProperty == null)
			{
				matrixProperty = new MatrixProperty(ParentBeam);
			}
					
			List<PropertyDependencyBag> list = new List<PropertyDependencyBag>();
			list.Add(new PropertyDependencyBag(matrixProperty, getDependencies()));
			return list;
		}
	}
	/// <summary>
	/// Dimmer and color are optional properties, created lazily and tied to the same dependencies
	/// as the matrix.
	/// </summary>
	protected override List<PropertyDependencyBag> OptionalPropHandleProperties
	{
		get
		{
			if (dimmerProperty == null)
			{
				dimmerProperty = new DimmerProperty(ParentBeam);
			}
			if (colorProperty == null)
			{
				colorProperty = new ColorProperty(ParentBeam, 0, true);
			}
					
			List<PropertyDependencyBag> list = new List<PropertyDependencyBag>();
			list.Add(new PropertyDependencyBag(dimmerProperty, getDependencies()));
			list.Add(new PropertyDependencyBag(colorProperty, getDependencies()));
			return list;
		}
	}

		
	/// <summary>
	/// After the base bookkeeping, ownership of the key is passed to every nested node that lists
	/// it; the base result is returned unchanged.
	/// </summary>
	protected override bool setDependencyOwnerHook(string dependend)
	{
		bool retVal = base.setDependencyOwnerHook(dependend);

		foreach (var node in _rgbNodes.Values.Where(c => c.Dependencies.Contains(dependend))) node.setDependencyOwner(dependend);
		foreach (var node in _intensityNodes.Values.Where(c => c.Dependencies.Contains(dependend))) node.setDependencyOwner(dependend);
				
		return retVal;
	}
		
	protected override IEnumerable<String> getDependencies()
	{
		return base.getDependencies().Union(dependencies);
	}
		
	protected override org.symefen.lumos.Kernel.PropertyType.IPropertyType getPropTypeInstance(IDeviceProperty prop)
	{
		// Matrix values are sized to the grid, dimmer values range from 0 to 100, and the color
		// starts black.
		if (prop is MatrixProperty) return new MatrixType(Rows, Columns);
		if (prop is DimmerProperty) return new IntensityType<double>(0.0, 100.0);
		if (prop is ColorProperty) return new ColorType { ColorValue = LumosColor.Black };
			
		return null;
	}


	protected override org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty SingleHandleProperty
	{
		get { return matrixProperty; }
	}

	/// <summary>
	/// Only the matrix property gets the extra parameters. Preheat, limit and curve appear only for
	/// monochrome grids, and the white mixing mode appears only when white is present.
	/// </summary>
	protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
	{
		if (prop is MatrixProperty)
		{
			List<DevicePropertyParameter> settableParameters = base.getPropParameters(prop);
			if (settableParameters != null)
			{
				if (Monochrome)
				{
					settableParameters.Add(new DevicePropertyParameter(PREHEAT_PARA, typeof(double), EGenericParameterOptions.HIGHLIGHT | EGenericParameterOptions.SETTABLE));
					settableParameters.Add(new DevicePropertyParameter(LIMIT_PARA, typeof(double), EGenericParameterOptions.HIGHLIGHT | EGenericParameterOptions.SETTABLE));
					settableParameters.Add(new DevicePropertyParameter(DIMMING_CURVES_PARA, typeof(String), EGenericParameterOptions.HIGHLIGHT | EGenericParameterOptions.SETTABLE, CurveManager.getInstance().Curves.ToArray()));
				}
				if (HasTrueWhite)
				{
					// Built from the ERGBWLogicHandling enum through GetParameterInstance.
					settableParameters.Add(ParameterTools.GetParameterFromEnum<ERGBWLogicHandling, DevicePropertyParameter>(GetParameterInstance));
				}
				settableParameters.Add(new DevicePropertyParameter("Rows", typeof(int), EGenericParameterOptions.READABLE | EGenericParameterOptions.HIGHLIGHT));
				settableParameters.Add(new DevicePropertyParameter("Columns", typeof(int), EGenericParameterOptions.READABLE | EGenericParameterOptions.HIGHLIGHT));
				settableParameters.Add(new DevicePropertyParameter("Monochrome", typeof(bool), EGenericParameterOptions.READABLE | EGenericParameterOptions.HIGHLIGHT));

				settableParameters.Add(new DevicePropertyParameter(DevicePropertyParameter.PARA_MATRIX_MIRROR_VERTICAL, typeof(bool)));
				settableParameters.Add(new DevicePropertyParameter(DevicePropertyParameter.PARA_MATRIX_MIRROR_HORIZONTAL, typeof(bool)));
				// Rotation is offered as degree strings and mapped to quarter turns in
				// setPropParameter.
				settableParameters.Add(new DevicePropertyParameter(DevicePropertyParameter.PARA_MATRIX_ROTATE_CLOCKWISE, typeof(String), EGenericParameterOptions.CONFIGURABLE,
					"0", "90", "180", "270"));
						
				settableParameters.Add(new DevicePropertyParameter("Blend-Mode", typeof(string), EGenericParameterOptions.CONFIGURABLE, AvailableBlendModes));
			}
			return settableParameters;
		}
		return base.getPropParameters(prop);
	}

	protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
	{

		if (prop is MatrixProperty)
		{
			if (DevicePropertyParameter.PARA_MATRIX_MIRROR_VERTICAL.EqualsIgnoreCase(parameter.Name)) return MirrorVertical;
			if (DevicePropertyParameter.PARA_MATRIX_MIRROR_HORIZONTAL.EqualsIgnoreCase(parameter.Name)) return MirrorHorizontal;
			// Quarter turns are reported as degrees, so 3 becomes "270".
			if (DevicePropertyParameter.PARA_MATRIX_ROTATE_CLOCKWISE.EqualsIgnoreCase(parameter.Name)) return (RotateQuarter * 90).ToString();
			if ("Blend-Mode".EqualsIgnoreCase(parameter.Name)) return BlendMode;
					
			switch (parameter.Name.ToLowerInvariant())
			{
				case "rows":
					return Rows;
				case "columns":
					return Columns;
				// Both spellings are answered, matching the attribute check in parseXmlNode.
				case "monocrome":
				case "monochrome":
					return Monochrome;
				case "preheat":
					return Preheat;
				case "limit":
					return Limit;
				case "dimming curves":
					return DimmingCurve != null ? DimmingCurve.Name : String.Empty;
			}
			if (HasTrueWhite && "WhiteAutomixMode".EqualsIgnoreCase(parameter.Name))
			{
				return RGBWLogicHandling.GetValueContainer();
			}
		}
		return base.getPropParameter(parameter, prop);
	}

	/// <summary>
	/// Applies a matrix-property parameter and returns true on success or false for a rejected
	/// value. Names or types that match no branch fall through to the base class.
	/// </summary>
	protected override bool? setPropParameter(DevicePropertyParameter parameter, Object value, IDevicePropertyBase prop)
	{

		if (!(prop is MatrixProperty)) return base.setPropParameter(parameter, value, prop);

		if (PREHEAT_PARA.EqualsIgnoreCase(parameter.Name))
		{
			// Preheat must lie between 0 and the current limit, and limit between the current
			// preheat and 100, so these setters never let preheat exceed limit.
			if (value is double && ((double)value).Between(0d, Limit))
			{
				Preheat = (double)value;
				return true;
			}
			else return false;
		}
		else if (LIMIT_PARA.EqualsIgnoreCase(parameter.Name))
		{
			if (value is double && ((double)value).Between(Preheat, 100d))
			{
				Limit = (double)value;
				return true;
			}
			else return false;
		}
		else if (DIMMING_CURVES_PARA.EqualsIgnoreCase(parameter.Name))
		{
			IFadeCurve curve = null;
			// A curve is accepted either as an instance or by name; a name that yields no curve is
			// rejected.
			if (value is IFadeCurve) curve = (IFadeCurve)value;
			else if (value is String) curve = CurveManager.getInstance().getFadeCurveInstance((String)value);

			if (curve == null) return false;
			else
			{
				DimmingCurve = curve;
				return true;
			}
		}
		else if (HasTrueWhite && "WhiteAutomixMode".EqualsIgnoreCase(parameter.Name))
		{
			if (value.HasValue<ERGBWLogicHandling>())
			{
				RGBWLogicHandling = value.GetValue<ERGBWLogicHandling>();
				return true;
			}
			else return false;
		}
		else if (DevicePropertyParameter.PARA_MATRIX_MIRROR_VERTICAL.EqualsIgnoreCase(parameter.Name) && value is bool)
		{
			MirrorVertical = (bool)value;
			return true;
		}
		else if (DevicePropertyParameter.PARA_MATRIX_MIRROR_HORIZONTAL.EqualsIgnoreCase(parameter.Name) && value is bool)
		{
			MirrorHorizontal = (bool)value;
			return true;
		}
		else if (DevicePropertyParameter.PARA_MATRIX_ROTATE_CLOCKWISE.EqualsIgnoreCase(parameter.Name))
		{
			// Degree strings map to quarter turns: "90" becomes 1 and "270" becomes 3.
			switch (value.ObjectToString())
			{
				case "0":
					RotateQuarter = 0;
					break;
				case "90":
					RotateQuarter = 1;
					break;
				case "180":
					RotateQuarter = 2;
					break;
				case "270":
					RotateQuarter = 3;
					break;
			}
			return true;
		}
		else if ("Blend-Mode".EqualsIgnoreCase(parameter.Name))
		{
			// Only names in AvailableBlendModes are accepted, and that list includes the current
			// mode.
			if (AvailableBlendModes.Contains(value.ToString()))
			{
				BlendMode = value.ToString();
				return true;
			}
			return false;
		}

		// fallback
		return base.setPropParameter(parameter, value, prop);
	}

	/// <summary>
	/// Checks a value without applying it: preheat type and 0–100 range, white mixing type, and
	/// booleans for the mirror flags; everything else goes to the base class.
	/// </summary>
	protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
	{
		if (!(prop is MatrixProperty)) return base.testPropParameter(parameter, value, prop);

		if (parameter.Name == PREHEAT_PARA) return value is double && ((double)value).Between(0d, 100d);
		else if ("WhiteAutomixMode".EqualsIgnoreCase(parameter.Name)) return value.HasValue<ERGBWLogicHandling>();
		else if (DevicePropertyParameter.PARA_MATRIX_MIRROR_HORIZONTAL.EqualsIgnoreCase(parameter.Name) ||
			DevicePropertyParameter.PARA_MATRIX_MIRROR_VERTICAL.EqualsIgnoreCase(parameter.Name)) return value is bool;
		return base.testPropParameter(parameter, value, prop);
	}

	protected override object getPropHighlightValue(IDeviceProperty prop)
	{
		// Highlighting drives the dimmer to full and the matrix to a pattern that
		// MatrixHandlerTools builds for this grid.
		if (prop is DimmerProperty) return 100.0;
		if (prop is MatrixProperty)
		{
			return MatrixHandlerTools.GenerateMatrixHighlightValue(Rows, Columns, Monochrome);
		}

		return base.getPropHighlightValue(prop);
	}

	#region internal helper

	/// <summary>
	/// Factory passed to ParameterTools.GetParameterFromEnum; it builds a configurable parameter
	/// carrying the enum values and the display name.
	/// </summary>
	private DevicePropertyParameter GetParameterInstance(String name, String displayName, Type paraType, Object[] enumValues)
	{
		var result = new DevicePropertyParameter(name, paraType, EGenericParameterOptions.CONFIGURABLE, enumValues);
		result.DisplayName = displayName;
		return result;
	}

	#endregion

}

}
