/*
 * Carries the failing Configuration Manager result code, which the message also shows.
 */
using System;


namespace Devices
{
    public class DeviceException : Exception
    {
        public DeviceException(CR cr)
            : base(string.Format("Device information error (\"{0}\")", cr))
        {
            CR = cr;
        }

        public CR CR { get; private set; }
    }
}
