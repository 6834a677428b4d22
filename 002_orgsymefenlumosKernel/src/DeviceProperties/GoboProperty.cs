using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.DeviceProperties
{

    /// <summary>
    /// Defines a gobo property, that possibly has multiple gobowheels
    /// </summary>
    public class GoboProperty : AbstractDeviceProperty<GoboType>, IGroupPropertyBehavior
    {
        /// <summary>
        /// The gobowheels
        /// </summary>
        private readonly List<GobowheelProperty> gobowheels = new List<GobowheelProperty>();

        /// <summary>
        /// Constructor for the GoboProperty
        /// </summary>
        /// <param name="parentBeam">the parent beam</param>
        /// <param name="gobowheelCount">gobowheel count</param>
        public GoboProperty(IDeviceBeam parentBeam, int gobowheelCount) : base(parentBeam)
        {
            /******************************************************************
             * DO NOT TRANSLATE THIS STRING!!!
             * <c:ID> GOBOPROPERTY::PROPERTY_ID
             * </c>
             ******************************************************************/
            Name = "Gobo";


            for (var i = 0; i < gobowheelCount; i++)
            {
                var p = new GobowheelProperty(this, i, gobowheelCount <= 1);
                gobowheels.Add(p);
                addSubProperty(p);
            }
        }

        /// <summary>
        /// Gets or sets the name of the GoboProperty
        /// </summary>
        public override string Name
        {
            get { return FormatName(this); }
            protected set { base.Name = value; }
        }

        /// <summary>
        /// Returns a ReadOnlyCollection of all registered gobowheels
        /// </summary>
        public ReadOnlyCollection<GobowheelProperty> Gobowheels => gobowheels.AsReadOnly();

        /// <summary>
        /// PropertyType of the GoboProperty
        /// </summary>
        public override EPropertyType PropertyType => EPropertyType.COLORING | EPropertyType.NONSTACKABLE;

        /// <summary>
        /// Returns the name of this property.
        /// </summary>
        public override string PropertyName => "GoboProperty";

        /// <summary>
        /// Format the displayed name
        /// </summary>
        /// <param name="context">The context</param>
        /// <returns>The formatted name for the GUI</returns>
        public string FormatDisplayName(IDevicePropertyBase context)
        {
            return base.DisplayName;
        }

        /// <summary>
        /// Format the name
        /// </summary>
        /// <param name="context">The context</param>
        /// <returns>The formatted name</returns>
        public string FormatName(IDevicePropertyBase context)
        {
            return base.Name;
        }

        /// <summary>
        /// Determines if a property is hidden using the provided parameters.
        /// </summary>
        /// <param name="parent">the parent</param>
        /// <param name="context">the subproperty</param>
        /// <returns>true if hidden</returns>
        public bool IsHidden(IDevicePropertyBase parent, SubProperties.IDeviceSubProperty context)
        {
            return false;
        }
    }
}
