/*
 * Configures a DMX device from a DDF XML resource. Setting DDFSourceFile loads the resource and
 * checks it against a schema file if one exists. It then parses the root attributes, the first
 * information node, each functions node (as a beam) and the first procedures node. If the named
 * DDF resource is missing, a DDF library ID read by BeforeLoadHook is used to search all DDF
 * resources for a replacement, so that hook must run before the source file is set. Changing the
 * start address clears the DMX register created in initialize and raises DMXAddressesChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.HAL;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Devices
{
	public sealed class DMXDevice : AbstractDevice
	{
		public static readonly String DMX_DEVICE_TYPE_NAME = "DMXDevice";

		private readonly WriteOnce<int> dmxAddressCount = new WriteOnce<int>("DMXAddressCount", false);

		private DMXAddress dmxAddress;

		private readonly WriteOnce<String> ddfSourceFile;

		private readonly WriteOnce<String> ddfLibIdLoaded = new WriteOnce<String>("DDFLibIDLoaded", false);

		private readonly WriteOnce<String> ddfLibIdXML = new WriteOnce<String>("DDFLibIDXML", false);

		/// <summary>
		/// Name of a DDF that failed to load, kept so AfterLoadHook can put it in the root cause it
		/// reports.
		/// </summary>
		private String expectedDDFSourceFile;

		private static readonly ILumosLog log = LumosLogger.getInstance(typeof (DMXDevice));

		public event EventHandler<DMXAddressChangedEventArgs> DMXAddressesChanged;

		#region Constructor

		public DMXDevice(string id) : this(id, null)
		{
		}

		public DMXDevice(string id, IDevice parentDevice) : base(id, parentDevice)
		{
			ddfSourceFile = new WriteOnce<string>("DDFSourceFile", true);
		}

		#endregion

		public override string Type
		{
			get { return DMX_DEVICE_TYPE_NAME; }
		}

		public IDMXRegister DMXRegister { get; private set; }

		public DMXAddress DMXStartAddress
		{
			get { return dmxAddress; }
			// Passes the previous address along so listeners get both the new and the old value.
			private set
			{
				DMXAddress oldAddress = dmxAddress;
				dmxAddress = value;
				OnDMXAddressesChanged(value, oldAddress);
			}
		}

		public DeviceColor DeviceColor { get; private set; }

		public int DMXAddressCount
		{
			get { return (int) dmxAddressCount; }
			set { dmxAddressCount.Value = value; }
		}

		public string DDFSourceFile
		{
			get { return ddfSourceFile; }
			set
			{
				// A second assignment throws even when the same file name is given again.
				if (ddfSourceFile.HasValue) throw new InvalidOperationException("DDFSourceFile has already been set!");
				if (ResourceManager.getInstance().existsResource(EResourceDataType.DDF, value))
				{
					LoadXML(value);
				}
				else
				{
					// try to find file with matching ddf-library-id
					if (ddfLibIdLoaded.HasValue)
					{
						log.Warn("DDF File {0} not found, but DDFLib-ID {1} stored. Trying to find DDF File using the ID.", value, ddfLibIdLoaded.Value);
						// Select is lazy, so DDF resources are loaded and their library IDs read
						// one by one only until the first match with the ID from the saved
						// project.
						var found =
							ResourceManager
								.getInstance()
								.allResources(EResourceDataType.DDF)
								.Select(c => new {Meta = c, DDFLibID = DDFTools.ReadDDFLibIDFromDDF(ResourceManager.getInstance().loadResource(EResourceDataType.DDF, c.Name).ToMS())})
								.FirstOrDefault(c => Equals(c.DDFLibID, ddfLibIdLoaded.Value));

						if (found != null)
						{
							LoadXML(found.Meta.Name);
							log.Warn("Found DDF File with same DDFLib-ID {0} as replacement for {1}: {2}", ddfLibIdLoaded.Value, value, found.Meta.Name);
							return;
						}
						log.Error("No DDF with DDFLib-ID {0} found.", ddfLibIdLoaded.Value);
					}
					// Reached when there is no stored ID or no resource matched it; the name is
					// remembered before throwing so the later load error can name the file.
					expectedDDFSourceFile = value;
					throw new FileNotFoundException("The DDF File couldn't be found: " + value, value);
				}
			}
		}

		/// <summary>
		/// ddfSourceFile is assigned only after parseDDF succeeds, so any exception leaves the
		/// device without a source file and AfterLoadHook then reports it.
		/// </summary>
		private void LoadXML(String ddfFile)
		{
			using (Stream ddfFileStream = ResourceManager.getInstance().loadResource(EResourceDataType.DDF, ddfFile).ToMS())
			{
				XmlDocument ddf = new XmlDocument();
				String schemaFile = "symefen3-ddf.xsd";
				// The schema path is relative, so it is resolved against the process's current
				// directory; without the file the DDF is loaded unvalidated.
				if (File.Exists(schemaFile))
				{
					XmlSchema schema;
					using (XmlTextReader reader = new XmlTextReader(schemaFile))
						schema = XmlSchema.Read(reader, SchemaValidationHandler);
					ddf.Schemas.Add(schema);
					ddf.Load(ddfFileStream);

					// Validation problems only reach DocumentValidationHandler, which logs them;
					// they do not stop parsing.
					ddf.Validate(DocumentValidationHandler);
				}
				else
				{
					ddf.Load(ddfFileStream);
				}
				try
				{
					parseDDF(ddf, ddfFile);
				}
				catch (XmlParseException ex)
				{
					ex.Filename = ddfFile;
					// Each error node is mapped to a line by rereading the resource; entries are
					// -1 where FindLineNumber cannot locate the node.
					ex.Linenumbers = ex.ErrorNodes.Select(c => FindLineNumber(ddfFile, c)).ToArray();
					expectedDDFSourceFile = ddfFile;
					throw;
				}
				ddfSourceFile.Value = ddfFile;
			}
		}

		private static void SchemaValidationHandler(object sender, ValidationEventArgs args)
		{
			if (args.Severity == XmlSeverityType.Warning) log.Warn(args.Message);
			else log.Error(args.Message);
		}

		private static void DocumentValidationHandler(object sender, ValidationEventArgs args)
		{
			if (args.Severity == XmlSeverityType.Warning) log.Warn(args.Message);
			else log.Error(args.Message);
		}

		/// <summary>
		/// Prefers the ID from the loaded DDF's information node, so the saved project records the
		/// DDF actually in use, for example a replacement found by ID; otherwise it keeps the ID
		/// that was read from the project.
		/// </summary>
		protected override void BeforeSaveHook(ManagedTreeItem item, LumosIOContext context)
		{
			base.BeforeSaveHook(item, context);
			if (ddfLibIdXML.HasValue) item.setValue("DDFLibID", ddfLibIdXML.Value);
			else if (ddfLibIdLoaded.HasValue) item.setValue("DDFLibID", ddfLibIdLoaded.Value);
		}

		protected override void BeforeLoadHook(ManagedTreeItem item, LumosIOContext context)
		{
			base.BeforeLoadHook(item, context);
			// Stored before the device parameters are applied so the DDFSourceFile setter can fall
			// back to a search by ID.
			if (item.hasValue<string>("DDFLibID")) ddfLibIdLoaded.Value = item.getValue<string>("DDFLibID");
		}

		protected override void AfterLoadHook(ManagedTreeItem item, LumosIOContext context)
		{
			base.AfterLoadHook(item, context);
			// A load that left no DDF set is turned into an ItemLoadException whose root cause
			// carries the expected file name, which can be null.
			if (!ddfSourceFile.HasValue)
			{
				var e = new ItemLoadException(Translatable._("Device {0} was not loaded properly. No DDF File loaded", Name));
				e.RootCause = ItemLoadException.MISSING_DDF_CAUSE + expectedDDFSourceFile;
				throw e;
			}
		}

		public override void initialize()
		{
			// One register per device, named from its ID; it stays null until initialize runs,
			// which OnDMXAddressesChanged allows for.
			DMXRegister = DMXOutputUniverse.getInstance().createRegister("Device-" + ID);
			base.initialize();
		}

		public override void shutdown()
		{
			if (DMXRegister != null)
			{
				DMXRegister.Dispose();
				DMXRegister = null;
			}

			base.shutdown();
		}

		private void OnDMXAddressesChanged(DMXAddress newAddress, DMXAddress oldAddress)
		{
			// Clears values written at the old address before listeners react to the move.
			if (DMXRegister != null) DMXRegister.clearRegister();
			if (DMXAddressesChanged != null) DMXAddressesChanged(this, new DMXAddressChangedEventArgs(newAddress, oldAddress));
		}

		protected override IEnumerable<DeviceParameter> ParametersInternal
		{
			get
			{
				yield return new DeviceParameter(DeviceParameter.PARA_DMX_START_ADDRESSES, typeof(DMXAddress));
				yield return new DeviceParameter(DeviceParameter.PARA_DMX_ADDRESS_COUNT, typeof(int), EGenericParameterOptions.NoMIDLUmbindExport | EGenericParameterOptions.Hidden | EGenericParameterOptions.ReadOnly);
				yield return new DeviceParameter(DeviceParameter.PARA_DDF_SOURCE_FILE, typeof(string), EGenericParameterOptions.NoMIDLUmbindExport | EGenericParameterOptions.Hidden | EGenericParameterOptions.ReadOnly);
				EGenericParameterOptions options = EGenericParameterOptions.NoMIDLUmbindExport | EGenericParameterOptions.ReadOnly;
				// Colour is exposed per beam only when the DDF produced more than one beam.
				if (Beams.Count > 1) options |= EGenericParameterOptions.PerBeam;
				yield return new DeviceParameter(DeviceParameter.PARA_DEVICE_COLOR, typeof(DeviceColor), options);
			}
		}

		protected override object getParameterInternal(DeviceParameter parameter)
		{
			String pname = parameter.Name;
			if (Equals(pname, DeviceParameter.PARA_DMX_START_ADDRESSES)) return dmxAddress;
			if (Equals(pname, DeviceParameter.PARA_DMX_ADDRESS_COUNT)) return DMXAddressCount;
			if (Equals(pname, DeviceParameter.PARA_DDF_SOURCE_FILE)) return DDFSourceFile;
			if (Equals(pname, DeviceParameter.PARA_DEVICE_COLOR)) return DeviceColor;

			return base.getParameterInternal(parameter);
		}

		protected override bool setParameterInternal(DeviceParameter parameter, object value, out object valueToSend)
		{
			valueToSend = null;
			String pname = parameter.Name;
			bool result = false;
			// A null or empty string resets to a default DMXAddress, "other" strings are parsed,
			// and numeric values go through DMXAddress.FromInt; valueToSend returns the resulting
			// address.
			if (Equals(pname, DeviceParameter.PARA_DMX_START_ADDRESSES))
			{
				result = true;
				if (value is DMXAddress)
				{
					DMXStartAddress = (DMXAddress) value;
				}
				else if (value is String || value == null)
				{
					if (!String.IsNullOrEmpty((String) value)) DMXStartAddress = DMXAddress.FromString((String) value);
					else DMXStartAddress = new DMXAddress();
				}
				else if (value.IsNumeric()) DMXStartAddress = DMXAddress.FromInt(Convert.ToInt32(value));
				valueToSend = DMXStartAddress;
			}
			else if (Equals(pname, DeviceParameter.PARA_DDF_SOURCE_FILE))
			{
				result = true;
				DDFSourceFile = (String) value;
			}
			else if (Equals(pname, DeviceParameter.PARA_DEVICE_COLOR))
			{
				result = true;
				// A value that is not a DeviceColor is cast to Color and converted to a
				// DeviceColor.
				DeviceColor dcolor = value as DeviceColor;
				if (dcolor != null) DeviceColor = dcolor;
				else DeviceColor = (Color) value;
			}
			else result = base.setParameterInternal(parameter, value, out valueToSend);
			return result;
		}

		/// <summary>
		/// Accepts the same forms that setParameterInternal handles for the start address, but a
		/// non-empty string must parse with TryFromString.
		/// </summary>
		protected override bool testParameterInternal(DeviceParameter parameter, object value)
		{
			String pname = parameter.Name;
			if (Equals(pname, DeviceParameter.PARA_DMX_START_ADDRESSES))
			{
				if (value is DMXAddress) return true;
				if (value is String || value == null) return String.IsNullOrEmpty((String) value) ||
				                                             DMXAddress.TryFromString((String) value, out _);
				return value.IsNumeric();
			}

			return base.testParameterInternal(parameter, value);
		}

		#region Parse DDF

		/// <summary>
		/// Root attributes in the skip list are ignored. Colour and image are applied only if not
		/// already set. Any other attribute with a non-blank value becomes device config, with a
		/// lower-cased key and a trimmed value.
		/// </summary>
		private void parseDDF(XmlDocument ddf, String filename)
		{
			XmlNode documentElement = ddf.DocumentElement;
			// Beams are numbered from 1 in the order of the functions nodes, so a DDF with two
			// functions nodes yields beams 1 and 2.
			uint beamUri = 1;

			foreach (XmlAttribute attr in documentElement.Attributes)
			{
				switch (attr.Name.ToLowerInvariant())
				{
					case "ddfversion":
					case "dmxcversion":
					case "dmxaddresscount":
					case "type":
						continue;
					case "defaultdisplaycolor":
						String colorStr = attr.Value;
						Color color;
						if (ColorTools.TryString2Color(colorStr, out color))
						{
							if (DeviceColor == null) DeviceColor = color;
						}
						else log.Warn("Invalid or not existing Device Color \"{0}\" in DDF {1}!", colorStr, filename);
						continue;
					case "image":
						var imageStr = attr.Value;
						if (String.IsNullOrEmpty(imageStr) ||
						    !ResourceManager.getInstance().existsResource(EResourceDataType.Image, imageStr))
						    log.Warn("Invalid or not existing Device Image \"{0}\" in DDF {1}!", imageStr, filename);
						else { if (Image == null) Image = imageStr; }
						continue;
				}
				if (!String.IsNullOrWhiteSpace(attr.Value)) SetDeviceConfig(attr.Name.ToLowerInvariant(), attr.Value.Trim());
			}

			bool informationGathered = false, procedureGathered = false;
			XmlNode[] childNodes = documentElement.ChildNodes.GetChildNodes();
			foreach (XmlNode xmlNode in childNodes)
			{
				switch (xmlNode.Name.ToLowerInvariant())
				{
					case "information":
						if (informationGathered)
						{
							log.Warn("Already found an Information Node in DDF {0}. Further Information Nodes will be ignored.",
							         filename);
						}
						else
						{
							parseInformationNode(xmlNode);
							informationGathered = true;
						}
						break;
					case "functions":
						addBeam(new DeviceBeam(this, beamUri++, new DDFParseContext(xmlNode)));
						break;
					case "procedures":
						if (procedureGathered)
						{
							log.Warn("Already found a Procedure Node in DDF {0}. Further Procedures Nodes will be ignored.",
							         filename);
						}
						else
						{
							parseProcedureNode(xmlNode);
							procedureGathered = true;
						}
						break;
					default:
						log.Warn("Unknown XML Node \"{0}\" in DDF: {1}!", xmlNode.Name, filename);
						break;
				}
			}
		}

		protected override bool parseInformationChildNodeHook(XmlNode childNode)
		{
			if (childNode.Name.EqualsIgnoreCase("ddf-library-id"))
			{
				// Captured from the DDF itself so BeforeSaveHook can persist it in preference to
				// the ID from the project.
				ddfLibIdXML.Value = childNode.InnerText;
				return true;
			}
			return base.parseInformationChildNodeHook(childNode);
		}

		/// <summary>
		/// Builds a stack from the node up through its element ancestors, with the root element on
		/// top. It then walks a fresh reader down that path: at each level it moves to the first
		/// child element and skips elements until it reaches the child's index. For example, a node
		/// that is the third element under the root's second element skips one element, then two,
		/// and returns the reader's line. The result is -1 if there is no line info, the root name
		/// differs, or a child is not found.
		/// </summary>
		private static int FindLineNumber(String filename, XmlNode node)
		{
			using (Stream xmlStream = ResourceManager.getInstance().loadResource(EResourceDataType.DDF, filename).ToMS())
			using (var reader = XmlReader.Create(xmlStream, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore }))
			{
				var stack = new Stack<XmlNode>();
				stack.Push(node);
				while (stack.Peek().ParentNode != null && stack.Peek().ParentNode.NodeType == XmlNodeType.Element)
					stack.Push(stack.Peek().ParentNode);
				var info = reader as IXmlLineInfo;
				if (info != null && info.HasLineInfo())
				{
					// first element is the "Document node"
					do reader.Read(); while (reader.NodeType != XmlNodeType.Element);
					// skip Document node
					if (reader.Name.Equals(stack.Peek().Name))
					{
						XmlNode current = null;
						// skip all elements on stack except the last
						while (stack.Count > 1)
						{
							do reader.Read(); while (reader.NodeType != XmlNodeType.Element);
							current = stack.Pop();
							int relChildPos = FindChildPos(current, stack.Peek());
							if (relChildPos < 0) return -1;
							// The counter advances only when Skip lands on an element, so
							// whitespace and other non-element nodes between siblings are passed
							// over without counting.
							for (int i = 0; i < relChildPos;)
							{
								reader.Skip();
								if (reader.NodeType == XmlNodeType.Element) i++;
							}
						}
						return info.LineNumber;
					}
				}
			}
			//NOTE: will not find CDATA / comments
			return -1;
		}

		/// <summary>
		/// Returns the zero-based index of child among root's element children only, matched by
		/// node identity, or -1 when it is not among them.
		/// </summary>
		private static int FindChildPos(XmlNode root, XmlNode child)
		{
			int pos = 0;
			foreach (var node in root.ChildNodes.Cast<XmlNode>().Where(c => c.NodeType == XmlNodeType.Element))
			{
				if (node.Equals(child)) return pos;
				pos++;
			}
			return -1;
		}
		#endregion

		public override IEnumerable<org.symefen.lumos.Kernel.Resource.ResourceReference> ProjectReferences
		{
			get
			{
				// A null base list becomes empty, and the DDF is added as a resource reference
				// only once a source file is set.
				IEnumerable<org.symefen.lumos.Kernel.Resource.ResourceReference> baseReferences = base.ProjectReferences.NullToEmpty();
				if (DDFSourceFile != null)
					baseReferences = baseReferences.Append(new[] {new org.symefen.lumos.Kernel.Resource.ResourceReference(EResourceDataType.DDF, DDFSourceFile)});
				return baseReferences;
			}
		}
	}

	#region EventArgs

	/// <summary>
	/// Carries both addresses so handlers can release the old range and claim the new one.
	/// </summary>
	public class DMXAddressChangedEventArgs : EventArgs
	{
		public readonly DMXAddress NewDMXAddress;
		public readonly DMXAddress OldDMXAddress;

		public DMXAddressChangedEventArgs(DMXAddress newDmxaddress, DMXAddress oldDmxaddress)
		{
			NewDMXAddress = newDmxaddress;
			OldDMXAddress = oldDmxaddress;
		}
	}

	#endregion
}
