using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Devices.Native
{
    /// <summary>
    /// DEVINST handles travel as IntPtr, the native side writing 32 bits into the zeroed out value.
    /// The W entry points are named, as only Windows' loader adds the suffix.
    /// </summary>
    internal static class NativeMethods
    {
        private const string CfgMgr32 = "cfgmgr32.dll";

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
        public static extern CR CM_Locate_DevNode(out IntPtr devNode, string deviceID, CM_LOCATE_DEVNODE flags);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List_SizeW")]
        public static extern CR CM_Get_Device_ID_List_Size(out int length, string filter, CM_GETIDLIST_FILTER flags);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_ListW")]
        public static extern CR CM_Get_Device_ID_List(string filter, IntPtr buffer, int bufferLength, CM_GETIDLIST_FILTER flags);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, IntPtr buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, StringBuilder buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, out Guid buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, out uint buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, out byte buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        public static extern CR CM_Get_DevNode_Property(IntPtr devNode, DEVPROPKEY propertyKey, out DEVPROP_TYPE propertyType, [Out] char[] buffer, ref int bufferSize, int flags = 0);

        [DllImport(CfgMgr32)]
        public static extern CR CM_Get_Child(out IntPtr childNode, IntPtr devNode, int flags);

        [DllImport(CfgMgr32)]
        public static extern CR CM_Get_Sibling(out IntPtr siblingNode, IntPtr devNode, int flags);

        [DllImport(CfgMgr32)]
        public static extern CR CM_Get_Parent(out IntPtr parentNode, IntPtr devNode, int flags);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Query_And_Remove_SubTreeW")]
        public static extern CR CM_Query_And_Remove_SubTree(IntPtr devNode, out PNP_VETO_TYPE vetoType, StringBuilder vetoName, int vetoNameLength, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Request_Device_EjectW")]
        public static extern CR CM_Request_Device_Eject(IntPtr devNode, out PNP_VETO_TYPE vetoType, StringBuilder vetoName, int vetoNameLength, int flags = 0);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_Interface_List_SizeW")]
        public static extern CR CM_Get_Device_Interface_List_Size(out int length, ref Guid interfaceClass, string deviceID, CM_GET_DEVICE_INTERFACE_LIST flags);

        [DllImport(CfgMgr32, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_Interface_ListW")]
        public static extern CR CM_Get_Device_Interface_List(ref Guid interfaceClass, string deviceID, [Out] char[] buffer, int bufferLength, CM_GET_DEVICE_INTERFACE_LIST flags);
    }
}
