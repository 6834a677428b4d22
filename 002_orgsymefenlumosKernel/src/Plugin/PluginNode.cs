/*
 * Wraps a kernel plugin and its string ID as a node in a plugin tree, with a settable parent link
 * and a list of children. Linking is one-sided, so callers set ParentNode and call addChildNode
 * separately to keep both directions consistent.
 */
using System.Collections.Generic;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Plugin
{
    public class PluginNode
    {
        private readonly string id;
        private readonly IKernelPlugin plugin;
        private readonly List<PluginNode> childNodes = new List<PluginNode>();
        private PluginNode parentNode;

        public PluginNode(IKernelPlugin plugin, string id)
        {
            this.plugin = plugin;
            this.id = id;
        }

        public IKernelPlugin Plugin
        {
            get { return plugin; }
        }

        public string ID
        {
            get { return id; }
        }

        public PluginNode ParentNode
        {
            get { return parentNode; }
            set { parentNode = value; }
        }

        public SynchronizedReadOnlyCollection<PluginNode> ChildNodes
        {
            // Builds a new wrapper over the child list on every read, so callers get a read-only
            // collection rather than the mutable list.
            get { return new SynchronizedReadOnlyCollection<PluginNode>(childNodes, "PluginNode.ChildNodes"); }
        }

        /// <summary>
        /// Only appends, with no check for duplicates or nulls, and leaves the child's ParentNode
        /// unchanged.
        /// </summary>
        public void addChildNode(PluginNode child)
        {
            childNodes.Add(child);
        }
    }
}
