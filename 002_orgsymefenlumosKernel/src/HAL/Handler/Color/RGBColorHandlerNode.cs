/*
 * Drives an RGB color block of a fixture: it parses red, green, blue and optional extra color
 * channels (whites, other custom colors, color-temperature whites) from a device definition XML
 * node and turns color, dimmer, strobe and color-temperature property values into channel values.
 * parseXmlNode builds the nested channel nodes, initializeHandler applies per-channel mixing modes
 * from device configs, and the four property workers store their input and then call
 * handlePropValue. handlePropValue combines the stored color, dimmer, strobe phase and color
 * temperature into one pass over all channel nodes. A strobe emulator re-runs the same output on
 * its on and off events, reusing the last strobe context.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using System.Xml;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Helper;
using org.symefen.lumos.Kernel.HAL.Handler.Radix;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.HAL.Handler.Matrix;
using org.symefen.lumos.Kernel.HAL.Handler.Beam;
using Jace;
using System.Collections;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color {
using Color = System.Drawing.Color;

/// <summary>
/// Color handler that owns one node per red, green and blue channel plus any custom color nodes,
/// and keeps the last received color, dimmer, strobe and color-temperature values so every output
/// pass can combine them.
/// </summary>
internal sealed class RGBColorHandlerNode : AbstractHandlerNode {


    private const string PARA_DEFAULT_COLOR = "Default Color";

    /// <summary>
    /// Set either by the int constructor or by parseXmlNode; parsing throws unless all three are
    /// set, and later methods use them without null checks.
    /// </summary>
    private RangesHandlerNode _redNode = null;
    private RangesHandlerNode _greenNode = null;
    private RangesHandlerNode _blueNode = null;
	/// <summary>
	/// Every extra color channel found in the XML, white ones included; sorted by display name in
	/// parsingCompletedHandler, which fixes the order of metadata, parameters and output.
	/// </summary>
	private readonly List<CustomColorHandlerNode> _customColorNodes = new List<CustomColorHandlerNode>();

    private readonly RGBWLogic _rgbwLogic = new RGBWLogic();
    
    /// <summary>
    /// Subset of the custom nodes that carry a Kelvin value, filled only when at least two exist
    /// and kept sorted by ascending Kelvin, so its first and last entries bound the
    /// color-temperature range.
    /// </summary>
    private readonly List<CustomColorHandlerNode> _colortempNodes = new List<CustomColorHandlerNode>();
    private readonly ColortempLogic _ctLogic = new ColortempLogic();

    private DimmerProperty _dimmerProperty = null;
    private StrobeProperty _strobeProperty = null;
    private ColortempProperty _colortempProperty = null;

    private StrobeEmulator _strobeEmulator = null;
    /// <summary>
    /// True while the strobe emulator is in its off phase; handlePropValue then blocks non-strobe
    /// output.
    /// </summary>
    private bool _strobeOff = false;
    /// <summary>
    /// The context of the most recent strobe value, reused by the emulator event handlers because
    /// those events carry no context of their own.
    /// </summary>
    private HALHandleContext _lastStrobeContext = null;

    /// <summary>
    /// Shared defaults: full dimmer (1 means 100 percent), black as the current color and white as
    /// the default color reported for the color property type.
    /// </summary>
    private RGBColorHandlerNode() {
        this.DimmerValue = 1;
        this.ColorValue = Color.Black;
        this.DefaultColorValue = Color.White;
    }

    /// <summary>
    /// Builds the handler straight from three channel numbers without XML, so it has no custom
    /// color or color-temperature nodes.
    /// </summary>
    public RGBColorHandlerNode(int red, int green, int blue) : this() {
        _redNode = new RangesHandlerNode(0, 1, red, -1, -1, -1);
        _greenNode = new RangesHandlerNode(0, 1, green, -1, -1, -1);
        _blueNode = new RangesHandlerNode(0, 1, blue, -1, -1, -1);

        AddNestedHandler(_redNode);
        AddNestedHandler(_greenNode);
        AddNestedHandler(_blueNode);
    }

    public LumosColor ColorValue { get; private set; }
    public LumosColor RGBPlusAdjustedColorValue { get; private set; }
    public double DimmerValue { get; set; }
    private Kelvin ColortempValue { get; set; }

    /// <summary>
    /// True when the fixture can produce white itself, either through color-temperature nodes or a
    /// white custom node; this turns on the RGBW split in handlePropValue and the white mode
    /// parameter.
    /// </summary>
    public bool HasTrueWhite {
        get {
            return _colortempNodes.NotEmpty() || _customColorNodes.OfType<SomeWhiteColorHandlerNode>().NotEmpty();
        }
    }
    internal RGBWLogic RGBWLogic {
        get {
            return _rgbwLogic;
        }
    }
    /// <summary>
    /// Reads 0 until the first strobe value creates the emulator; the setter is silently ignored
    /// before that, which is why handleStrobeValue creates the emulator before assigning.
    /// </summary>
    public double StrobeValue {
        get {
            return _strobeEmulator == null ? 0 : _strobeEmulator.Frequency;
        }
        private set {
            if (_strobeEmulator != null)
                _strobeEmulator.Frequency = value;
        }
    }
    public ColorProperty ColorProperty { get; private set; }
    private Color DefaultColorValue { get; set; }

    public DimmerProperty DimmerProperty {
        get {
            return _dimmerProperty;
        }
    }

    public override string RequiredParentHandler {
        get { return HandlerFactory.GENERIC_COLOR; }
    }

    /// <summary>
    /// Counts all custom color nodes, white ones included.
    /// </summary>
    public int AdditionalColorChannelCount {
        get {
            int rtn = 0;
			rtn += _customColorNodes.Count;
            return rtn;
        }
    }

    /// <summary>
    /// One additional channel property per custom node, in the node list's current order, attached
    /// to the given color property.
    /// </summary>
    public IEnumerable<AdditionalColorChannelProperty> getAdditionalColorChannels(ColorProperty parent) {
		foreach (var ccn in _customColorNodes)
			yield return new AdditionalColorChannelProperty(parent, ccn.ColorChannelDisplayName);
    }

    /// <summary>
    /// Marks this handler and all its channel nodes as helper handlers; the IsHelperHandler check
    /// makes repeated calls do nothing.
    /// </summary>
    public void SetHelperHandler() {
        if (!IsHelperHandler) {
            _redNode?.SetHelperHandler();
            _greenNode?.SetHelperHandler();
            _blueNode?.SetHelperHandler();
			_customColorNodes.ForEach(c => c.SetHelperHandler());
            IsHelperHandler = true;
        }
    }

    public override void parseXmlNode(XmlNode ddfnode) {
        base.parseXmlNode(ddfnode);

        // Child element names are matched case-insensitively; each child either becomes a red,
        // green or blue node, becomes a custom color node, or is skipped.
        foreach (XmlNode n in ddfnode.ChildNodes.GetChildNodes()) {
            AbstractRangesHandlerNode ahn = null;
            string nName = n.Name.ToLowerInvariant();
            switch (nName) {
                case "r":
                case "red":
                    // A second red child (as "r" or "red") is rejected instead of replacing the
                    // first node.
                    if (_redNode != null)
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Red", n);
                    _redNode = new RangesHandlerNode(0, 1) {
                        HandlerName = "red"
                    };
                    ahn = _redNode;
                    break;
                case "g":
                case "green":
                    if (_greenNode != null)
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Green", n);
                    _greenNode = new RangesHandlerNode(0, 1) {
                        HandlerName = "green"
                    };
                    ahn = _greenNode;
                    break;
                case "b":
                case "blue":
                    if (_blueNode != null)
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Blue", n);
                    _blueNode = new RangesHandlerNode(0, 1) {
                        HandlerName = "blue"
                    };
                    ahn = _blueNode;
                    break;
                // The white aliases only normalise the name, e.g. "warmwhite" becomes "warm
                // white"; ahn stays null, so they continue into custom-node creation below.
                case "naturalwhite":
                    nName = "natural white"; break;
                case "coldwhite":
                    nName = "cold white"; break;
                case "warmwhite":
                    nName = "warm white"; break;
            }
            if (ahn == null) {
                if (string.IsNullOrEmpty(nName))
                    continue;
                // Names the handler factory already knows are child handlers of another kind, not
                // color channels, so they are skipped here.
                if (HandlerFactory.getInstance().hasHandlerInstance(nName))
                    continue;
                string ChannelName, ChannelDisplayName;
                // Turns the element name into a channel name and an optional display name; the
                // display name falls back to the channel name below.
                ChannelName = ColorConstants.CreateColorChannelName(nName, out ChannelDisplayName);
                // Two children resolving to the same channel name are rejected.
                if (_customColorNodes.Any(c => c.HandlerName.Equals(ChannelName)))
                    throw XmlParseExceptionFactory.NodeAlreadyDefined(nName.ToCamelcase(), n);
                var ccHandler = CustomColorHandlerFactory.CreateHandler(ChannelName);
                ahn = ccHandler;
                ahn.HandlerName = ccHandler.ColorChannel = ChannelName;
                ccHandler.ColorChannelDisplayName = ChannelDisplayName ?? ChannelName;
                _customColorNodes.Add(ccHandler);
            }
            if (ahn != null) {
                // The node is registered before it parses its own element, and it is marked as a
                // helper only after parsing.
                AddNestedHandler(ahn);
                ahn.parseXmlNode(n);
                ahn.SetHelperHandler();
            }
        }

        // Red, green and blue are mandatory; a block with only custom channels is rejected.
        if (_redNode == null || _greenNode == null || _blueNode == null)
            throw XmlParseExceptionFactory.NotAllNodesDefined("Colors", ddfnode);

		var colortempNodes = _customColorNodes.Where(c => c.Colortemp.HasValue).ToList();
		var kValues = colortempNodes.Select(c => c.Colortemp.Value).ToList();

        // Two color-temperature channels with the same Kelvin value would make the range
        // ambiguous, so duplicates fail the whole parse.
        if (colortempNodes.Count != kValues.Distinct().Count()) {
            throw new XmlParseException(Translatable._("Kelvin Values not properly defined in Subnodes: {0}", LumosTools.Implode(kValues, ", "), ddfnode));
        }

        // A single Kelvin channel cannot span a range, so color-temperature handling is enabled
        // only with two or more, e.g. 2700 K and 6500 K.
        if (kValues.Count >= 2) {
            _colortempNodes.AddRange(colortempNodes);
            _colortempNodes.Sort((a, b) => a.Colortemp.Value.CompareTo(b.Colortemp.Value));

            var min = kValues.Max();
            var max = kValues.Min();
            ColortempValue = min < Kelvin.Default ? min : max > Kelvin.Default ? max : Kelvin.Default;
        }
    }

    protected override void parsingCompletedHandler() {
        base.parsingCompletedHandler();
        var comparer = StringComparer.InvariantCulture;
        // Sorting by display name with the invariant culture gives a stable channel order for
        // properties, metadata and parameters, independent of XML order.
        _customColorNodes.Sort((n1, n2) => comparer.Compare(n1.ColorChannelDisplayName, n2.ColorChannelDisplayName));
    }

    protected override void initializeHandler() {
        base.initializeHandler();

        // Collects device configs whose names end in "ChannelDefaultMode" (any case) and have a
        // non-blank value, keyed by the lowercased prefix, so "WhiteChannelDefaultMode" becomes
        // "white"; ToDictionary throws if two names reduce to the same key.
        var configs = ((IGUIDevice)ParentBeam.ParentDevice).DeviceConfigs
                       .Where(c => c.Name.EndsWith("channeldefaultmode", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(c.Value))
                       .ToDictionary(c => c.Name.Substring(0, c.Name.Length - "channeldefaultmode".Length).ToLowerInvariant());

        if (HasTrueWhite && configs.ContainsKey("white")) {
            var conf = configs["white"];
            ERGBWLogicHandling result;
            // The value is first tried as an enum name ignoring case; only when that fails are the
            // spelled-out aliases checked, and any unknown text falls back to NONE.
            if (!Enum.TryParse(conf.Value, true, out result)) {
                switch (conf.Value.ToLowerInvariant()) {
                    case "none":
                        result = ERGBWLogicHandling.NONE;
                        break;
                    case "only":
                    case "only white":
                    case "only_white":
                    case "onlywhite":
                        result = ERGBWLogicHandling.ONLY;
                        break;
                    case "add":
                    case "add white":
                    case "add_white":
                    case "addwhite":
                        result = ERGBWLogicHandling.ADD;
                        break;
                    default:
                        result = ERGBWLogicHandling.NONE;
                        break;
                }
            }
            this.RGBWLogic.Mode = result;
        }

        // White nodes are skipped because their mode comes from RGBWLogic above; every other
        // custom node looks up its lowercased display name, e.g. an "Amber" channel reads the
        // "amber" entry.
        foreach (var node in _customColorNodes) {
            if (node is SomeWhiteColorHandlerNode)
                continue;
            var cName = node.ColorChannelDisplayName.ToLowerInvariant();
            if (!configs.ContainsKey(cName))
                continue;
            var conf = configs[cName];
            ERGBPlusLogicHandling result;
            if (!Enum.TryParse(conf.Value, true, out result)) {
                string strVal = conf.Value.ToLowerInvariant();
                // For the "amber" channel the accepted add forms are "add", "add amber",
                // "add_amber" and "addamber"; the only forms follow the same pattern.
                if (strVal.EqualsOne("add", "add " + cName, "add_" + cName, "add" + cName))
                    result = ERGBPlusLogicHandling.ADD;
                else if (strVal.EqualsOne("only", "only " + cName, "only_" + cName, "only" + cName))
                    result = ERGBPlusLogicHandling.ONLY;
                else
                    result = ERGBPlusLogicHandling.NONE;
            }

            node.Mode = result;
        }
    }

    public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler) {
        // Only the red, green and blue nodes map onto sub-properties of the color property; custom
        // nodes fall through to the base lookup.
        if (nestedHandler == _redNode)
            return ColorProperty.Red;
        else if (nestedHandler == _greenNode)
            return ColorProperty.Green;
        else if (nestedHandler == _blueNode)
            return ColorProperty.Blue;
        else
            return base.getNestedProperty(parentContext, nestedHandler);
    }

    protected override void shutdownHandler() {
        base.shutdownHandler();
        // The emulator exists only after a strobe value has been received, hence the null check.
        if (_strobeEmulator != null)
            _strobeEmulator.Dispose();
    }

    protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop) {
        // Each supported property gets its own worker; any other property returns null, so this
        // handler provides no worker for it.
        if (prop is ColorProperty)
            return new PropertyHandlerWorker(handleColorValue);
        else if (prop is DimmerProperty)
            return new PropertyHandlerWorker(handleDimmerValue);
        else if (prop is StrobeProperty)
            return new PropertyHandlerWorker(handleStrobeValue);
        else if (prop is ColortempProperty)
            return new PropertyHandlerWorker(handleColortempValue);

        return null;
    }

    /// <summary>
    /// Accepts LumosColor or System.Drawing.Color values and rejects anything else by returning
    /// false.
    /// </summary>
    private bool handleColorValue(HALHandleContext ctx) {
        if (ctx.Value is LumosColor)
            ColorValue = (LumosColor)ctx.Value;
        else if (ctx.Value is Color)
            ColorValue = (Color)ctx.Value;
        else
            return false;

        // handlePropValue returns null during the strobe off phase; RGBPlusAdjustedColorValue then
        // keeps its previous value and the reported value falls back to the raw ColorValue.
        var colors = handlePropValue(false, ctx);
        RGBPlusAdjustedColorValue = colors?.Item1 ?? RGBPlusAdjustedColorValue;

        ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, colors?.Item1 ?? ColorValue, HandlerName, getDependencies()));
        return true;
    }

    private bool handleDimmerValue(HALHandleContext ctx) {
        if (!(ctx.Value is double))
            return false;

        // The percent is limited to 0..100 and stored as a 0..1 factor, e.g. 40 gives DimmerValue
        // 0.4; the reported value stays in percent.
        var tmp = ((double)ctx.Value).Limit(0, 100);
        DimmerValue = tmp / 100;

        handlePropValue(false, ctx);

        ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, tmp, HandlerName, getDependencies()));
        return true;
    }

    private bool handleStrobeValue(HALHandleContext ctx) {
        var strobe = ctx.Value as Strobe;
        if (strobe == null)
            return false;

        // Stored before any output so the emulator's later on and off events can re-send output
        // with this context.
        _lastStrobeContext = ctx;

        if (_strobeEmulator == null) {
            // Created lazily on the first strobe value and subscribed once; its events drive
            // blinking by calling handlePropValue with fromStrobe set.
            _strobeEmulator = new StrobeEmulator("RGB-Color-Strobe");
            _strobeEmulator.StrobeOff += handleEmulatorStrobeOff;
            _strobeEmulator.StrobeOn += handleEmulatorStrobeOn;
        }

        StrobeValue = strobe.Speed;

        // With speed 0 the off-phase gate in handlePropValue no longer applies, so an immediate
        // output pass restores steady light; for a nonzero speed output is left to the emulator
        // events.
        if (StrobeValue == 0) {
            handlePropValue(false, ctx);
        }

        // Reports the emulator's frequency as read back through StrobeValue rather than the
        // requested speed.
        ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, (Strobe)StrobeValue, HandlerName, getDependencies()));
        return true;
    }

    private bool handleColortempValue(HALHandleContext ctx) {
        if (ctx.Value is Kelvin) {
            var temp = (Kelvin)ctx.Value;
            // Empty or null Kelvin values are rejected without changing the stored temperature.
            if (temp.IsEmpty || temp.IsNull)
                return false;

            ColortempValue = temp;

            var colors = handlePropValue(false, ctx);

            // Reports the temperature the color-temperature logic actually used, or the requested
            // value when no pass ran or no Kelvin nodes exist.
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, colors?.Item2 ?? ColortempValue, HandlerName, getDependencies()));

            return true;
        } else
            return false;
    }

    /// <summary>
    /// Central output pass: combines ColorValue, DimmerValue, the strobe phase and ColortempValue,
    /// writes every channel node, and returns the color as actually mixed (before dimming) plus the
    /// Kelvin used, or null when output is suppressed.
    /// </summary>
    private Tuple<LumosColor, Kelvin?> handlePropValue(bool fromStrobe, HALHandleContext ctx) {
        double dimSpeed = DimmerValue;
        // During the strobe off phase only the emulator may write: other callers get null and
        // write nothing, while strobe calls write with a dimmer factor of 0 so every channel goes
        // dark.
        if (_strobeOff && StrobeValue > 0) {
            if (!fromStrobe)
                return null;
            dimSpeed = 0;
        }

        var r = this.ColorValue.Red;
        var g = this.ColorValue.Green;
        var b = this.ColorValue.Blue;
        LumosColor colorOut = ColorValue;
        // colorIn is a clone used only to report per-channel results, so writing channel values
        // into it never changes the stored ColorValue.
        LumosColor colorIn = (LumosColor)ColorValue.Clone();
        double? w = null;
        bool w_userSet = false;

        Kelvin kUsed = Kelvin.Null;

        List<double> ctMultipliers = null;
        if (_colortempNodes.NotEmpty()) {
            // One multiplier per Kelvin node, in the same ascending Kelvin order as
            // _colortempNodes, with kUsed receiving the temperature actually applied.
            ctMultipliers = _ctLogic.calculate(_colortempNodes.Select(c => c.Colortemp.Value), ColortempValue, out kUsed).ToListIfRequired();
        }

        if (HasTrueWhite) {
            var rgbwResultSet = this.RGBWLogic.calculate(ColorValue);
            r = rgbwResultSet.R;
            g = rgbwResultSet.G;
            b = rgbwResultSet.B;
            if (ctMultipliers != null) {
                // With color-temperature nodes the white amount is spread over them by scaling
                // each multiplier by W, e.g. multipliers 0.25 and 0.75 with W 0.8 become 0.2 and
                // 0.6; w then stays null, so white nodes receive no value in the loop below.
                for (int i = 0; i < ctMultipliers.Count; ctMultipliers[i] *= rgbwResultSet.W, i++)
                    ;
            } else {
                w = rgbwResultSet.W;
                w_userSet = rgbwResultSet.UserSet;
            }
            // In ONLY mode the custom nodes must see the reduced RGB, so colorOut is cloned before
            // it is changed, keeping ColorValue untouched.
            if (this.RGBWLogic.Mode == ERGBWLogicHandling.ONLY) {
                colorOut = (LumosColor)colorOut.Clone();
                colorOut.Red = rgbwResultSet.R;
                colorOut.Green = rgbwResultSet.G;
                colorOut.Blue = rgbwResultSet.B;
            }
        }

        if (_customColorNodes.Count > 0) {
            foreach (var node in _customColorNodes) {
                // A white node with a computed w is written directly: w times the dimmer factor is
                // mapped with RuleOfThree from the 1..0 range onto the node's MaxValue..MinValue,
                // with LIMIT behavior.
                if (node is SomeWhiteColorHandlerNode && w.HasValue) {
                    var nodeVal = (w.Value * dimSpeed).RuleOfThree(1, 0, node.MaxValue, node.MinValue, LumosTools.ERuleOfThreeBehavior.LIMIT);
                    var val = node.handlePropertyValue(nodeVal, ctx);
                    colorIn[node.ColorChannel] = w.Value;
                    colorIn.SetHALCalculated(node.ColorChannel, !w_userSet);
                    continue;
                }

                double? ctMult = null;
                // The index is looked up in the Kelvin-sorted list, not the display-name-sorted
                // loop order, so each node gets the multiplier computed for its own Kelvin value.
                var index = _colortempNodes.IndexOf(node);
                if (index >= 0 && ctMultipliers != null && ctMultipliers.Count > index)
                    ctMult = ctMultipliers[index];

                var colorResult = node.handleLumosColorValue(colorOut, ctx, dimSpeed, ctMult);

                if (colorResult != null) {
                    colorIn[node.ColorChannel] = colorResult.P_CTAdjusted ?? colorResult.P;
                    colorIn.SetHALCalculated(node.ColorChannel, !colorResult.UserSet);
                    // In ONLY mode a custom color replaces part of the RGB mix: each reduction
                    // factor multiplies its component, e.g. red 1.0 with a factor of 0.4 leaves
                    // 0.4 for the red channel.
                    if (colorResult.Mode == ERGBPlusLogicHandling.ONLY) {
                        if (colorResult.R_ReductionFactor != null)
                            r *= colorResult.R_ReductionFactor.Value;
                        if (colorResult.G_ReductionFactor != null)
                            g *= colorResult.G_ReductionFactor.Value;
                        if (colorResult.B_ReductionFactor != null)
                            b *= colorResult.B_ReductionFactor.Value;
                    }
                }
            }
        }

        // Each component times the dimmer factor is mapped with RuleOfThree from 1..0 onto the
        // node's MaxValue..MinValue with LIMIT behavior, e.g. r 0.5 at dimmer 0.5 uses 0.25 of
        // that range.
        var redVal = (r * dimSpeed).RuleOfThree(1, 0, _redNode.MaxValue, _redNode.MinValue, LumosTools.ERuleOfThreeBehavior.LIMIT);
        var redRes = _redNode.handlePropertyValue(redVal, ctx);

        var greenVal = (g * dimSpeed).RuleOfThree(1, 0, _greenNode.MaxValue, _greenNode.MinValue, LumosTools.ERuleOfThreeBehavior.LIMIT);
        var greenRes = _greenNode.handlePropertyValue(greenVal, ctx);

        var blueVal = (b * dimSpeed).RuleOfThree(1, 0, _blueNode.MaxValue, _blueNode.MinValue, LumosTools.ERuleOfThreeBehavior.LIMIT);
        var blueRes = _blueNode.handlePropertyValue(blueVal, ctx);

        // The returned color holds the undimmed RGB after RGBW and custom-color reductions.
        colorIn.Red = r;
        colorIn.Green = g;
        colorIn.Blue = b;
        // kUsed stays Kelvin.Null when there are no color-temperature nodes, and is then reported
        // as null.
        return Tuple.Create(colorIn, kUsed.IsNull ? null : (Kelvin?)kUsed);
    }

    /// <summary>
    /// Sets the phase flag before the pass, so the pass sees the off phase and writes every channel
    /// with a factor of 0.
    /// </summary>
    private void handleEmulatorStrobeOff(object sender, EventArgs args) {
        _strobeOff = true;
        handlePropValue(true, _lastStrobeContext);
    }

    /// <summary>
    /// Clears the flag and re-sends the normal dimmed output.
    /// </summary>
    private void handleEmulatorStrobeOn(object sender, EventArgs args) {
        _strobeOff = false;
        handlePropValue(true, _lastStrobeContext);
    }

	/// <summary>
	/// Creates the color property once on first access and attaches one sub-property per custom
	/// channel; the flag passed with it is true only when the parent handler is a matrix or radix
	/// handler.
	/// </summary>
	protected override List<PropertyDependencyBag> PropHandleProperties {
		get { 
			if (ColorProperty == null)
			{
				ColorProperty = new ColorProperty(ParentBeam, 0, true, false, false);
				foreach (var acp in getAdditionalColorChannels(ColorProperty))
					ColorProperty.AddAdditionalColorChannelSubProperties(acp);
            }
            return new List<PropertyDependencyBag>() {
				new PropertyDependencyBag(ColorProperty, getDependencies(), (ParentHandler is MatrixHandlerNode || ParentHandler is RadixHandlerNode))
			};	
		}	
	}

	/// <summary>
	/// Dimmer and strobe are always offered; color temperature is offered only when Kelvin nodes
	/// exist, and its dependencies come from those nodes alone.
	/// </summary>
	protected override List<PropertyDependencyBag> OptionalPropHandleProperties {
		get {
			if (_dimmerProperty == null) {
				_dimmerProperty = new DimmerProperty(ParentBeam);
			}
			if (_strobeProperty == null) {
				_strobeProperty = new StrobeProperty(ParentBeam, false, false);
			}
			if (_colortempProperty == null && _colortempNodes.NotEmpty()) {
				_colortempProperty = new ColortempProperty(ParentBeam);
			}
			var rtn = new List<PropertyDependencyBag>();

			rtn.Add(new PropertyDependencyBag(_dimmerProperty, getDependencies(), (ParentHandler is MatrixHandlerNode || ParentHandler is RadixHandlerNode)));
			rtn.Add(new PropertyDependencyBag(_strobeProperty, getDependencies(), (ParentHandler is MatrixHandlerNode || ParentHandler is RadixHandlerNode)));
			if (_colortempProperty != null)
				rtn.Add(new PropertyDependencyBag(_colortempProperty, _colortempNodes.SelectMany(c => c.Dependencies).Distinct()));

			return rtn;
		}
	}

    /// <summary>
    /// The color property type starts at DefaultColorValue; the dimmer range 0..100 matches the
    /// percent handled in handleDimmerValue.
    /// </summary>
    protected override IPropertyType getPropTypeInstance(IDeviceProperty prop) {
        if (prop is ColorProperty) {
            var tmp = new ColorType();
            tmp.ColorValue = DefaultColorValue;
            return tmp;
        } else if (prop is DimmerProperty)
            return new IntensityType<double>(0, 100);
        else if (prop is StrobeProperty)
            return new StrobeType(StrobeEmulator.EMULATOR_MIN, StrobeEmulator.EMULATOR_MAX);
        else if (prop is ColortempProperty) {
			// _colortempNodes is sorted ascending, so the first and last entries give the range,
			// e.g. 2700 to 6500 K; this branch is reached only when the property was created,
			// which requires that list to be non-empty.
			var low = _colortempNodes.First().Colortemp.Value;
			var high = _colortempNodes.Last().Colortemp.Value;
            return new KelvinType(low, high);
        } else
            return null;
    }

    protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop) {
        // Child metadata is added in a fixed order: red, green, blue, then the custom nodes in
        // display-name order.
        HALDevicePropertyMetadata rtn = new HALDevicePropertyMetadata(-1, -1, -1, -1);

        rtn.AddChildMetadata(_redNode.getHalMetadata(prop));
        rtn.AddChildMetadata(_greenNode.getHalMetadata(prop));
        rtn.AddChildMetadata(_blueNode.getHalMetadata(prop));

		foreach(var n in _customColorNodes) {
			rtn.AddChildMetadata(n.getHalMetadata(prop));
        }

        return rtn;
    }

    /// <summary>
    /// Union of the channels of all nested nodes, with duplicates removed.
    /// </summary>
    protected override IEnumerable<string> getDependencies() {
        var rtn = _redNode.Dependencies.Concat(_greenNode.Dependencies).Concat(_blueNode.Dependencies);

		if (_customColorNodes.Count > 0)
            rtn = rtn.Concat(_customColorNodes.SelectMany(c => c.Dependencies));

        return rtn.Distinct();
    }

	public IEnumerable<string> Dependencies {
		get {
			return getDependencies();
		}
	}

    /// <summary>
    /// Passes ownership of a dependency to every nested node that lists it; the result comes from
    /// the base hook alone.
    /// </summary>
    protected override bool setDependencyOwnerHook(string dependend) {
        var tmp = base.setDependencyOwnerHook(dependend);

        if (_redNode.Dependencies.Contains(dependend))
            _redNode.setDependencyOwner(dependend);

        if (_greenNode.Dependencies.Contains(dependend))
            _greenNode.setDependencyOwner(dependend);

        if (_blueNode.Dependencies.Contains(dependend))
            _blueNode.setDependencyOwner(dependend);

        foreach (var n in _customColorNodes.Where(c => c.Dependencies.Contains(dependend)))
            n.setDependencyOwner(dependend);

        return tmp;
    }

    /// <summary>
    /// Blackout gives the color's blackout value and a dimmer of 0 percent; other properties use
    /// the base value.
    /// </summary>
    protected override object getPropBlackoutValue(IDeviceProperty prop) {
        if (prop is ColorProperty)
            return LumosColor.BLACKOUT_VALUE;
        else if (prop is DimmerProperty)
            return 0.0;
        else
            return base.getPropBlackoutValue(prop);
    }

    protected override object getPropHighlightValue(IDeviceProperty prop) {
        if (prop is ColorProperty)
            return LumosColor.HIGHLIGHT_VALUE;
        else if (prop is DimmerProperty)
            return 100.0;
        else
            return base.getPropHighlightValue(prop);
    }

    protected override IDeviceProperty SingleHandleProperty {
        get {
            return ColorProperty;
        }
    }

    /// <summary>
    /// Beside the default color, one enum parameter is added for the white mix mode when white is
    /// available, and one per non-white custom channel, each prefixed with the channel display name
    /// so the get and set lookups can match it by prefix.
    /// </summary>
    protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop) {
        var rtn = base.getPropParameters(prop);

        if (prop is ColorProperty) {
            rtn.Add(new DevicePropertyParameter(PARA_DEFAULT_COLOR, typeof(Color)));

            if (HasTrueWhite)
                rtn.Add(ParameterTools.GetParameterFromEnum<ERGBWLogicHandling, DevicePropertyParameter>(GetParameterInstance));
            foreach (CustomColorHandlerNode node in _customColorNodes) {
                if (node is SomeWhiteColorHandlerNode)
                    continue;
                var cName = node.ColorChannelDisplayName;
                rtn.Add(ParameterTools.GetParameterFromEnum<ERGBPlusLogicHandling, DevicePropertyParameter>(
                    (name, displayName, paraType, enumValues) =>
                    GetParameterInstance(cName + name, cName + " " + displayName, paraType, enumValues)));
            }
        }

        return rtn;
    }

    protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop) {
        // The white mode is handled only when white is available; other names ending in
        // AutomixMode are matched to the first node, in display-name order, whose display name
        // starts the parameter name.
        if (HasTrueWhite && parameter.Name.Equals("WhiteAutomixMode")) {
            return this.RGBWLogic.Mode.GetValueContainer();
        } else if (parameter.Name.EndsWith("AutomixMode")) {
            var n = _customColorNodes.OfTypeExactly<CustomColorHandlerNode>().FirstOrDefault(n2 => parameter.Name.StartsWith(n2.ColorChannelDisplayName));
            if (n != null) {
                return n.Mode.GetValueContainer();
            }
        }

        if (parameter.Name.Equals(PARA_DEFAULT_COLOR)) {
            return DefaultColorValue;
        }

        return base.getPropParameter(parameter, prop);
    }

    protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
        if (HasTrueWhite && parameter.Name.Equals("WhiteAutomixMode")) {
            // Values not holding an ERGBWLogicHandling are rejected with false instead of changing
            // the mode.
            if (value.HasValue<ERGBWLogicHandling>()) {
                this.RGBWLogic.Mode = value.GetValue<ERGBWLogicHandling>();
                return true;
            } else
                return false;
        } else if (parameter.Name.EndsWith("AutomixMode")) {
            // Names with no matching channel return false instead of falling back to the base
            // handler.
            var node = _customColorNodes.OfTypeExactly<CustomColorHandlerNode>().FirstOrDefault(n => parameter.Name.StartsWith(n.ColorChannelDisplayName));
            if (node == null)
                return false;
            if (value.HasValue<ERGBPlusLogicHandling>()) {
                node.Mode = value.GetValue<ERGBPlusLogicHandling>();
                return true;
            } else
                return false;
        } else if (parameter.Name.Equals(PARA_DEFAULT_COLOR)) {
            // The value is cast without a type check; testPropParameter performs the Color check.
            DefaultColorValue = (Color)value;
            return true;
        }

        return base.setPropParameter(parameter, value, prop);
    }

    /// <summary>
    /// Checks that a value fits a parameter, using the same name rules as setPropParameter.
    /// </summary>
    protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
        if (parameter.Name.Equals("WhiteAutomixMode"))
            return value.HasValue<ERGBWLogicHandling>();

        if (parameter.Name.EndsWith("AutomixMode")) {
            if (!_customColorNodes.OfTypeExactly<CustomColorHandlerNode>().Any(n => parameter.Name.StartsWith(n.ColorChannelDisplayName)))
                return false;
            return value.HasValue<ERGBPlusLogicHandling>();
        }

        if (parameter.Name.Equals(PARA_DEFAULT_COLOR))
            return value is Color;
        else
            return base.testPropParameter(parameter, value, prop);
    }

    /// <summary>
    /// Builds a fixed-enum parameter and sets its display name; used both directly and through the
    /// channel-prefixing lambda in getPropParameters.
    /// </summary>
    private DevicePropertyParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues) {
        var rtn = new DevicePropertyParameter(name, paraType, EGenericParameterOptions.FIXED_ENUM, enumValues);
        rtn.DisplayName = displayName;
        return rtn;
    }
}
}
