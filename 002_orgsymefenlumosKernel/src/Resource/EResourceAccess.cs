using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// How a resource is accessed. Several names stand for the same access.
    /// </summary>
    [Flags]
    public enum EResourceAccess {
        READ = 1,
        READ_ONLY = READ,
        ReadOnly = READ,
        Default = READ,
        WRITE = 1 << 1,
        READ_WRITE = READ | WRITE,
        EXCLUSIVE = 1 << 2,
        INTERNAL = 1 << 3,
        USER = 1 << 4,
        USER_EXT_CHDIR = 1 << 5,
        FileSystem = 1 << 6
    }
}
