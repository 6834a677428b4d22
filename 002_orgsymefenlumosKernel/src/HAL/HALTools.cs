/*
 * Adds an extension that walks a handler node's ParentHandler chain upward through GetParents,
 * optionally including the starting node itself.
 */
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Handler;

namespace org.symefen.lumos.Kernel.HAL
{
    public static class HALTools
    {
        public static IEnumerable<IPropertyHandlerNode> GetParentHandlers(this IPropertyHandlerNode node, bool includeSelf = false)
        {
            return node.GetParents(n => n.ParentHandler, includeSelf);
        }
    }
}
