namespace Devices
{
    /// <summary>
    /// CONFIGRET: the result code of every configuration manager call.
    /// </summary>
    public enum CR : uint
    {
        SUCCESS = 0x00,
        INVALID_DEVNODE = 0x05,
        NO_SUCH_DEVNODE = 0x0D,
        FAILURE = 0x13,
        REMOVE_VETOED = 0x17,
        BUFFER_SMALL = 0x1A,
        NO_SUCH_VALUE = 0x25,
    }
}
