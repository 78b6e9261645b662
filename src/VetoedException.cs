using System;

namespace Devices
{
    /// <summary>
    /// Thrown when a removal or eject is refused; keeps why and by whom, so callers can show it.
    /// </summary>
    public class VetoedException : DeviceException
    {
        public VetoedException(CR cr, Native.PNP_VETO_TYPE vetoType, string vetoName)
            : base(cr)
        {
            VetoType = vetoType;
            VetoName = vetoName;
        }

        public Native.PNP_VETO_TYPE VetoType { get; private set; }

        public string VetoName { get; private set; }

        public override string Message
        {
            get { return string.Format("Removal vetoed by \"{0}\" ({1})", VetoName, VetoType); }
        }
    }
}
