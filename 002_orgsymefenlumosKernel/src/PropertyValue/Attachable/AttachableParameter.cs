using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Describes one parameter of an attachable: its name, unit, type, the values to choose from
    /// and its bounds. AttachableID tells which attachable a parameter handed to the GUI belongs to.
    /// </summary>
    [Serializable]
    public class AttachableParameter : ParameterBase
    {
        private static readonly object[] NO_VALUES = new object[0];

        private readonly string unit;
        private readonly object[] values;
        private readonly bool propertyValueType;
        private readonly AttachableParameterBound lowerBound = new AttachableParameterBound();
        private readonly AttachableParameterBound upperBound = new AttachableParameterBound();

        public AttachableParameter(string name, string unit, Type parameterType)
            : this(name, unit, parameterType, null, false)
        {
        }

        public AttachableParameter(string name, string unit, Type parameterType, params object[] values)
            : this(name, unit, parameterType, values, false)
        {
        }

        public AttachableParameter(string name, string unit, Type parameterType, bool propertyValueType)
            : this(name, unit, parameterType, null, propertyValueType)
        {
        }

        /// <param name="propertyValueType">True if the parameter holds a value of the property the
        /// attachable is attached to (its type then follows that property).</param>
        public AttachableParameter(string name, string unit, Type parameterType, object[] values, bool propertyValueType)
            : base(name, parameterType)
        {
            this.unit = unit;
            this.values = values ?? NO_VALUES;
            this.propertyValueType = propertyValueType;
        }

        public string Unit => unit;

        /// <summary>
        /// The values to choose from; empty when any value of ParameterType may be set.
        /// </summary>
        public object[] Values => values;

        public bool IsPropertyValueType => propertyValueType;

        /// <summary>
        /// The attachable the parameter was read from; fanned clones give their parent's ID.
        /// </summary>
        public string AttachableID { get; set; }

        public bool Readonly { get; set; }

        public AttachableParameterBound LowerBoundObject => lowerBound;

        public AttachableParameterBound UpperBoundObject => upperBound;

        public object LowerBound
        {
            get { return lowerBound.Value; }
            set { lowerBound.Value = value; }
        }

        public object UpperBound
        {
            get { return upperBound.Value; }
            set { upperBound.Value = value; }
        }
    }
}
