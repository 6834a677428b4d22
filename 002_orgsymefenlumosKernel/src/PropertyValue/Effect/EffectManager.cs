/*
 * Keeps one prototype instance per effect type and uses it to serve several kernel services.
 * Assembly scanning feeds `registerEffect`, which fills `registeredEffects`. The
 * attachable-provider members then look effects up by `Name`. They create fresh instances, load
 * saved ones, choose adapters and decide attachability from converter cardinalities. The
 * resource-provider members render a PNG preview curve from an effect's picture data. Every read
 * or write of `registeredEffects` takes a lock on that list.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
	public class EffectManager : AbstractManagerAndService, ILumosManager, IManager, IAttachableProvider, IResourceProvider, IAssemblyListener
	{
		/// <summary>
		/// Prototypes only, never handed out for editing. `registerEffect` rejects a second entry
		/// with the same runtime type or the same `Name`, so a lookup by `Name` finds at most one
		/// entry.
		/// </summary>
		private readonly List<IPropertyValueEffect> registeredEffects = new List<IPropertyValueEffect>();

		/// <summary>
		/// Eagerly created singleton; the private constructor means `getInstance` is the only way
		/// to reach it.
		/// </summary>
		private static readonly EffectManager instance = new EffectManager();
		private const string EFFECT_MANAGER_RESOURCE_PREFIX = "EffectManager.EffectImage";

		private EffectManager()
		{
		}

		public static EffectManager getInstance()
		{
			return instance;
		}

		/// <summary>
		/// Registers the two naming mappings and the three provider/listener hooks before calling
		/// `initializeManager`. `shutdown` removes only the two naming mappings, after
		/// `shutdownManager`.
		/// </summary>
		void IManager.initialize()
		{
			NamingManager.getInstance().registerMapping("EffectManager", lookupEffectManager);
			NamingManager.getInstance().registerMapping("Effect", lookupEffect);
			AttachableManager.getInstance().registerAttachableProvider(this);
			ResourceManager.getInstance().registerResourceProvider(this);
			AssemblyManager.getInstance().registerAssemblyListener(this);
			initializeManager();
		}

		void IManager.shutdown()
		{
			shutdownManager();
			NamingManager.getInstance().deregisterMapping("Effect");
			NamingManager.getInstance().deregisterMapping("EffectManager");
		}

		/// <summary>
		/// Lists the six managers whose services this class calls during its own work.
		/// </summary>
		ReadOnlyCollection<Type> IManager.ManagerDependencies
		{
			get
			{
				var ret = new List<Type>();
				ret.Add(typeof (NamingManager));
				ret.Add(typeof (CacheManager));
				ret.Add(typeof (AttachableManager));
				ret.Add(typeof (ResourceManager));
				ret.Add(typeof (ConverterManager));
				ret.Add(typeof (AssemblyManager));
				return ret.AsReadOnly();
			}
		}

		/// <summary>
		/// Throws `ArgumentNullException` for null. Throws `AlreadyRegisteredException` if any
		/// entry shares the runtime type or the case-sensitive `Name`, e.g. a second class also
		/// named "Sine" is refused even though its type differs.
		/// </summary>
		public void registerEffect(IPropertyValueEffect effect)
		{
			if (effect == null) throw new ArgumentNullException("effect");
			lock (registeredEffects)
			{
				foreach (var c in registeredEffects)
					if (c.GetType() == effect.GetType() || c.Name.Equals(effect.Name))
						throw new AlreadyRegisteredException("A Effect from this Type / Name is already Registered");
				registeredEffects.Add(effect);
			}
		}

		/// <summary>
		/// Returns a copy built under the lock, so callers can enumerate it without holding the
		/// lock while registration continues.
		/// </summary>
		private ReadOnlyCollection<IGUIPropertyValueEffect> RegisteredEffects
		{
			get
			{
				lock (registeredEffects)
				{
					return registeredEffects.Cast<IGUIPropertyValueEffect>().ToList().AsReadOnly();
				}
			}
		}

		/// <summary>
		/// "Effect" covers whole properties and "Effect+Context" covers sub-properties, matching
		/// the two adapter classes chosen in `createAdapter`.
		/// </summary>
		IEnumerable<string> IAttachableProvider.AttachableTypeNames
		{
			get
			{
				yield return "Effect";
				yield return "Effect+Context";
			}
		}

		IPropertyAttachable IAttachableProvider.createNewInstance(AttachableMetadata data)
		{
			return getEffectInstance(data.Name);
		}

		/// <summary>
		/// Whole property: attachable only if a converter exists from the current value's type to
		/// the effect's cardinality. Sub-property: its filter context must exist and have the
		/// effect's cardinality. With `StartIndex` 2 and cardinality 3, some converter cardinality
		/// must be at least 5. With a negative `StartIndex`, only cardinality 1 on an `ILumosValue`
		/// qualifies. Unknown names give false.
		/// </summary>
		bool IAttachableProvider.canAttachTo(AttachableMetadata data, AttachableParameterBag bag, IDevicePropertyBase destProperty)
		{
			lock (registeredEffects)
			{
				var e = registeredEffects.FirstOrDefault(c => c.Name.Equals(data.Name));
				if (e != null)
				{
					if (destProperty is IDeviceProperty)
					{
						var val = ((IDeviceProperty) destProperty).getValueInstance().Value;
						return ConverterManager.getInstance().hasConverter(val.GetType(), e.Cardinality);
					}
					if (destProperty is IDeviceSubProperty)
					{
						var ctx = ((IDeviceSubProperty) destProperty).FilterContext;
						if (ctx == null) return false;
						if (ctx.Cardinality != e.Cardinality) return false;
						var val = destProperty.RootDeviceProperty.getValueInstance().Value;
						if (ctx.StartIndex >= 0)
						{
							if (ConverterManager.getInstance().getConverterCardinalities(val.GetType()).Any(c => c >= ctx.StartIndex + ctx.Cardinality))
								return true;
						}
						else
							return ctx.Cardinality == 1 && val is ILumosValue;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// A saved item must carry "Name". With "IsAdapterFor" equal to "Effect" an `EffectAdapter`
		/// is loaded; any other value loads a `ContextBasedEffectAdapter`. Without that key the
		/// item is a bare effect, and the stored name "Square" is read as "Rectangle".
		/// </summary>
		IPropertyAttachable IAttachableProvider.createSavedInstance(ManagedTreeItem item, LumosIOContext context)
		{
			if (!item.hasValue<string>("Name")) throw ItemLoadException.UnableToLoadIn("Name", "Effect", "EffectManager");
			if (item.hasValue<string>("IsAdapterFor"))
			{
				IPropertyValueFilterAdapter filterAdp;
				var isAdp = item.getValue<string>("IsAdapterFor");
				if (isAdp == "Effect")
					filterAdp = new EffectAdapter();
				else
					filterAdp = new ContextBasedEffectAdapter();
				filterAdp.loadFromManagedTree(item, context);
				return filterAdp;
			}
			else
			{
				//To support backwards compability:
				var name = item.getValue<string>("Name");
				name = "Square".Equals(name) ? "Rectangle" : name;
				var effect = getEffectInstance(name);
				try
				{
					effect.loadFromManagedTree(item, context);
				}
				catch (ItemLoadException e)
				{
					// Logs which effect failed, then rethrows the original exception unchanged.
					log.Error("Exception loading Filter {0}: {1}", effect.Name, e.Message);
					throw;
				}
				return effect;
			}
		}

		ReadOnlyCollection<AttachableMetadata> IAttachableProvider.AvailableAttachables
		{
			// Resource keys take the form prefix + "." + `Name`, e.g.
			// "EffectManager.EffectImage.Sine". `existsResource` and `loadResource` match against
			// exactly this string.
			get { return RegisteredEffects.Cast<IPropertyValueEffect>().Select(e => new AttachableMetadata(e.Name, e.Type, e.AttachableGroup, EFFECT_MANAGER_RESOURCE_PREFIX + "." + e.Name, e.Cardinality)).ToList().AsReadOnly(); }
		}

		/// <summary>
		/// Sub-properties get the context-based adapter and whole properties the plain one. Any
		/// attachable that is not an effect throws `ArgumentException`.
		/// </summary>
		IPropertyValueFilterAdapter IAttachableProvider.createAdapter(IPropertyAttachable toAdapt, IDevicePropertyBase destProperty)
		{
			var effect = toAdapt as IPropertyValueEffect;
			if (effect != null)
			{
				if (destProperty.IsSubProperty)
					return new ContextBasedEffectAdapter();
				return new EffectAdapter();
			}
			throw new ArgumentException("Wrong Type of Attachable suplied: " + toAdapt.GetType().Name, "toAdapt");
		}

		Type IAttachableProvider.getInstanceTypeForAttachable(AttachableMetadata m)
		{
			lock (registeredEffects)
			{
				var e = registeredEffects.FirstOrDefault(c => c.Name.Equals(m.Name));
				return e != null ? e.GetType() : null;
			}
		}

		OperationsMetadata IAttachableProvider.getOperationsData(AttachableMetadata m)
		{
			lock (registeredEffects)
			{
				var e = registeredEffects.FirstOrDefault(c => c.Name.Equals(m.Name));
				if (e != null)
				{
					return new OperationsMetadata(e.Cardinality);
				}
			}
			return null;
		}

		/// <summary>
		/// Builds a new object of the prototype's runtime type through its parameterless
		/// constructor, so callers never share or change the registered prototype. An unknown name
		/// throws `NotRegisteredException`.
		/// </summary>
		private IPropertyValueEffect getEffectInstance(String name)
		{
			lock (registeredEffects)
			{
				var effekt = registeredEffects.FirstOrDefault(c => c.Name.Equals(name));
				if (effekt != null)
				{
					var e = (IPropertyValueEffect) Activator.CreateInstance(effekt.GetType());
					return e;
				}
			}
			throw new NotRegisteredException("A Effect for this name is not Registered: " + name);
		}

		/// <summary>
		/// Looks up the property value first. If none exists, it looks up the sub-property's root
		/// property. Without an `effectID`, it takes the first effect inside any filter adapter and
		/// prefers a clone of its first fanned child when there is one. With an `effectID`, it
		/// clones the effect with that ID. Any miss returns null.
		/// </summary>
		public IPropertyValueEffect GetEffectByID(ISession session, string groupID, string propID, string effectID)
		{
			var propVal = session.SessionProgrammer.getPropertyValue(groupID, propID, null, null, false);
			if (propVal == null)
			{
				//Is this a sub property?
				var subP = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
				if (subP != null)
					propVal = session.SessionProgrammer.getPropertyValue(groupID, subP.RootDeviceProperty.ID, null, null, false);
			}
			if (propVal != null && !propVal.ValueFilter.Empty()) {
				if (string.IsNullOrEmpty(effectID))
				{
					var f = propVal.ValueFilter.OfType<IPropertyValueFilterAdapter>().SelectMany<IPropertyValueFilterAdapter, IPropertyAttachable>(c => c).OfType<IPropertyValueEffect>().FirstOrDefault();
					if (f != null)
					{
						var c = f as AbstractEffect;
						if (c != null)
						{
							var ch = c.FannedChildren.FirstOrDefault();
							if (ch != null)
							{
								return (IPropertyValueEffect) ch.clone();
							}
						}
						return (IPropertyValueEffect) f.clone();
					}
				}
				else
				{
					var f = propVal.ValueFilter.OfType<IPropertyValueFilterAdapter>().SelectMany<IPropertyValueFilterAdapter, IPropertyAttachable>(c => c).OfType<IPropertyValueEffect>().FirstOrDefault(c => c.ID.Equals(effectID));
					if (f != null)
						return (IPropertyValueEffect) f.clone();
				}
			}
			return null;
		}

		/// <summary>
		/// `pointer` indexes the next unconsumed path part. No part left resolves to the manager
		/// itself, and "RegisteredEffects" resolves to the snapshot list.
		/// </summary>
		private Object lookupEffectManager(string[] parts, int pointer)
		{
			if (parts.Length == pointer)
				return this;
			if (parts[pointer].EqualsIgnoreCase("RegisteredEffects", true))
				return RegisteredEffects;
			return null;
		}

		/// <summary>
		/// Matches the next part against effect names case-sensitively and returns the registered
		/// prototype itself, not a copy.
		/// </summary>
		private Object lookupEffect(string[] parts, int pointer)
		{
			if (parts.Length > pointer)
			{
				foreach (var c in RegisteredEffects)
					if (parts[pointer].Equals(c.Name))
						return c;
			}
			return null;
		}

		string IResourceProvider.Name { get { return GetType().Name; } }

		/// <summary>
		/// Accepts keys like "32#EffectManager.EffectImage.Sine+": the size before '#' and trailing
		/// '+' characters are ignored. The remainder must equal a registered effect key or a preset
		/// key of the form prefix.Name.SavedID.
		/// </summary>
		bool IResourceProvider.existsResource(EResourceDataType type, string nameOrID)
		{
			if (!(type == EResourceDataType.LumosImageR))
				return false;
			if (nameOrID.Contains("#"))
			{
				nameOrID = nameOrID.Split('#')[1];
			}
			nameOrID = nameOrID.TrimEnd('+');
			return RegisteredEffects.Any(e => nameOrID.Equals(EFFECT_MANAGER_RESOURCE_PREFIX + "." + e.Name)) || AttachableManager.getInstance().AvailableAttachables.OfType<AttachablePresetMetadata>().Any(a => nameOrID.Equals(EFFECT_MANAGER_RESOURCE_PREFIX + "." + a.Name + "." + a.SavedID));
		}

		ReadOnlyCollection<LumosDataMetadata> IResourceProvider.allResources(EResourceDataType type)
		{
			return null;
		}

		/// <summary>
		/// The icon size defaults to 24 and is read from the part before '#' when present, so
		/// "32#…" renders at 32. A non-numeric prefix falls back to 24. Registered effects are
		/// tried first, then presets.
		/// </summary>
		byte[] IResourceProvider.loadResource(EResourceDataType type, string nameOrID)
		{
			if (!(type == EResourceDataType.LumosImageR))
				return null;

			var iconSize = 24;
			if (nameOrID.Contains("#"))
			{
				var parts = nameOrID.Split('#');
				nameOrID = parts[1];
				if (!parts[0].TryConvertToInt32(out iconSize)) iconSize = 24;
			}

			var hasPlusAtTheEnd = nameOrID.EndsWith("+");
			if (hasPlusAtTheEnd) nameOrID = nameOrID.TrimEnd('+');

			IPropertyValueEffect effect;
			effect = (IPropertyValueEffect) RegisteredEffects.FirstOrDefault(c => nameOrID.Equals(EFFECT_MANAGER_RESOURCE_PREFIX + "." + c.Name));
			if (effect == null)
			{
				var attM = AttachableManager.getInstance();
				effect = attM.createNewInstance(attM.AvailableAttachables.OfType<AttachablePresetMetadata>()
					.FirstOrDefault(a => nameOrID.Equals(EFFECT_MANAGER_RESOURCE_PREFIX + "." + a.Name + "." + a.SavedID))) as IPropertyValueEffect;
			}
			return loadResource(type, effect, iconSize);
		}

		/// <summary>
		/// One data series draws a plain curve. With two series, both are scaled with the larger
		/// multiplier so their shapes keep the same proportion. The second series' non-inverted Y
		/// then replaces the first series' X, giving an X/Y figure. Errors are logged and the
		/// method returns null.
		/// </summary>
		private byte[] loadResource(EResourceDataType type, IPropertyValueEffect effect, int iconSize)
		{
			PointF[] convertedPoints = null;
			if (effect != null)
			{
				try
				{
					var values = effect.GetPictureData(iconSize);
					var firstSeries = values.ArrayExtract(1, 0).Select(c => (float) c).ToArray();
					if (values.GetLength(0) > 1)
					{
						var secondSeries = values.ArrayExtract(1, 1).Select(c => (float) c).ToArray();
						var firstPoints = createPointsArray(firstSeries, iconSize, true);
						var secondPoints = createPointsArray(secondSeries, iconSize, false);
						if (firstPoints.Item2 > secondPoints.Item2)
							secondPoints = createPointsArray(secondSeries, iconSize, false, firstPoints.Item2);
						else if (firstPoints.Item2 < secondPoints.Item2)
							firstPoints = createPointsArray(firstSeries, iconSize, true, secondPoints.Item2);
						for (var i = 0; i < firstPoints.Item1.Length && i < secondPoints.Item1.Length; i++)
							firstPoints.Item1[i].X = secondPoints.Item1[i].Y;
						convertedPoints = firstPoints.Item1;
					}
					else
					{
						var vals = createPointsArray(firstSeries, iconSize, true);
						convertedPoints = vals.Item1;
					}
				}
				catch (Exception e)
				{
					log.ErrorOrDebug("Unable to create Preview Image for Effect: {0}", e, effect.Name);
				}
			}

			if (convertedPoints != null)
			{
				try
				{
					using (var b = createImage(convertedPoints))
					{
						using (var ms = new MemoryStream())
						{
							b.Save(ms, ImageFormat.Png);
							return ms.ToArray();
						}
					}
				}
				catch (Exception e)
				{
					log.ErrorOrDebug("Unable to create Preview Image for Effect: {0} from ImagePoints", e, effect.Name);
				}
			}
			return null;
		}

		/// <summary>
		/// Square bitmap whose side equals the point count, so each sample occupies one pixel
		/// column. The caller owns and disposes the result.
		/// </summary>
		private Bitmap createImage(PointF[] convertedPoints)
		{
			var bmp = new Bitmap(convertedPoints.Length, convertedPoints.Length);
			using (var g = Graphics.FromImage(bmp))
			{
				using (var p = new Pen(Color.Black, 1.4f))
				{
					g.SmoothingMode = SmoothingMode.HighQuality;
					g.Clear(Color.White);
					g.DrawLines(p, convertedPoints);
				}
			}
			return bmp;
		}

		/// <summary>
		/// Maps values into [`aa`, `height` − `aa`]. For min 0, max 100 and height 24, `mul` is
		/// 100/20 = 5. The value 50 maps to 12, which inverted is 12. The value 100 maps to 22,
		/// which inverted is 2. When `mul` is not positive (e.g. a flat series), the loop is
		/// skipped and every point stays (0,0).
		/// </summary>
		private Tuple<PointF[], float> createPointsArray(float[] input, float height, bool invert, float? mulExt = null)
		{
			var aa = 2;
			var min = input.Min();
			var max = input.Max();
			var mul = mulExt ?? (max - min)/(height - 2*aa);
			var psb = new PointF[input.Length];
			for (var i = 0; i < psb.Length && mul > 0; i++)
			{
				var y = (input[i] - min)/mul + aa;
				y = y.Limit(0, height);
				// The X coordinate is the sample index; invert flips Y because bitmap Y grows
				// downward.
				psb[i] = new PointF(i, invert ? height - y : y);
			}
			return Tuple.Create(psb, mul);
		}

		Type[] IAssemblyListener.ListeningTypes
		{
			// Asks the assembly scanner to report only types related to `IPropertyValueEffect`.
			get { return new[] {typeof (IPropertyValueEffect)}; }
		}

		void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
		{
			// Only public, concrete classes with a public parameterless constructor qualify, the
			// same constructor `getEffectInstance` later relies on. Any failure, including a
			// duplicate rejected by `registerEffect`, is logged and swallowed so scanning
			// continues.
			if (t.IsClass && !t.IsAbstract && t.IsPublic && t.implementsInterface(typeof (IPropertyValueEffect)) && t.hasEmptyPublicConstructor(false))
			{
				try
				{
					registerEffect((IPropertyValueEffect) Activator.CreateInstance(t));
					log.Debug("Successfull registered IPropertyValueEffect: {0}", t.Name);
				}
				catch
				{
					log.Error("Error while initializing the Effect: {0}", t);
				}
			}
		}

		/// <summary>
		/// Removing a type leaves its registered prototype in place.
		/// </summary>
		void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
		{
		}
	}
}
