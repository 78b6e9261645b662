using System;
using System.Diagnostics;

namespace Devices
{
    /// <summary>
    /// A device interface, such as a USB stick's disk, by the path a caller opens it with.
    /// </summary>
    public sealed class DeviceInterface
    {
        private DeviceInterface(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// Returns the first present interface of the class on the device, or null when it has
        /// none. Retries from the size query whenever the list grows between the two calls.
        /// </summary>
        public static DeviceInterface FindOnDevice(Device device, Guid interfaceClass)
        {
            while (true)
            {
                int listSize;
                var cr = Native.NativeMethods.CM_Get_Device_Interface_List_Size(out listSize, ref interfaceClass, device.InstanceID, CM_GET_DEVICE_INTERFACE_LIST.PRESENT);
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Device_Interface_List_Size() error: {0}.", cr);
                    throw new DeviceException(cr);
                }

                var list = new char[listSize];
                cr = Native.NativeMethods.CM_Get_Device_Interface_List(ref interfaceClass, device.InstanceID, list, listSize, CM_GET_DEVICE_INTERFACE_LIST.PRESENT);
                if (cr == CR.BUFFER_SMALL)
                {
                    continue;
                }
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Device_Interface_List() error: {0}.", cr);
                    throw new DeviceException(cr);
                }

                var paths = StringList.ToArray(list);
                return paths.Length == 0 ? null : new DeviceInterface(paths[0]);
            }
        }
    }
}
