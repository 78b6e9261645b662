using System;

namespace Devices
{
    [Flags]
    internal enum CM_GETIDLIST_FILTER : uint
    {
        NONE = 0x0,
        PRESENT = 0x100,
        CLASS = 0x200,
    }
}
