/*
 * Finds present devices that expose a given device interface class through the Windows SetupAPI,
 * and reads device-change window messages and manages their notification registration.
 * FindDeviceFromGuid opens a device information set and walks its interfaces by index. For each
 * one it sizes and fills an interface detail buffer and hands it to GetDeviceDetails. That method
 * keeps usbprint devices, and usbser devices whose path matches SupportUsbserList, and fills a
 * DeviceDetails from registry string and multi-string properties. RegisterForDeviceNotifications
 * must succeed before the window receives such messages, which GetNotifyMessageDeviceName and
 * DeviceNameMatch decode. Its handle is the one UnregisterDeviceNotifications releases.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;              // For Debug
using System.Text.RegularExpressions;  // For Regex
using System.Globalization;            // For CultureInfo
using System.Linq;
using System.ComponentModel;

namespace Common_Method
{
    class APIException : Exception
    {
        public APIException(string message)
            : base(message)
        {
        }

        public APIException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Marshal.GetLastWin32Error returns the last error recorded by a P/Invoke. This overload
        /// must therefore be called right after the failing API call, before any other call can
        /// overwrite that error.
        /// </summary>
        public static APIException Win32(string message)
        {
            return APIException.Win32(message, Marshal.GetLastWin32Error());
        }

        public static APIException Win32(string message, int errorCode)
        {
            // The inner Win32Exception carries both the numeric error code and the system's
            // message text for it.
            return new APIException(message, new Win32Exception(errorCode));
        }
    }

    /// <summary>
    /// VID and PID stay 0 and HardwareID stays null when no hardware ID of the device matches the
    /// USB VID/PID pattern in GetDeviceDetails. ModelName can be null when all of its fallbacks
    /// fail.
    /// </summary>
    public class DeviceDetails
    {
        public string DeviceService;
        public string DeviceDescription;
        public string DevicePath;
        public string ModelName;

        public string HardwareID;
        public ushort VID;
        public ushort PID;
    }

    public class DeviceManagement
    {
        /// <summary>
        /// Entries are matched as case-insensitive substrings of the device path. They apply only
        /// to devices whose service is usbser.
        /// </summary>
        internal string[] SupportUsbserList = { "vid_03eb&pid_6124" }; // Atmel USB serial port emulator generally. 
        /// <summary>
        /// DeviceNameMatch accepts a notification only when it carries this interface class GUID.
        /// </summary>
        internal String USBDeviceUUID = "a5dcbf10-6530-11d2-901f-00c04fb951ed"; // USB devcie GUID

        ~DeviceManagement()
        {
        }

        /// <summary>
        /// Reads the bus-reported device description into a fixed 256-byte buffer and returns null
        /// when the call fails. A longer value also makes the call fail, because the required size
        /// is only reported, not used for a retry. The value's type is not checked.
        /// EntryPointNotFoundException is caught because SetupDiGetDeviceProperty is absent from
        /// older versions of setupapi, where the caller then falls back to another property.
        /// </summary>
        internal string GetDeviceStringDeviceDesc(
        IntPtr DeviceInfoSet,
        ref DeviceManagementApiDeclarations.SP_DEVINFO_DATA DevInfo
        )
        {
            int DataBufferMaxSize = 256;
            bool bRes;
            UInt32 dataType;
            string strBuffer;
            int requiredSize;
            IntPtr ptrDataBuff = IntPtr.Zero;

            try
            {
                // Allocating 256(MAX_BUFFER_SIZE) bytes buffer.
                ptrDataBuff = Marshal.AllocHGlobal(DataBufferMaxSize);

                bRes = DeviceManagementApiDeclarations.SetupDiGetDeviceProperty(DeviceInfoSet, ref DevInfo,
                    DeviceManagementApiDeclarations.DEVPKEY_Device_BusReportedDeviceDesc, out dataType, ptrDataBuff,
                    DataBufferMaxSize, out requiredSize, 0);

                if (bRes)
                {
                    // Convert unmanaged memory to managed data.
                    strBuffer = Marshal.PtrToStringAuto(ptrDataBuff);
                }
                else
                {
                    strBuffer = null;
                }
            }
            catch (EntryPointNotFoundException)
            {
                strBuffer = null;
            }
            finally
            {
                if (ptrDataBuff != IntPtr.Zero)
                {
                    // Free the memory allocated previously by AllocHGlobal.
                    Marshal.FreeHGlobal(ptrDataBuff);
                }
            }

            return strBuffer;
        }

        /// <summary>
        /// Returns the property as a string only when the call succeeds and the value's type is
        /// REG_SZ, otherwise null. The 256 bytes hold at most 128 UTF-16 characters including the
        /// terminator, so a longer value makes the call fail and yields null. No exception is
        /// caught, but the buffer is freed in every case.
        /// </summary>
        internal string GetDeviceStringProperty(
            IntPtr deviceInfoSet,
            ref DeviceManagementApiDeclarations.SP_DEVINFO_DATA devInfo,
            uint prop)
        {
            int DataBufferMaxSize = 256;
            string strBuffer;
            UInt32 dataType;
            IntPtr ptrDataBuff = IntPtr.Zero;

            try
            {
                // Allocating 256(MAX_BUFFER_SIZE) bytes buffer.
                ptrDataBuff = Marshal.AllocHGlobal(DataBufferMaxSize);

                if (DeviceManagementApiDeclarations.SetupDiGetDeviceRegistryProperty(
                    deviceInfoSet,
                    ref devInfo,
                    prop,
                    out dataType,
                    ptrDataBuff,
                    (uint)DataBufferMaxSize,
                    IntPtr.Zero) &&
                    (dataType == DeviceManagementApiDeclarations.REG_SZ))
                {
                    // Convert unmanaged memory to managed data.
                    strBuffer = Marshal.PtrToStringAuto(ptrDataBuff);
                }
                else
                {
                    strBuffer = null;
                }
            }
            finally
            {
                if (ptrDataBuff != IntPtr.Zero)
                {
                    // Free the memory allocated previously by AllocHGlobal.
                    Marshal.FreeHGlobal(ptrDataBuff);
                }
            }

            return strBuffer;
        }

        /// <summary>
        /// A REG_MULTI_SZ value is a run of null-terminated strings ended by an extra null. The
        /// method reads the whole buffer and splits it on nulls, so "A\0B\0\0" plus zero padding
        /// gives {"A", "B"}. On failure or a wrong value type it returns an empty array, never
        /// null.
        /// </summary>
        internal string[] GetDeviceMultiStringProperty(
            IntPtr DeviceInfoSet,
            ref DeviceManagementApiDeclarations.SP_DEVINFO_DATA DevInfo,
            uint Prop)
        {
            int DataBufferMaxSize = 256;
            string strBuffer;
            UInt32 dataType;
            IntPtr ptrDataBuff = IntPtr.Zero;

            try
            {
                ptrDataBuff = Marshal.AllocHGlobal(DataBufferMaxSize);
                // Zeroed, so that the whole buffer can be read past the value's separating nulls.
                Marshal.Copy(new byte[DataBufferMaxSize], 0, ptrDataBuff, DataBufferMaxSize);

                if (DeviceManagementApiDeclarations.SetupDiGetDeviceRegistryProperty(DeviceInfoSet, ref DevInfo, Prop,
                    out dataType, ptrDataBuff, (uint)DataBufferMaxSize, IntPtr.Zero)
                    && (dataType == DeviceManagementApiDeclarations.REG_MULTI_SZ))
                {
                    // The length is given in characters, not bytes: 256 / 2 = 128 UTF-16
                    // characters on Windows. The read therefore runs past the embedded nulls to
                    // the end of the buffer.
                    strBuffer = Marshal.PtrToStringAuto(ptrDataBuff, DataBufferMaxSize / Marshal.SystemDefaultCharSize);
                }
                else
                {
                    strBuffer = null;
                }
            }
            finally
            {
                if (ptrDataBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrDataBuff);
                }
            }

            if (strBuffer == null)
                return new string[0];

            // RemoveEmptyEntries drops the separators, the final double null and the zeroed
            // padding after the value.
            return strBuffer.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns null for any service other than usbprint or usbser, compared case-insensitively.
        /// That includes a null service, because string.Compare ranks null below any string. A
        /// usbser device is also rejected unless its path contains an entry of SupportUsbserList.
        /// </summary>
        internal DeviceDetails GetDeviceDetails(
            IntPtr deviceInfoSet,
            IntPtr detailDataBuffer,
            ref DeviceManagementApiDeclarations.SP_DEVINFO_DATA deviceInfoData)
        {
            String DeviceService = GetDeviceStringProperty(deviceInfoSet, ref deviceInfoData,
                DeviceManagementApiDeclarations.SPDRP_SERVICE);
            

            if ((string.Compare(DeviceService, "usbprint", true) == 0) ||
                (string.Compare(DeviceService, "usbser", true) == 0))
            {
                String ModelName = "";

                bool IsSupportList = true;

                // The detail buffer holds SP_DEVICE_INTERFACE_DETAIL_DATA, a 4-byte cbSize
                // followed directly by the null-terminated DevicePath characters, so the path
                // starts at offset 4.
                IntPtr pszDevicePath = new IntPtr(detailDataBuffer.ToInt64() + 4);
                String DevicePath = Marshal.PtrToStringAuto(pszDevicePath);

                if (string.Compare(DeviceService, "usbser", true) == 0)
                {

                    IsSupportList = false;

                    foreach (string strUsbser in SupportUsbserList)
                    {
                        if (-1 != DevicePath.IndexOf(strUsbser, StringComparison.OrdinalIgnoreCase))
                        {
                            IsSupportList = true;
                            break;
                        }
                    }
                }


                if (IsSupportList)
                {
                    DeviceDetails myDeviceDetails = new DeviceDetails();
                    myDeviceDetails.DevicePath = DevicePath;
                    myDeviceDetails.DeviceService = DeviceService;
                    myDeviceDetails.DeviceDescription = GetDeviceStringProperty(deviceInfoSet, ref deviceInfoData,
                        DeviceManagementApiDeclarations.SPDRP_DEVICEDESC);


                    // The model name falls back in order: friendly name, then bus-reported
                    // description, then location information. It is null if all three fail.
                    ModelName = GetDeviceStringProperty(deviceInfoSet, ref deviceInfoData, DeviceManagementApiDeclarations.SPDRP_FRIENDLYNAME);
                    if (ModelName == null)
                    {
                        ModelName = GetDeviceStringDeviceDesc(deviceInfoSet, ref deviceInfoData);
                        if (ModelName == null)
                        {
                            ModelName = GetDeviceStringProperty(deviceInfoSet, ref deviceInfoData, DeviceManagementApiDeclarations.SPDRP_LOCATION_INFORMATION);
                        }
                    }
                    myDeviceDetails.ModelName = ModelName;


                    string[] myHardwareIDs = GetDeviceMultiStringProperty(deviceInfoSet, ref deviceInfoData,
                               DeviceManagementApiDeclarations.SPDRP_HARDWAREID);

                    // The pattern is anchored at the start and ignores case. For
                    // "USB\VID_03EB&PID_6124&REV_0110" it captures "03EB" and "6124", giving VID
                    // 0x03EB and PID 0x6124. Only the first matching hardware ID is used, because
                    // the loop breaks on a match.
                    Regex VpRegex = new Regex(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

                    foreach (string temp in myHardwareIDs)
                    {
                        Match VpMatch = VpRegex.Match(temp);
                        if (VpMatch.Success)
                        {
                            // AllowHexSpecifier parses bare hex digits without a 0x prefix. Four
                            // hex digits are at most 0xFFFF, so the parse cannot overflow UInt16.
                            UInt16 vid = UInt16.Parse(VpMatch.Groups[1].Value, NumberStyles.AllowHexSpecifier);
                            UInt16 pid = UInt16.Parse(VpMatch.Groups[2].Value, NumberStyles.AllowHexSpecifier);

                            myDeviceDetails.HardwareID = temp;
                            myDeviceDetails.VID = vid;
                            myDeviceDetails.PID = pid;
                            break;
                        }
                    }

                    #region Debug_Print
                    // Debug Print.
                    Debug.WriteLine("Device Service = " + myDeviceDetails.DeviceService);
                    Debug.WriteLine("Device Description = " + myDeviceDetails.DeviceDescription);
                    Debug.WriteLine("Device Path = " + myDeviceDetails.DevicePath);
                    Debug.WriteLine("Model Name = " + myDeviceDetails.ModelName);
                    Debug.WriteLine("Hardware ID = " + myDeviceDetails.HardwareID);
                    Debug.WriteLine("VID = 0x" + myDeviceDetails.VID.ToString("X4"));
                    Debug.WriteLine("PID = 0x" + myDeviceDetails.PID.ToString("X4"));
                    #endregion

                    return myDeviceDetails;
                }

            }
            return null;
        }

        /// <summary>
        /// m.LParam must point to a device broadcast structure. Only the common header is read
        /// first, and the full interface structure is read only when the header reports the
        /// device-interface type. The result is null for other device types or when the class GUID
        /// differs from checkGuid.
        /// </summary>
        public string GetNotifyMessageDeviceName(Message m, Guid checkGuid)
        {
            int deviceNameLength;
            DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface = new DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE_1();
            DeviceManagementApiDeclarations.DEV_BROADCAST_HDR devBroadcastHeader = new DeviceManagementApiDeclarations.DEV_BROADCAST_HDR();



            // Get the message data into a DEV_BROADCAST_DEVICEINTERFACE structure.
            Marshal.PtrToStructure(m.LParam, devBroadcastHeader);
            if (devBroadcastHeader.dbch_devicetype == DeviceManagementApiDeclarations.DBT_DEVTYP_DEVICEINTERFACE)
            {
                // The name's byte count is the total dbch_size minus the size of the fixed
                // structure. For example, a message 60 bytes larger than that structure yields 60
                // bytes, which decode to 30 UTF-16 characters.
                deviceNameLength = Convert.ToInt32(devBroadcastHeader.dbch_size - Marshal.SizeOf(typeof(DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE)));

                // The dbcc_name field of DEV_BROADCAST_DEVICEINTERFACE contains a device name 
                // in the form: 
                // \\?\usb#vid_xxxx&pid_xxxx#<serial number>#<GUID>
                // that we will use later to open a file handle to the device.

                Marshal.PtrToStructure(m.LParam, devBroadcastDeviceInterface);
                if (devBroadcastDeviceInterface.dbcc_classguid != checkGuid)
                    return null;

                // Store the pathname of the device that posted the notification. 
                // The name appears to be a null-terminated Unicode string.

                return System.Text.Encoding.Unicode.GetString(devBroadcastDeviceInterface.dbcc_name, 0, deviceNameLength);
            }
            else
                return null;
        }

        /// <summary>
        /// Returns true only for a device-interface notification of the USBDeviceUUID class whose
        /// name equals mydevicePathName, ignoring case. A null name with a null mydevicePathName
        /// also counts as a match, because string.Compare treats two nulls as equal.
        /// </summary>
        public bool DeviceNameMatch(Message m, string mydevicePathName)
        {
            // The dbcc_name field of DEV_BROADCAST_DEVICEINTERFACE contains a device name 
            // in the form: 
            // \\?\usb#vid_xxxx&pid_xxxx#<serial number>#<GUID>

            // Get the device path name.
            String pszDevicePath = GetNotifyMessageDeviceName(m, new Guid(USBDeviceUUID));

            // string.Compare ignoring case. 
            if (string.Compare(pszDevicePath, mydevicePathName, true) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Use SetupDiClassDevs and SetupDiEnumDeviceInterfaces.
        public DeviceDetails[] FindDeviceFromGuid(Guid myGuid)
        {
            IntPtr deviceInfoSet = IntPtr.Zero;
            List<DeviceDetails> myDeviceDetailsList = new List<DeviceDetails>();
            DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new
            DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA();


            DeviceManagementApiDeclarations.SP_DEVINFO_DATA deviceInfoData = new
            DeviceManagementApiDeclarations.SP_DEVINFO_DATA();


            bool success = false;

            try
            {
                // Get a device information set handle for the device interface. 
                // The resulting handle is used to access information about the 
                // devices that belong to the device information set.
                deviceInfoSet = DeviceManagementApiDeclarations.SetupDiGetClassDevs(
                    ref myGuid,
                    null,
                    IntPtr.Zero,
                    DeviceManagementApiDeclarations.DIGCF_DEVICEINTERFACE | DeviceManagementApiDeclarations.DIGCF_PRESENT);

                // DIGCF_DEVICEINTERFACE makes myGuid an interface class, and DIGCF_PRESENT limits
                // the set to devices currently attached. A failed open throws before any
                // enumeration begins.
                if (deviceInfoSet == DeviceManagementApiDeclarations.INVALID_HANDLE_VALUE)
                    throw APIException.Win32("Failed to enumerate devices.");

                // The member index starts at 0 and goes up by one per interface. Enumeration stops
                // only when the API reports ERROR_NO_MORE_ITEMS.
                UInt32 i = 0;

                while (true)
                {
                    // Reset for this iteration.
                    deviceInterfaceData.cbSize = (UInt32)Marshal.SizeOf(deviceInterfaceData);
                    Debug.WriteLine("  myDeviceInterfaceData.cbSize = " + deviceInterfaceData.cbSize.ToString(CultureInfo.InvariantCulture));

                    // Get information about devices in the device information set. 
                    // The function allocates the required buffer.
                    success = DeviceManagementApiDeclarations.SetupDiEnumDeviceInterfaces(
                        deviceInfoSet,
                        IntPtr.Zero,      // We don't care about a specific VID & PID
                        ref myGuid,       // We specify this in SetupDiGetClassDevs
                        i,                // Enumerate multiple devices
                        ref deviceInterfaceData); // Get information about device interface on this device

                    // Any other failure throws, and the devices collected so far are discarded
                    // along with the list.
                    if (!success)
                    {
                        // Did we reach the end of the list of matching devices?
                        if (Marshal.GetLastWin32Error() == DeviceManagementApiDeclarations.ERROR_NO_MORE_ITEMS)
                        {
                            break;
                        }
                        else // Unknown error.
                        {
                            throw APIException.Win32("Failed to get device interface.");
                        }
                    }

                    Debug.WriteLine("  DeviceInfoSet for device #" + i.ToString(CultureInfo.InvariantCulture) + ": ");
                    Debug.WriteLine("  cbSize = " + deviceInterfaceData.cbSize.ToString(CultureInfo.InvariantCulture));
                    Debug.WriteLine("  InterfaceclassGuid = " + deviceInterfaceData.InterfaceClassGuid.ToString());
                    Debug.WriteLine("  Flags = " + deviceInterfaceData.Flags.ToString("x", CultureInfo.InvariantCulture));

                    // Get the required buffer size.  
                    UInt32 requiredSize = 0;
                    // This is the first of two calls. With no buffer and size 0 it is expected to
                    // fail with ERROR_INSUFFICIENT_BUFFER while storing the needed byte count in
                    // requiredSize. Any other error throws.
                    success = DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(
                         deviceInfoSet,
                         ref deviceInterfaceData, // Get detail about this device.
                         IntPtr.Zero, // Don't need any detail data for this 1st call.
                         0, // Data buffer size is 0.
                         ref requiredSize,
                         IntPtr.Zero);// Don't need device info data for this 1st call.

                    if (!success)
                    {
                        // Failed to get the interface details buffer size is expected beause buffer size is 0.
                        if (Marshal.GetLastWin32Error() != DeviceManagementApiDeclarations.ERROR_INSUFFICIENT_BUFFER)
                            throw APIException.Win32("Failed to get interface details buffer size.");
                    }

                    // Allocate memory for the device interface detail structure and initialize it.  
                    IntPtr devdetail = IntPtr.Zero;
                    try
                    {
                        devdetail = Marshal.AllocHGlobal((int)requiredSize);
                        // cbSize must be the size of the structure's fixed part as the API defines
                        // it, not the allocation size. That is 4 plus one character, so 6 for
                        // Unicode, on 32-bit, and 8 on 64-bit because of alignment padding. A
                        // wrong value makes the second call fail.
                        Marshal.WriteInt32(devdetail, IntPtr.Size == 4 ? (4 + Marshal.SystemDefaultCharSize) : 8);

                        // The API checks this size field, so it is set before every call that
                        // fills deviceInfoData.
                        deviceInfoData.cbSize = (UInt32)Marshal.SizeOf(deviceInfoData);

                        success = DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(
                            deviceInfoSet,
                            ref deviceInterfaceData,   // Get detail about this device.
                            devdetail, //This buffer gets device interface detail data.
                            requiredSize, //The size of the buffer 
                            ref requiredSize,  //Get the required buffer size
                            ref deviceInfoData); //This buffer gets device information data.
                        if (!success)
                            throw APIException.Win32("Failed to get device interface details.");

                        // The length of devdetail is dynamic, so we have to convert pointer to string to get the device path name.
                        DeviceDetails myDeviceDetails = GetDeviceDetails(deviceInfoSet, devdetail, ref deviceInfoData);
                        // GetDeviceDetails returns null for unsupported services, and those
                        // devices are simply left out of the result.
                        if (myDeviceDetails != null)
                        {
                            myDeviceDetailsList.Add(myDeviceDetails);
                        }
                    }
                    finally
                    {
                        if (devdetail != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(devdetail);
                            devdetail = IntPtr.Zero; //Not required because we will never reference this memory again
                                                     //but would be necessary if devdetail used in other than a local scope
                        }
                    }

                    i += 1;
                }

            }
            finally
            {
                // The device information set is destroyed even when an exception stops the
                // enumeration partway.
                if (deviceInfoSet != IntPtr.Zero && deviceInfoSet != DeviceManagementApiDeclarations.INVALID_HANDLE_VALUE)
                {
                    DeviceManagementApiDeclarations.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }
            // Returns an empty array when no supported device is present.
            return myDeviceDetailsList.ToArray();
        }

        // Request to receive device notification.
        public void RegisterForDeviceNotifications(string devicePathName, IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            // A DEV_BROADCAST_DEVICEINTERFACE header holds information about the request.
            DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;
            try
            {
                // dbcc_size tells the API how many bytes of the filter to read. The class GUID
                // restricts notifications to interfaces of that class.
                int size = Marshal.SizeOf(devBroadcastDeviceInterface);
                devBroadcastDeviceInterface.dbcc_size = (uint)size;
                devBroadcastDeviceInterface.dbcc_devicetype = DeviceManagementApiDeclarations.DBT_DEVTYP_DEVICEINTERFACE;
                devBroadcastDeviceInterface.dbcc_reserved = 0;
                devBroadcastDeviceInterface.dbcc_classguid = classGuid;

                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

                // Flags 0 means formHandle is a window handle, so notifications arrive as window
                // messages to that form. On failure a zero handle is still written to the ref
                // parameter before the exception.
                deviceNotificationHandle = DeviceManagementApiDeclarations.RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, 0);
                if (deviceNotificationHandle == IntPtr.Zero)
                    throw APIException.Win32("Failed to register device notification");

                Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);
            }
            finally
            {
                // The filter buffer is freed whether or not the registration succeeded.
                if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero) Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            }
        }

        // Close handle which was to receive register device notification.
        public void UnregisterDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            // deviceNotificationHandle should be the one returned by
            // RegisterForDeviceNotifications. A failed unregister throws with the last Win32
            // error.
            if (!DeviceManagementApiDeclarations.UnregisterDeviceNotification(deviceNotificationHandle)) throw
            APIException.Win32("Failed to unregister device notification");
        }
    }
}
