/*
 * Shows one device property across all devices of a group by wrapping a single member property and
 * forwarding most identity, parent, parameter and lookup queries to it. Name and display name go
 * through the member's group formatting when it offers one. Sub-properties are built lazily: the
 * matching property is found on each device in the group, their sub-properties are merged, and
 * each is wrapped in a sub-property wrapper that is reused across rebuilds. Setting a new member
 * marks that cached list stale. Writes to name, display name and parameters throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public abstract class GroupPropertyWrapperBase : LumosRemoteObject, IDevicePropertyBase, IGUIDevicePropertyBase, ILookupable, IParameterable<DevicePropertyParameter>, IDisposable
	{
		/// <summary>
		/// Set through Member so that a change also invalidates the sub-property cache.
		/// </summary>
		private IDevicePropertyBase _member;

		private readonly IDeviceGroup parentGroup;

		/// <summary>
		/// A fresh GUID per wrapper, so ID differs from the member's and between two wrappers of
		/// the same member.
		/// </summary>
		private readonly string id;

		public abstract IDeviceProperty RootDeviceProperty { get; }

		/// <summary>
		/// Cache flag read by SubProperties; false means the next read rebuilds the list.
		/// </summary>
		private bool subpropertiesInitialized = false;
		private readonly List<IDeviceSubProperty> subproperties = new List<IDeviceSubProperty>();

		public GroupPropertyWrapperBase(IDevicePropertyBase member, IDeviceGroup parentGroup)
		{
			Member = member;
			this.parentGroup = parentGroup;
			this.id = Guid.NewGuid().ToString();
		}

		public IDevicePropertyBase Member
		{
			get
			{
				return _member;
			}
			set
			{
				if (_member != value)
				{
					_member = value;
					// Without this reset, the cached sub-properties would keep describing the
					// previous member.
					subpropertiesInitialized = false;
				}
			}
		}

		public event PropertyChangedEvent PropertyChanged
		{
			// Subscriptions go to whichever member is current at the moment of the add or remove
			// call.
			add { Member.PropertyChanged += value; }
			remove { Member.PropertyChanged -= value; }
		}
		public event EventHandler Disposed
		{
			add { Member.Disposed += value; }
			remove { Member.Disposed -= value; }
		}
		
		public IDeviceGroup ParentGroup { get { return parentGroup; } }

		public string Name
		{
			get
			{
				if (Member is IGroupPropertyBehavior)
					return ((IGroupPropertyBehavior)Member).FormatName(this);
				return ((IGUIDevicePropertyBase)Member).Name;
			}
			set { throw new InvalidOperationException(); }
		}

		public string DisplayName
		{
			get
			{
				if (Member is IGroupPropertyBehavior)
					return ((IGroupPropertyBehavior)Member).FormatDisplayName(this);
				return ((IGUIDevicePropertyBase)Member).DisplayName;
			}
			set { throw new InvalidOperationException(); }
		}
		public string ID { get { return id; } }
		string IDevicePropertyBase.PropertyName { get { return Member.PropertyName; } }

		bool IDevicePropertyBase.IsSubProperty { get { return Member.IsSubProperty; } }

		bool IDevicePropertyBase.IsInstanceOf<T>() { return Member.IsInstanceOf<T>(); }

		Type IDevicePropertyBase.GetUnwrappedType() { return Member.GetUnwrappedType(); }

		IDevice IDevicePropertyBase.ParentDevice { get { return Member.ParentDevice; } }

		IDeviceBeam IDevicePropertyBase.ParentBeam { get { return Member.ParentBeam; } }

		public SynchronizedReadOnlyCollection<IDeviceSubProperty> SubProperties
		{
			get
			{
				if (!subpropertiesInitialized)
				{
					// Needs at least one device in the group to carry the member; with none,
					// subs[0] throws.
					var subs = GroupProperties.ToList();

					//Create our list of sub properties from first one
					var result = subs[0].SubProperties.ToList();
					//Iterate through the others and add subproperties that aren't already there
					for (int i = 1; i < subs.Count; i++ )
					{
						foreach (IDeviceSubProperty c in subs[i].SubProperties)
						{
							// Contains relies on the sub-properties' Equals, so duplicates across
							// devices collapse: three devices each having sub-properties A and B
							// yield just A and B.
							if (!result.Contains(c))
								result.Add(c);
						}
					}

					//If we already have a group sub property running, use that
					for(int i = 0; i < result.Count; i++)
					{
						IDeviceSubProperty c = result[i];
						bool found = false;
						foreach (GroupSubPropertyWrapper d in subproperties)
						{
							// An existing wrapper is matched by member equality and repointed at
							// the current instance, so it keeps its identity and ID across
							// rebuilds.
							if (d.Member.Equals(c))
							{
								result[i] = d;
								found = true;
								d.Member = c;
								break;
							}
						}
						if (!found)
						{
							// Only unmatched sub-properties get a new wrapper, tied to this
							// wrapper as its parent.
							GroupSubPropertyWrapper subpropWrapper = new GroupSubPropertyWrapper(c, ParentGroup, this);
							//And build our wrapping base class
							result[i] = subpropWrapper;
						}
					}
					// Wrappers whose sub-property no longer appears in any device are dropped
					// here.
					subproperties.Clear();
					subproperties.AddRange(result);
					subpropertiesInitialized = true;
				}
				// Each read returns a new read-only view over the same cached list.
				return new SynchronizedReadOnlyCollection<IDeviceSubProperty>(subproperties, "GroupPropertyWrapper.SubProperties");
			}
		}

		public IDeviceSubProperty this[string subPropertyId]
		{
			// Returns null when no sub-property has that ID.
			get { return this.SubProperties.FirstOrDefault(c => c.ID.Equals(subPropertyId)); }
		}

		bool IDevicePropertyBase.containsSubProperty(IDeviceSubProperty prop) 
		{
			return Member.containsSubProperty(prop);
		}

		/// <summary>
		/// Resolves a path from parts[pointer]: at the end it returns this; ["SubProperty"] returns
		/// the GUI sub-property list; ["SubProperty", "x"] finds the sub-property with ID "x" and
		/// continues from pointer + 2; anything else yields null.
		/// </summary>
		public object lookupDeviceProperty(string[] parts, int pointer)
		{
			if (parts.Length == pointer)
				return this;
			if (LumosTools.EqualsIgnoreCase(parts[pointer], "SubProperty", true))
			{
				if (parts.Length == pointer + 1)
					return ((IGUIDevicePropertyBase)this).GUISubProperties;
				else
				{
					IDevicePropertyBase i = SubProperties.FirstOrDefault(c => c.ID.Equals(parts[pointer + 1]));
					if (i != null)
						return i.lookupDeviceProperty(parts, pointer + 2);
				}
			}
			return null;
		}

		EPropertyType IGUIDevicePropertyBase.PropertyType { get { return ((IGUIDevicePropertyBase)Member).PropertyType; } }

		IGUIDeviceBeam IGUIDevicePropertyBase.ParentGUIBeam { get { return ((IGUIDevicePropertyBase)Member).ParentGUIBeam; } }

		IGUIDevice IGUIDevicePropertyBase.ParentGUIDevice { get { return ((IGUIDevicePropertyBase)Member).ParentGUIDevice; } }

		protected IEnumerable<IDevicePropertyBase> GroupProperties { 
			get { 
				// Each device contributes the first property that equals or contains Member;
				// devices without it are removed by NotNull.
				var result = 
						ParentGroup.Devices
						.SelectMany(c => c.Properties)
						.Select(c => getSubProperty(c))
						.NotNull()
						.ToList();
				return result;
			} 
		}

		/// <summary>
		/// Depth-first search through nested sub-properties, returning the first match or null.
		/// </summary>
		protected IDevicePropertyBase getSubProperty(IDevicePropertyBase p)
		{
			if (p.Equals(Member))
				return p;
			else
			{
				foreach(IDeviceSubProperty s in p.SubProperties)
				{
					IDevicePropertyBase r = getSubProperty(s);
					if (r != null)
						return r;
				}
				return null;
			}
		}

		IGUIDevicePropertyBase IGUIDevicePropertyBase.FindDeviceProperty(string id)
		{
			return ((IGUIDevicePropertyBase)Member).FindDeviceProperty(id);
		} 

		ReadOnlyCollection<IGUIDeviceSubProperty> IGUIDevicePropertyBase.GUISubProperties
		{
			get { return this.SubProperties.Cast<IGUIDeviceSubProperty>().ToList().AsReadOnly(); }
		}

		public List<DevicePropertyParameter> Parameters { get { return Member.Parameters; } }

		public object getParameter(string name)
		{
			return Member.getParameter(name);
		}

		public object getParameter(DevicePropertyParameter parameter)
		{
			return Member.getParameter(parameter);
		}

		public bool setParameter(DevicePropertyParameter parameter, object value)
		{
			throw new InvalidOperationException();
		}

		public bool testParameter(DevicePropertyParameter parameter, object value)
		{
			return Member.testParameter(parameter, value);

		}

		string ILookupable.FQN
		{
			get { return Member.FQN; }
		}

		bool ILookupable.IsDisposed
		{
			get { return Member.IsDisposed; }
		}

		/// <summary>
		/// Equality and hash follow the member, so two wrappers of one member are equal despite
		/// different IDs, and a wrapper also equals its bare member.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is GroupPropertyWrapperBase) {
				GroupPropertyWrapperBase b = (GroupPropertyWrapperBase)obj;
				return Member.Equals(b.Member);
			}
			return Member.Equals(obj);
		}

		public override int GetHashCode()
		{
			return Member.GetHashCode();
		}

		public override string ToString()
		{
			return "GPWB: " + Member.ToString();
		}

		/// <summary>
		/// Strips nested wrappers recursively: a wrapper around a wrapper around p returns p.
		/// </summary>
		public static IDevicePropertyBase UnwrapDeep(IDevicePropertyBase v)
		{
			if (v is GroupPropertyWrapperBase)
				return UnwrapDeep(((GroupPropertyWrapperBase)v).Member);
			return v;
		}
	}
}
