using System;
using System.Linq;
using Devices.Native;
using Xunit;

namespace Devices.Tests
{
    /// <summary>
    /// Removal changes the stand-in's tree for the whole process, so each removing test takes a
    /// subtree no other test reads; in one class, the tests never run at the same time.
    /// </summary>
    public class DeviceTests
    {
        private const string RootID = @"HTREE\ROOT\0";
        private const string ControllerID = @"PCI\VEN_8086&DEV_A36D\3&11583659&0&A0";
        private const string DisplayID = @"ROOT\BASICDISPLAY\0000";
        private const string HubID = @"USB\ROOT_HUB30\4&2A5A4B5&0&0";
        private const string StorageID = @"USB\VID_0781&PID_5581\4C530001";
        private const string DiskID = @"USBSTOR\DISK&VEN_USB&PROD_FLASH\4C530001&0";
        private const string SerialID = @"USB\VID_0403&PID_6001\A50285BI";
        private const string CompositeID = @"USB\VID_1234&PID_0001\5&1A2B3C4D&0&3";
        private const string InputID = @"HID\VID_1234&PID_0001&MI_00\7&2F3E4D5C&0";
        private const string CameraID = @"USB\VID_1234&PID_0002\CAM0001";
        private static readonly Guid PortsClass = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        private static readonly Guid ComPortInterface = new Guid("86e0d1e0-8089-11d0-9ce4-08003e301f73");

        private static string[] PresentIDs()
        {
            return Device.GetAll().Select(device => device.InstanceID).ToArray();
        }

        [Fact]
        public void GetAll_ListsThePresentDevices()
        {
            var ids = PresentIDs();
            Assert.Contains(RootID, ids);
            Assert.Contains(ControllerID, ids);
            Assert.Contains(SerialID, ids);
        }

        [Fact]
        public void GetMembersOfClass_ListsOnlyThatClass()
        {
            Assert.Equal(new[] { SerialID }, Device.GetMembersOfClass(PortsClass).Select(device => device.InstanceID));
        }

        [Fact]
        public void FromInstanceID_OpensTheDevice_AndAnUnknownIDFailsOnUse()
        {
            Assert.Equal("USB Serial Port (COM3)", Device.FromInstanceID(SerialID).DisplayName);

            var unknown = Device.FromInstanceID(@"USB\VID_FFFF&PID_FFFF\NONE");
            Assert.Equal(CR.NO_SUCH_DEVNODE, Assert.Throws<DeviceException>(() => unknown.DevNode).CR);
        }

        [Fact]
        public void RootChildrenAndParent_WalkTheTree()
        {
            var root = Device.Root;
            Assert.Equal(RootID, root.InstanceID);
            Assert.Null(root.Parent);
            Assert.Equal(new[] { ControllerID, DisplayID }, root.Children.Select(device => device.InstanceID));

            var hub = root.Children.First().Children.Single();
            Assert.Equal(HubID, hub.InstanceID);
            Assert.Equal(ControllerID, hub.Parent.InstanceID);
        }

        [Fact]
        public void Properties_ComeBackWithTheirTypes_AndAbsentOnesAsNullOrEmpty()
        {
            var serial = Device.FromInstanceID(SerialID);
            Assert.Equal("Serial Adapters Inc.", serial.Manufacturer);
            Assert.Equal(new[] { @"USB\VID_0403&PID_6001&REV_0600", @"USB\VID_0403&PID_6001" }, serial.HardwareIDs);
            Assert.Equal(PortsClass, serial.ClassGuid);
            Assert.True(serial.SafeRemovalRequired);
            Assert.True(serial.IsRemovable);
            Assert.Equal(CM_REMOVAL_POLICY.CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL, serial.RemovalPolicy);

            // Absent ones read as null or as an empty list.
            var hub = Device.FromInstanceID(HubID);
            Assert.Null(hub.Manufacturer);
            Assert.Empty(hub.HardwareIDs);
            Assert.Null(hub.ContainerID);
            Assert.Null(hub.SafeRemovalRequired);
            Assert.False(hub.IsRemovable);
        }

        [Fact]
        public void DisplayName_FallsBackFromFriendlyNameToDescriptionToInstanceID()
        {
            Assert.Equal("USB 3.1 eXtensible Host Controller", Device.FromInstanceID(ControllerID).DisplayName);
            Assert.Equal("USB Root Hub (USB 3.0)", Device.FromInstanceID(HubID).DisplayName);
            Assert.Equal(RootID, Device.Root.DisplayName);
        }

        [Fact]
        public void RequestSafeRemoval_RemovesTheRemovableParentWithItsSubtree()
        {
            Device.FromInstanceID(DiskID).RequestSafeRemoval();

            var ids = PresentIDs();
            Assert.DoesNotContain(StorageID, ids);
            Assert.DoesNotContain(DiskID, ids);
            Assert.Contains(HubID, ids);
        }

        [Fact]
        public void RequestSafeRemoval_ThrowsWhenNothingRequiresIt()
        {
            var error = Assert.Throws<InvalidOperationException>(() => Device.FromInstanceID(HubID).RequestSafeRemoval());
            Assert.Contains("USB Root Hub (USB 3.0)", error.Message);
        }

        [Fact]
        public void QueryAndRemove_RemovesTheSubtree()
        {
            Device.FromInstanceID(CompositeID).QueryAndRemove();

            var ids = PresentIDs();
            Assert.DoesNotContain(CompositeID, ids);
            Assert.DoesNotContain(InputID, ids);
        }

        [Fact]
        public void RequestEject_RemovesTheDevice()
        {
            Device.FromInstanceID(CameraID).RequestEject();

            Assert.DoesNotContain(CameraID, PresentIDs());
        }

        [Fact]
        public void AVeto_ThrowsVetoedExceptionWithTypeAndName_AndRemovesNothing()
        {
            var serial = Device.FromInstanceID(SerialID);
            var vetoed = Assert.Throws<VetoedException>(() => serial.QueryAndRemove());
            Assert.Equal(PNP_VETO_TYPE.PNP_VetoWindowsApp, vetoed.VetoType);
            Assert.Equal("terminal.exe", vetoed.VetoName);
            Assert.Contains("terminal.exe", vetoed.Message);
            Assert.Contains("PNP_VetoWindowsApp", vetoed.Message);

            // Safe removal of this device ejects it, and the eject is vetoed the same way.
            Assert.Equal("terminal.exe", Assert.Throws<VetoedException>(() => serial.RequestSafeRemoval()).VetoName);
            Assert.Contains(SerialID, PresentIDs());
        }

        [Fact]
        public void GetInterface_ReturnsThePath_OrNullWhereThereIsNone()
        {
            var path = @"\\?\USB#VID_0403&PID_6001#A50285BI#{86e0d1e0-8089-11d0-9ce4-08003e301f73}";
            Assert.Equal(path, Device.FromInstanceID(SerialID).GetInterface(ComPortInterface).Path);
            Assert.Null(Device.FromInstanceID(HubID).GetInterface(ComPortInterface));
        }

        [Fact]
        public void Equals_HoldsForTheSameDeviceReachedTwoWays()
        {
            var opened = Device.FromInstanceID(ControllerID);
            var reached = Device.Root.Children.First();
            Assert.Equal(opened, reached);
            Assert.Equal(opened.GetHashCode(), reached.GetHashCode());
            Assert.NotEqual(opened, Device.Root);
        }
    }
}
