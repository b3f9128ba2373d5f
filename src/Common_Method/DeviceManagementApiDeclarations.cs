/*
 * Win32 constants, structures and SetupAPI and user32 entry points for enumerating device
 * interfaces, reading their properties and subscribing to arrival and removal broadcasts. The
 * structures are sequential so they marshal in native field order, and CharSet.Auto binds the
 * Unicode entry points on Windows, so strings come back as UTF-16. A set from SetupDiGetClassDevs
 * can be walked with SetupDiEnumDeviceInterfaces until the last error is ERROR_NO_MORE_ITEMS, and
 * must be freed with SetupDiDestroyDeviceInfoList.
 */
using System;
using System.Runtime.InteropServices;

namespace Common_Method
{
    /// <summary>
    /// SetupAPI and user32 declarations used by DeviceManagement; the values are Win32's own.
    /// </summary>
    static class DeviceManagementApiDeclarations
    {
        /// <summary>
        /// Flags for SetupDiGetClassDevs: together they list only interfaces of devices now
        /// attached, with the Guid taken as an interface class.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x00000002;
        internal const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Last-error code of a detail or property call given too small a buffer; the call still
        /// reports the size it needs.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Data types that SetupDiGetDeviceRegistryProperty reports: REG_SZ is one null-terminated
        /// string, REG_MULTI_SZ a list of them ended by an extra null.
        /// </summary>
        internal const uint REG_SZ = 1;
        internal const uint REG_MULTI_SZ = 7;

        internal const uint SPDRP_DEVICEDESC = 0x00000000;
        internal const uint SPDRP_HARDWAREID = 0x00000001;
        internal const uint SPDRP_SERVICE = 0x00000004;
        internal const uint SPDRP_FRIENDLYNAME = 0x0000000C;
        internal const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;

        internal const uint DBT_DEVTYP_DEVICEINTERFACE = 5;

        /// <summary>
        /// SetupDiGetClassDevs returns this instead of a device information set when it fails.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Key of the device description as the bus reports it, read with SetupDiGetDeviceProperty
        /// rather than with the SPDRP codes.
        /// </summary>
        internal static readonly DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc =
            new DEVPROPKEY(new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), 4);

        [StructLayout(LayoutKind.Sequential)]
        internal struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;

            public DEVPROPKEY(Guid fmtid, uint pid)
            {
                this.fmtid = fmtid;
                this.pid = pid;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this struct before the call; the IntPtr makes that
            /// 28 bytes in a 32-bit process and 32 in a 64-bit one.
            /// </summary>
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
        }

        /// <summary>
        /// The fixed part of the broadcast, as sent to RegisterDeviceNotification; dbcc_name is only
        /// the first character of the name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        /// <summary>
        /// The broadcast as received, with room for a device name of 255 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255 * 2)]
            public byte[] dbcc_name;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData,
            ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// This overload takes an IntPtr for DeviceInfoData so IntPtr.Zero can be passed when only
        /// the device path is wanted.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData,
            uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);

        /// <summary>
        /// Same call, also filling an SP_DEVINFO_DATA, whose cbSize must be set first, for the
        /// property calls below.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData,
            uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// RequiredSize is an IntPtr so IntPtr.Zero can be passed when the buffer size is already
        /// known.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType,
            IntPtr PropertyBuffer, uint PropertyBufferSize, IntPtr RequiredSize);

        /// <summary>
        /// PropertyBuffer is unmanaged memory of PropertyBufferSize bytes; Win32 requires Flags to
        /// be 0.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceProperty(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, DEVPROPKEY PropertyKey, out uint PropertyType,
            IntPtr PropertyBuffer, int PropertyBufferSize, out int RequiredSize, uint Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// NotificationFilter points at a marshalled DEV_BROADCAST_DEVICEINTERFACE; the returned
        /// handle is zero on failure and must later go to UnregisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr Handle);
    }
}
