/*
 * Carries one loading conflict for an IConflictHandler: its kind, the affected item's ID and the
 * IO context, all set only by the constructor.
 */
namespace org.symefen.lumos.Kernel.Resource.ConflictHandler {
    /// <summary>
    /// Describes a conflict for an IConflictHandler.
    /// </summary>
    public class ConflictContext {
        public ConflictContext(EConflictType type, string itemID, LumosIOContext ioContext) {
            Type = type;
            ItemID = itemID;
            IOContext = ioContext;
        }

        public EConflictType Type { get; private set; }
        public string ItemID { get; private set; }
        public LumosIOContext IOContext { get; private set; }
    }
}
