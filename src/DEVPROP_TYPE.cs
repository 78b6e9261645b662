namespace Devices
{
    internal enum DEVPROP_TYPE : uint
    {
        UINT32 = 0x07,
        GUID = 0x0D,
        BOOLEAN = 0x11,
        STRING = 0x12,
        STRING_LIST = 0x2012,
    }
}
