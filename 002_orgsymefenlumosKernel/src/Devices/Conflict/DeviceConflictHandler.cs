/*
 * Implements the device conflict handler: handleConflict tests whether the context's conflict type
 * is ItemMissing, and neither branch changes any state.
 */
namespace org.symefen.lumos.Kernel.Devices.Conflict
{
    public class DeviceConflictHandler : org.symefen.lumos.Kernel.Resource.ConflictHandler.IConflictHandler
    {
        public void handleConflict(org.symefen.lumos.Kernel.Resource.ConflictHandler.ConflictContext ctx)
        {
            if (ctx.Type == org.symefen.lumos.Kernel.Resource.ConflictHandler.EConflictType.ItemMissing)
            {
            }
        }
    }
}
