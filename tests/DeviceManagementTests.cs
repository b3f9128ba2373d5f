/*
 * Checks DeviceManagement's device lookup and its device-change notification handling. The lookup
 * test writes a tab-separated device list to a temp file named by the SETUPAPI_DEVICES environment
 * variable, so the results come from that text. The other tests register and unregister a
 * notification handle and hand-build a device broadcast in unmanaged memory.
 */
using Common_Method;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class DeviceManagementTests
    {
        static readonly Guid UsbDevice = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");
        const string AtmelPath = @"\\?\usb#vid_03eb&pid_6124#6&2a3b#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        [Fact]
        public void FindDeviceFromGuidReportsPrintersAndAtmelPorts()
        {
            string usb = "{" + UsbDevice + "}";
            // Each row holds a class GUID, a path, a service, a description, three name or port
            // fields and semicolon-separated hardware IDs. Only the two printer rows with the
            // shared GUID and the Atmel serial row are expected back; serial-2, the keyboard and
            // printer-3 (another class GUID) are not.
            string devices = string.Join("\n",
                usb + "\tprinter-1\tusbprint\tUSB Printing Support\tLabel Printer\tBus Printer\tPort_#0001\tUSB\\VID_1234&PID_0001&REV_0100;USB\\VID_1234&PID_0001",
                usb + "\t" + AtmelPath + "\tusbser\tUSB Serial Device\t\tAT91 USB to Serial\tPort_#0002\tUSB\\VID_03EB&PID_6124&REV_0110;USB\\VID_03EB&PID_6124",
                usb + "\tserial-2\tusbser\tUSB Serial Device\tOther Serial\t\tPort_#0003\tUSB\\VID_0403&PID_6001",
                usb + "\tkeyboard\tHidUsb\tUSB Input Device\tKeyboard\t\tPort_#0004\tUSB\\VID_046D&PID_C31C",
                "{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\tprinter-3\tusbprint\tUSB Printing Support\tOther Class\t\t\t",
                usb + "\tprinter-2\tUSBPRINT\tUSB Printing Support\t\t\tPort_#0005\t");
            string file = Path.Combine(Path.GetTempPath(), "setupapi-devices.txt");
            File.WriteAllText(file, devices);
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", file);

            DeviceDetails[] found = new DeviceManagement().FindDeviceFromGuid(UsbDevice);

            Assert.Equal(new[] { "printer-1", AtmelPath, "printer-2" }, found.Select(d => d.DevicePath));
            Assert.Equal(new[] { "usbprint", "usbser", "USBPRINT" }, found.Select(d => d.DeviceService));
            Assert.Equal(new[] { "USB Printing Support", "USB Serial Device", "USB Printing Support" }, found.Select(d => d.DeviceDescription));
            // ModelName is expected from the first non-empty of fields five, six and seven: Label
            // Printer, then AT91 USB to Serial when field five is empty, then Port_#0005 when both
            // are empty.
            Assert.Equal(new[] { "Label Printer", "AT91 USB to Serial", "Port_#0005" }, found.Select(d => d.ModelName));
            // HardwareID is the first ID before the semicolon, and VID 0x03EB and PID 0x6124 are
            // read from its hex; printer-2 has no IDs, so its HardwareID is null.
            Assert.Equal(@"USB\VID_03EB&PID_6124&REV_0110", found[1].HardwareID);
            Assert.Equal(0x03EB, found[1].VID);
            Assert.Equal(0x6124, found[1].PID);
            Assert.Null(found[2].HardwareID);
        }

        [Fact]
        public void NotificationHandlesUnregisterOnce()
        {
            DeviceManagement management = new DeviceManagement();
            IntPtr handle = IntPtr.Zero;

            management.RegisterForDeviceNotifications(AtmelPath, IntPtr.Zero, UsbDevice, ref handle);

            Assert.NotEqual(IntPtr.Zero, handle);
            management.UnregisterDeviceNotifications(handle);
            // The exception type is matched by its name, so the test needs no reference to that
            // type.
            Exception error = Assert.ThrowsAny<Exception>(() => management.UnregisterDeviceNotifications(handle));
            Assert.Equal("APIException", error.GetType().Name);
            Assert.Equal(6, ((Win32Exception)error.InnerException).NativeErrorCode);
        }

        [Fact]
        public void NotifyMessageGivesTheDeviceNameOfAnInterfaceBroadcast()
        {
            IntPtr broadcast = Marshal.AllocHGlobal(1024);
            try
            {
                byte[] name = Encoding.Unicode.GetBytes(AtmelPath);
                Marshal.Copy(new byte[1024], 0, broadcast, 1024);
                // Layout: size at offset 0, device type at 4, class GUID at 12 and the UTF-16 name
                // at 28. The 71-character path is 142 bytes, so the size is 174, and the zeroed
                // buffer ends the name with a null.
                Marshal.WriteInt32(broadcast, 0, 32 + name.Length);
                Marshal.WriteInt32(broadcast, 4, 5);
                Marshal.Copy(UsbDevice.ToByteArray(), 0, broadcast + 12, 16);
                Marshal.Copy(name, 0, broadcast + 28, name.Length);
                Message m = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8000), broadcast);
                DeviceManagement management = new DeviceManagement();

                Assert.Equal(AtmelPath, management.GetNotifyMessageDeviceName(m, UsbDevice));
                Assert.Null(management.GetNotifyMessageDeviceName(m, Guid.NewGuid()));
                Assert.True(management.DeviceNameMatch(m, AtmelPath.ToUpperInvariant()));
                Assert.False(management.DeviceNameMatch(m, @"\\?\usb#vid_03eb&pid_6125"));

                // With the type field changed from 5 to 2, the broadcast is no longer read as an
                // interface broadcast.
                Marshal.WriteInt32(broadcast, 4, 2);
                Assert.Null(management.GetNotifyMessageDeviceName(m, UsbDevice));
            }
            finally
            {
                Marshal.FreeHGlobal(broadcast);
            }
        }
    }
}
