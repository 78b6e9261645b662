namespace Devices
{
    internal enum CM_GET_DEVICE_INTERFACE_LIST : uint
    {
        PRESENT = 0x0,
    }
}
