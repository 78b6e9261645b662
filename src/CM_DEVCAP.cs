using System;

namespace Devices
{
    [Flags]
    internal enum CM_DEVCAP : uint
    {
        CM_DEVCAP_REMOVABLE = 0x4,
    }
}
