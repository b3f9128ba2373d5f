using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;

namespace Atmel_Module
{

    // https://msdn.microsoft.com/en-us/library/ms724381(v=VS.85).aspx
    // https://msdn.microsoft.com/en-us/library/aa394585(v=vs.85).aspx
    class GetSerialDeviceInfo
    {
        /// <summary>
        /// Lists Plug and Play devices whose name contains "(COM" and takes the port name from the
        /// last such part of that name.
        /// </summary>
        static internal List<SerialDeviceInfo> GetSerialDevices()
        {
            List<SerialDeviceInfo> devices = new List<SerialDeviceInfo>();

            //get Device of type ports from Win32_PnPEntity
            // The searcher, the collection and each management object are disposed on every
            // exit, an exception during the query or loop included.
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
            using (ManagementObjectCollection moc = mos.Get())
            {
                int index = 0;
                foreach (ManagementObject managementObject in moc)
                {
                    using (managementObject)
                    {
                        string deviceID = (string)managementObject.GetPropertyValue("DeviceID");
                        string pnpDeviceID = (string)managementObject.GetPropertyValue("PNPDeviceID");
                        string description = (string)managementObject.GetPropertyValue("Name");  // same as the one in Device Manager

                        Debug.WriteLine("index=" + index.ToString(CultureInfo.InvariantCulture));
                        Debug.WriteLine("DeviceID=" + deviceID);
                        Debug.WriteLine("PNPDeviceID=" + pnpDeviceID);
                        Debug.WriteLine("Name=" + description);

                        if (!string.IsNullOrEmpty(description) && description.Contains("(COM"))
                        {
                            // For example "USB Serial (COM5)" gives "COM5"; the WMI DeviceID is replaced
                            // by this name.
                            deviceID = description.Substring(description.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                            devices.Add(new SerialDeviceInfo(deviceID, pnpDeviceID, description));
                        }
                        index++;
                    }
                }
            }

            return devices;
        }

    }

    // holds info for serial devices, connected on USB or RS232 ports
    class SerialDeviceInfo
    {
        // constructed and loaded by GetSerialDevices() function
        public SerialDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }

        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
