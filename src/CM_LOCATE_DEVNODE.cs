namespace Devices
{
    internal enum CM_LOCATE_DEVNODE : uint
    {
        NORMAL = 0x0,
    }
}
