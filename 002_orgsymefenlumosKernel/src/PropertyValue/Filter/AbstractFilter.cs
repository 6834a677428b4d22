/*
 * Base for filters that can be fanned out into per-device children. The subclass builds children
 * in blocks, one block per requested size, and these blocks are cached and reused. Each child gets
 * its position as Index plus the parent's contexts and timestamp. Whenever a parameter is set on
 * the parent, the new values are pushed to every cached child through
 * AttachableTools.UpdateProperties, and subclasses can gate this with the pre- and post-update
 * hooks. All access to the block list happens under a lock on that list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public abstract class AbstractFilter : AbstractAttachable, IPropertyValueFilter
    {
        /// <summary>
        /// -1 for a filter that is not a fanned child; otherwise the child's position within its
        /// block, starting at 0.
        /// </summary>
        protected int Index { get; private set; }

        /// <summary>
        /// Each inner list is one block of children. Blocks are looked up by their size, so two
        /// requests for the same count share one block.
        /// </summary>
        private readonly List<List<IPropertyValueFilter>> _fannedChildrenBlocks = new List<List<IPropertyValueFilter>>();

        protected AbstractFilter(string id, string attachableGroup) : base(id, attachableGroup)
        {
            Index = -1;
        }

        public override string Type => "Filter";
        public abstract bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop);

        public sealed override string FQN => $"/filter/{Name}";

        public abstract IPropertyValue doFilter(IPropertyValue input);
        public virtual bool Mergeable => false;

        public void clearFannedChildrenBlocks()
        {
            lock (this._fannedChildrenBlocks)
            {
                this._fannedChildrenBlocks.Clear();
            }
            // Called after the lock is released, so subclasses clear their own state without
            // holding the block lock.
            this.clearFannedChildrenBlocksInternal();
        }

        protected abstract void clearFannedChildrenBlocksInternal();

        public int FannedChildrenCount
        {
            get
            {
                lock (this._fannedChildrenBlocks)
                {
                    return this._fannedChildrenBlocks.Sum(c => c.Count);
                }
            }
        }

        public IPropertyValueFilter[] getFannedChildrenBlock(int count)
        {
            lock (this._fannedChildrenBlocks)
            {
                // A block of the requested size is reused. For example, asking for 4 twice returns
                // the same four children, while asking for 3 builds and caches a second block.
                var filters = this._fannedChildrenBlocks.FirstOrDefault(c => c.Count == count);
                if (filters == null)
                {
                    filters = new List<IPropertyValueFilter>();
                    foreach (var f in this.getFannedChildrenBlockInternal(count))
                    {
                        f.Index = filters.Count;
                        f.setUsingContext(this.UsingContext);
                        f.setUsingPropertyContext(this.UsingPropertyContext, false);
                        f.Timestamp = this.Timestamp;
                        filters.Add(f);
                    }
                    this._fannedChildrenBlocks.Add(filters);
                }
                // Parameters are re-applied on every call, whether the block is cached or new, so
                // reused children are brought up to the parent's current settings unless the
                // pre-update hook declines.
                updateChildParameters(filters);
                return filters.ToArray();
            }
        }

        private UpdatePropertiesResult updateAllChildParameters()
        {
            lock (this._fannedChildrenBlocks)
            {
                return UpdatePropertiesResult.Union(this._fannedChildrenBlocks.Select(c => updateChildParameters(c)));
            }
        }

        private UpdatePropertiesResult updateChildParameters(IEnumerable<IPropertyValueFilter> children)
        {
            // When the hook returns false, the children are left untouched and EMPTY is returned.
            if (preUpdateChildParametersHook())
            {
                var ret = AttachableTools.UpdateProperties(this, children, this.Log);
                postUpdateChildParametersHook();
                return ret;
            }
            else return UpdatePropertiesResult.EMPTY;
        }

        protected override void AfterParameterSet(AttachableParameter parameter, object value)
        {
            base.AfterParameterSet(parameter, value);
            updateAllChildParameters();
        }

        protected virtual bool preUpdateChildParametersHook()
        {
            return true;
        }

        protected virtual void postUpdateChildParametersHook()
        {
        }

        public IEnumerable<IPropertyValueFilter> FannedChildren
        {
            get
            {
                lock (this._fannedChildrenBlocks)
                {
                    // Copied into a new list inside the lock so callers can enumerate without
                    // holding it.
                    return this._fannedChildrenBlocks.SelectMany(c => c).ToList();
                }
            }
        }

        protected sealed override AbstractAttachable cloneAbstractAttachable()
        {
            var filter = cloneAbstractFilter();
            // The subclass builds the clone, and Index has a private setter, so it is carried over
            // here.
            filter.Index = Index;
            return filter;
        }

        protected abstract AbstractFilter cloneAbstractFilter();

        protected abstract IEnumerable<AbstractFilter> getFannedChildrenBlockInternal(int count);

        public virtual bool SupportsAnimation => false;
        Bitmap IPropertyValueFilter.getPictureData(int iconSize, long timeInMs) => getPicture(iconSize, timeInMs);
        protected virtual Bitmap getPicture(int iconSize, long timeInMs)
        {
            // The default preview is an empty square bitmap of the requested size.
            return new Bitmap(iconSize, iconSize);
        }
    }
}
