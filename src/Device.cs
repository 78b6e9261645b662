/*
 * Wraps a Windows device node, reading its properties, walking the device tree and requesting
 * removal through Configuration Manager calls. A Device holds either a devnode handle or an
 * instance ID, and DevNode looks the handle up from the ID on first use. Every property getter,
 * tree walk and removal request goes through DevNode. The static enumerators build devices from
 * instance IDs and resolve them later, while Children, Parent and Root build them from handles.
 * Native failures are traced and raised as DeviceException, and removal vetoes are raised as
 * VetoedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Devices
{
    public sealed class Device
    {
        /// <summary>
        /// Set by both constructors and never changed afterwards; devices built from a handle read
        /// it from the devnode itself.
        /// </summary>
        private readonly string _instanceID;
        /// <summary>
        /// Zero until resolved; see DevNode.
        /// </summary>
        private IntPtr _devNode;

        /// <summary>
        /// Used for handles returned by tree navigation and by the root lookup.
        /// </summary>
        private Device(IntPtr devNode)
        {
            _devNode = devNode;
            // _devNode must be assigned first because GetPropertyString reads through DevNode;
            // with the handle still zero, DevNode would try to locate a node from the still-null
            // instance ID.
            _instanceID = GetPropertyString(DEVPROPKEY.DEVPKEY_Device_InstanceId);
        }

        /// <summary>
        /// No native lookup happens here, so enumerating IDs costs no devnode resolution until a
        /// property or the tree is needed.
        /// </summary>
        private Device(string instanceID)
        {
            _instanceID = instanceID;
        }

        public IntPtr DevNode
        {
            get
            {
                // Resolved once and cached. LocateDevNode throws DeviceException if the ID names
                // no present device, so that error appears at the first property read or
                // comparison, not at construction.
                if (_devNode == IntPtr.Zero)
                {
                    _devNode = LocateDevNode(_instanceID);
                }
                return _devNode;
            }
        }

        public static IEnumerable<Device> GetAll()
        {
            // A null filter with no extra flag lists every present device.
            return GetFiltered(null, CM_GETIDLIST_FILTER.NONE);
        }

        /// <summary>
        /// Walks up from this device to the first one whose SafeRemovalRequired is true. It returns
        /// that device's parent when the parent has the removable capability, and otherwise the
        /// device itself. A missing property counts as false. Each step queries the native tree
        /// again through Parent.
        /// </summary>
        private Device GetSelfOrAncestorRequiringSafeRemoval()
        {
            for (var device = this; device != null; device = device.Parent)
            {
                if (device.SafeRemovalRequired.GetValueOrDefault())
                {
                    if (device.Parent.IsRemovable)
                    {
                        return device.Parent;
                    }
                    else
                    {
                        return device;
                    }
                }
            }
            return null;
        }

        public void RequestSafeRemoval()
        {
            var device = GetSelfOrAncestorRequiringSafeRemoval();
            // Null when neither this device nor an ancestor requires safe removal.
            if (device == null)
            {
                throw new InvalidOperationException(string.Format("\"{0}\" has nothing that requires safe removal.", DisplayName));
            }
            // A policy that expects surprise removal leads to an eject request; any other policy
            // goes through query-and-remove of the subtree.
            if (device.RemovalPolicy.HasFlag(CM_REMOVAL_POLICY.CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL))
            {
                device.RequestEject();
            }
            else
            {
                device.QueryAndRemove();
            }
        }

        public void QueryAndRemove()
        {
            Native.PNP_VETO_TYPE vetoType;
            // Receives the name of the vetoing component; its 256-character capacity is passed as
            // the buffer length.
            var vetoName = new System.Text.StringBuilder(256);
            var cr = Native.NativeMethods.CM_Query_And_Remove_SubTree(DevNode, out vetoType, vetoName, vetoName.Capacity);
            if (cr != CR.SUCCESS)
            {
                // A veto passes the veto type and name into VetoedException; any other failure
                // code becomes a plain DeviceException.
                if (cr == CR.REMOVE_VETOED)
                {
                    throw new VetoedException(cr, vetoType, vetoName.ToString());
                }
                else
                {
                    throw new DeviceException(cr);
                }
            }
        }

        public void RequestEject()
        {
            Native.PNP_VETO_TYPE vetoType;
            var vetoName = new System.Text.StringBuilder(256);
            // Same veto handling as QueryAndRemove; only the native call differs.
            var cr = Native.NativeMethods.CM_Request_Device_Eject(DevNode, out vetoType, vetoName, vetoName.Capacity);
            if (cr != CR.SUCCESS)
            {
                if (cr == CR.REMOVE_VETOED)
                {
                    throw new VetoedException(cr, vetoType, vetoName.ToString());
                }
                else
                {
                    throw new DeviceException(cr);
                }
            }
        }

        public static IEnumerable<Device> GetMembersOfClass(Guid deviceClass)
        {
            // The class filter takes the GUID in the uppercase braced "B" form, such as
            // {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}.
            return GetFiltered(deviceClass.ToString("B").ToUpper(), CM_GETIDLIST_FILTER.CLASS);
        }

        private static IntPtr LocateDevNode(string instanceID)
        {
            IntPtr devNode;
            var cr = Native.NativeMethods.CM_Locate_DevNode(out devNode, instanceID, CM_LOCATE_DEVNODE.NORMAL);
            if (cr != CR.SUCCESS)
            {
                throw new DeviceException(cr);
            }
            return devNode;
        }

        /// <summary>
        /// The ID is not checked here; an unknown ID throws only when DevNode is first read.
        /// </summary>
        public static Device FromInstanceID(string instanceID)
        {
            return new Device(instanceID);
        }

        /// <summary>
        /// Asks for the list size, allocates that many UTF-16 characters, then fills the list.
        /// PRESENT is always added to the flags, so only devices currently present are returned.
        /// </summary>
        private static IEnumerable<Device> GetFiltered(string filter, CM_GETIDLIST_FILTER filterFlags)
        {
            var cr = CR.SUCCESS;
            while (true)
            {
                int deviceIDListSize;
                cr = Native.NativeMethods.CM_Get_Device_ID_List_Size(out deviceIDListSize, filter, CM_GETIDLIST_FILTER.PRESENT | filterFlags);
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Device_ID_List_Size() error: {0}.", cr);
                    throw new DeviceException(cr);
                }

                IntPtr deviceIDList;
                // The size counts characters at two bytes each, so a size of 500 gives a 1000-byte
                // buffer.
                if ((deviceIDList = Marshal.AllocHGlobal(deviceIDListSize * 2)) == IntPtr.Zero)
                {
                    break;
                }
                try
                {
                    cr = Native.NativeMethods.CM_Get_Device_ID_List(filter, deviceIDList, deviceIDListSize, CM_GETIDLIST_FILTER.PRESENT | filterFlags);
                    // If devices appeared between the two calls, the list no longer fits. continue
                    // leaves the try, so finally frees this buffer before the loop asks for the
                    // new size.
                    if (cr == CR.BUFFER_SMALL)
                    {
                        continue;
                    }
                    if (cr != CR.SUCCESS)
                    {
                        Trace.TraceError("CM_Get_Device_ID_List() error: {0}.", cr);
                        throw new DeviceException(cr);
                    }

                    // StringList.ToArray runs on the buffer before finally frees it; only the
                    // Select that wraps each ID in an unresolved Device is deferred.
                    return StringList.ToArray(deviceIDList).Select(deviceID => new Device(deviceID));
                }
                finally
                {
                    Marshal.FreeHGlobal(deviceIDList);
                    deviceIDList = IntPtr.Zero;
                }
            }
            // Reached only when the allocation returns a zero pointer.
            throw new OutOfMemoryException();
        }

        private CM_DEVCAP Capabilities
        {
            // A missing capabilities value becomes 0, so IsRemovable is then false.
            get { return (CM_DEVCAP)GetPropertyUInt32(DEVPROPKEY.DEVPKEY_Device_Capabilities).GetValueOrDefault(); }
        }

        public bool IsRemovable
        {
            get { return Capabilities.HasFlag(CM_DEVCAP.CM_DEVCAP_REMOVABLE); }
        }

        public string Name
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_NAME); }
        }

        public string DisplayName
        {
            // Falls back from friendly name to device description to instance ID.
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_FriendlyName) ?? Desscription ?? InstanceID; }
        }

        public string Desscription
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_DeviceDesc); }
        }

        public string Manufacturer
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_Manufacturer); }
        }

        public string Model
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_Model); }
        }

        public string Location
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_LocationInfo); }
        }

        public string Class
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_Class); }
        }

        public Guid? ClassGuid
        {
            get { return GetPropertyGuid(DEVPROPKEY.DEVPKEY_Device_ClassGuid); }
        }

        public Guid? BusTypeGuid
        {
            get { return GetPropertyGuid(DEVPROPKEY.DEVPKEY_Device_BusTypeGuid); }
        }

        public Guid? ContainerID
        {
            get { return GetPropertyGuid(DEVPROPKEY.DEVPKEY_Device_ContainerId); }
        }

        public string FirmwareVersion
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_Device_FirmwareVersion); }
        }

        public string ContainerDisplayName
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_DeviceContainer_FriendlyName); }
        }

        public string ContainerModel
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_DeviceContainer_ModelName); }
        }

        public Guid? ModelID
        {
            get { return GetPropertyGuid(DEVPROPKEY.DEVPKEY_Device_ModelId); }
        }

        public string DriverPackageModel
        {
            get { return GetPropertyString(DEVPROPKEY.DEVPKEY_DrvPkg_Model); }
        }

        public bool? GenericDriverInstalled
        {
            get { return GetPropertyBoolean(DEVPROPKEY.DEVPKEY_Device_GenericDriverInstalled); }
        }

        public string[] HardwareIDs
        {
            // A missing value gives an empty array rather than null; CompatibleHardwareIDs does
            // the same.
            get { return GetPropertyStringList(DEVPROPKEY.DEVPKEY_Device_HardwareIds) ?? new string[0]; }
        }

        public string[] CompatibleHardwareIDs
        {
            get { return GetPropertyStringList(DEVPROPKEY.DEVPKEY_Device_CompatibleIds) ?? new string[0]; }
        }

        public string InstanceID
        {
            get
            {
                return _instanceID;
            }
        }

        public bool? SafeRemovalRequired
        {
            get { return GetPropertyBoolean(DEVPROPKEY.DEVPKEY_Device_SafeRemovalRequired); }
        }

        public CM_REMOVAL_POLICY RemovalPolicy
        {
            // A missing policy reads as 0.
            get { return (CM_REMOVAL_POLICY)GetPropertyUInt32(DEVPROPKEY.DEVPKEY_Device_RemovalPolicy).GetValueOrDefault(); }
        }

        /// <summary>
        /// The first call passes no buffer and a size of 0 only to learn the needed size in bytes;
        /// the second call fills a buffer of that size. Returns null when the device lacks the
        /// property, and throws on any other failure.
        /// </summary>
        private string GetPropertyString(DEVPROPKEY propertyKey)
        {
            DEVPROP_TYPE propType;
            int bufferSize = 0;
            CR cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, IntPtr.Zero, ref bufferSize);
            if (cr == CR.SUCCESS || cr == CR.BUFFER_SMALL)
            {
                var buffer = new System.Text.StringBuilder(bufferSize);
                cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, buffer, ref bufferSize);
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_DevNode_Property() value error: {0}.", cr);
                    throw new DeviceException(cr);
                }
                return buffer.ToString();
            }
            else if (cr == CR.NO_SUCH_VALUE)
            {
                return null;
            }
            else
            {
                Trace.TraceError("CM_Get_DevNode_Property() size error: {0}.", cr);
                throw new DeviceException(cr);
            }
        }

        private Guid? GetPropertyGuid(DEVPROPKEY propertyKey)
        {
            DEVPROP_TYPE propType;
            Guid guid;
            // Fixed-size properties are read in one call sized to the target type, 16 bytes for a
            // GUID.
            int bufferSize = Marshal.SizeOf(typeof(Guid));
            CR cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, out guid, ref bufferSize);
            if (cr == CR.NO_SUCH_VALUE)
            {
                return null;
            }
            else if (cr != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", cr);
                throw new DeviceException(cr);
            }
            return guid;
        }

        private uint? GetPropertyUInt32(DEVPROPKEY propertyKey)
        {
            DEVPROP_TYPE propType;
            uint value;
            // Four bytes for the 32-bit value.
            int bufferSize = Marshal.SizeOf(typeof(uint));
            CR cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, out value, ref bufferSize);
            if (cr == CR.NO_SUCH_VALUE)
            {
                return null;
            }
            else if (cr != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", cr);
                throw new DeviceException(cr);
            }
            return value;
        }

        private bool? GetPropertyBoolean(DEVPROPKEY propertyKey)
        {
            DEVPROP_TYPE propType;
            byte value;
            // Device booleans occupy one byte; any nonzero byte reads as true.
            int bufferSize = Marshal.SizeOf(typeof(byte));
            CR cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, out value, ref bufferSize);
            if (cr == CR.NO_SUCH_VALUE)
            {
                return null;
            }
            else if (cr != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", cr);
                throw new DeviceException(cr);
            }
            return value != 0;
        }

        private string[] GetPropertyStringList(DEVPROPKEY propertyKey)
        {
            DEVPROP_TYPE propType;
            int bufferSize = 0;
            CR cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, IntPtr.Zero, ref bufferSize);
            if (cr == CR.SUCCESS || cr == CR.BUFFER_SMALL)
            {
                // The reported size is in bytes at two per char, so 84 bytes gives 42 chars. The
                // buffer receives the null-separated list that StringList.ToArray splits.
                var buffer = new char[bufferSize / 2];
                cr = Native.NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propType, buffer, ref bufferSize);
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_DevNode_Property value error: {0}.", cr);
                    throw new DeviceException(cr);
                }
                return StringList.ToArray(buffer);
            }
            else if (cr == CR.NO_SUCH_VALUE)
            {
                return null;
            }
            else
            {
                Trace.TraceError("CM_Get_DevNode_Property size error: {0}.", cr);
                throw new DeviceException(cr);
            }
        }

        /// <summary>
        /// Hashing and equality use the devnode handle, so separate Device objects for the same
        /// node compare equal. Both force DevNode resolution and can throw for an ID with no
        /// present device.
        /// </summary>
        public override int GetHashCode()
        {
            return DevNode.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Device;
            if (other == null)
            {
                return false;
            }
            return DevNode.Equals(other.DevNode);
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public DeviceInterface GetInterface(Guid interfaceClass)
        {
            return DeviceInterface.FindOnDevice(this, interfaceClass);
        }

        public IEnumerable<Device> Children
        {
            get { return GetChildren(); }
        }

        /// <summary>
        /// Iterator: no native call runs until enumeration starts, and each enumeration walks again
        /// from the first child through its siblings.
        /// </summary>
        private IEnumerable<Device> GetChildren()
        {
            IntPtr childNode;
            var cr = Native.NativeMethods.CM_Get_Child(out childNode, DevNode, 0);
            // A node with no children yields an empty sequence.
            if (cr == CR.NO_SUCH_DEVNODE)
            {
                yield break;
            }
            else if (cr != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_Child error: {0}.", cr);
                throw new DeviceException(cr);
            }


            yield return new Device(childNode);
            do
            {
                // Each sibling is found from the previous one; NO_SUCH_DEVNODE after the last
                // sibling ends the sequence.
                cr = Native.NativeMethods.CM_Get_Sibling(out childNode, childNode, 0);
                if (cr == CR.NO_SUCH_DEVNODE)
                {
                    yield break;
                }
                else if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Sibling error: {0}.", cr);
                    throw new DeviceException(cr);
                }

                yield return new Device(childNode);
            } while (cr == CR.SUCCESS);
        }

        /// <summary>
        /// Queries the native tree on every read and returns a new Device each time; null above the
        /// top of the tree.
        /// </summary>
        public Device Parent
        {
            get
            {
                IntPtr node;
                var cr = Native.NativeMethods.CM_Get_Parent(out node, DevNode, 0);
                if (cr == CR.NO_SUCH_DEVNODE)
                {
                    return null;
                }
                else if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Parent() error: {0}.", cr);
                    throw new DeviceException(cr);
                }
                return new Device(node);
            }
        }

        /// <summary>
        /// Filled on the first successful read of Root and reused afterwards.
        /// </summary>
        private static Device _root;

        public static Device Root
        {
            get
            {
                if (_root == null)
                {
                    IntPtr rootNode;
                    // A null instance ID locates the root of the device tree.
                    var cr = Native.NativeMethods.CM_Locate_DevNode(out rootNode, null, CM_LOCATE_DEVNODE.NORMAL);
                    if (cr != CR.SUCCESS)
                    {
                        Trace.TraceError("CM_Locate_DevNode() error: {0}.", cr);
                        throw new DeviceException(cr);
                    }
                    _root = new Device(rootNode);
                }
                return _root;
            }
        }
    }
}
