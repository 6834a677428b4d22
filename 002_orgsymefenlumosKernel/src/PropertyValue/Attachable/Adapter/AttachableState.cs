using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// Tells the GUI that a property of a group carries attachables. PropertyIDs is the path from
    /// the sub-property up to its root property; for a root property it holds only its ID.
    /// </summary>
    [Serializable]
    public sealed class AttachableState
    {
        public readonly string[] PropertyIDs;
        public readonly string GroupID;

        public AttachableState(string[] propertyIDs, string groupID)
        {
            PropertyIDs = propertyIDs;
            GroupID = groupID;
        }
    }
}
