/*
 * Handles a rotation property for one wheel index. Without a helper parent, the node builds its
 * own RotationProperty the first time PropHandleProperties is read and reuses it afterwards.
 * SingleHandleProperty returns that same instance and is null until then. Property types are
 * doubles, and the worker chosen depends on whether the property is a RotationProperty or an
 * ItemRotationProperty.
 */
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public sealed class RotationHandlerNode : AbstractRotationHandlerNode
    {
        private RotationProperty rotationProperty;
        private readonly IPropertyHandlerNode helperParent;

        public RotationHandlerNode(IPropertyHandlerNode helperParent, int wheelindex) : base(wheelindex)
        {
            this.helperParent = helperParent;
        }

        public RotationHandlerNode(IPropertyHandlerNode helperParent, int wheelindex, EZeroValueHandling handeling) : base(wheelindex, handeling)
        {
            this.helperParent = helperParent;
        }

        /// <summary>
        /// Private parameterless setup with no helper parent and wheel index -1.
        /// </summary>
        private RotationHandlerNode() : this(null, -1)
        {
        }

        public EnumString RotationType { get; private set; }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                yield break;
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // RotationProperty is tested before ItemRotationProperty; any other property gets no
            // worker.
            if (prop is RotationProperty)
                return this.handleRotationValue;
            else
            {
                if (prop is ItemRotationProperty)
                    return handleNumericValue;
                return null;
            }
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (helperParent == null)
                {
                    if (rotationProperty == null)
                    {
                        // Created once and cached in the field. The second argument is whether
                        // PossibleRotationTypes passes MoreThen(1, false).
                        rotationProperty = new RotationProperty(ParentBeam, PossibleRotationTypes.MoreThen(1, false));
                    }
                    return new List<PropertyDependencyBag>
                    {
                        new PropertyDependencyBag(rotationProperty, getDependencies())
                    };
                }
                // With a helper parent the inherited bags are used, and no RotationProperty is
                // created here.
                return base.PropHandleProperties;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            return this.getTypeInstance<double>();
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return rotationProperty;
            }
        }
    }
}
