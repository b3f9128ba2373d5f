/*
 * Talks to a device over an IPrinterConnection with short ASCII commands ending in '#'.
 * IsAtmelDevice decides from the port name or the port info whether a port belongs to the USB
 * device whose vendor and product ids are in deviceID. Open must come first: it stores the
 * connection and does a handshake, and every later read or write goes through that stored
 * connection. Addresses go out as hex text, and reads loop until the expected byte count arrives
 * or the connection returns zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Atmel_Module
{
    class SAMBADLL
    {
        public BarcodePrinter_API.Comm.IPrinterConnection connection;

        /// <summary>
        /// Lower-case USB vendor and product id text, looked for inside a device's PnP id or the
        /// port info.
        /// </summary>
        private const string deviceID = "vid_03eb&pid_6124";

        private Encoding encode = Encoding.ASCII;

        public SAMBADLL()
        {
        }

        public static bool IsAtmelDevice(string portName, string portInfo)
        {
            // For a name starting with "COM", the serial device whose DeviceID equals portName
            // decides, and a COM name with no such device gives false. Other names are judged by
            // portInfo. Both are lower-cased first, so case does not matter.
            if (portName.IndexOf("COM", 0) == 0)
            {
                List<SerialDeviceInfo> serialDevices = GetSerialDeviceInfo.GetSerialDevices();
                foreach (SerialDeviceInfo device in serialDevices)
                {
                    Console.WriteLine("Device ID: {0}, PNP Device ID: {1}, Description: {2}",
                        device.DeviceID, device.PnpDeviceID, device.Description);
                    if (portName.Equals(device.DeviceID))
                    {
                        string pnpDeviceID = device.PnpDeviceID.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                        return pnpDeviceID.Contains(deviceID);
                    }
                }
                return false;
            }
            else
            {
                string info = portInfo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                return info.Contains(deviceID);
            }
        }

        public void Open(BarcodePrinter_API.Comm.IPrinterConnection connection)
        {
            this.connection = connection;
            int readLength;
            // Sends "N#" and expects exactly the two bytes 0x0A then 0x0D back; a short first read
            // gets one more read. Anything else throws, with the connection already stored.
            byte[] cmd = encode.GetBytes("N#");
            byte[] receive = new byte[3];
            connection.Write(cmd, 0, cmd.Length);
            readLength = connection.Read(receive, 0, 2); // before 0x0D, 0x0A
            if (1 == readLength)
            {
                readLength += connection.Read(receive, 1, 1);
            }
            if (2 != readLength ||
                0x0A != receive[0] ||
                0x0D != receive[1])
            {
                Console.WriteLine("SAM-BA: {0}", Common_Method.Properties.Resources.MSG_READ_DATA_ERROR);
                throw new Exception(Common_Method.Properties.Resources.MSG_PORT_OPEN_FAIL);
            }
        }

        public void Close()
        {
            // Do nothing
        }

        /// <summary>
        /// Sends the address as four raw bytes, most significant first: 0x20001000 goes out as 20
        /// 00 10 00.
        /// </summary>
        public void WriteAddress(UInt32 addr)
        {
            byte[] data = new byte[] { (byte)(addr >> 24),
                                       (byte)(addr >> 16),
                                       (byte)(addr >> 8),
                                       (byte)(addr >> 0) };
            connection.Write(data);
        }

        // Write 32-bit Word
        public void Write_UInt(UInt32 data, UInt32 addr)
        {
            string strCmd;
            // Addresses above 0xFFFFFF take eight hex digits and others six: data 0x12 at 0x300000
            // becomes "W300000,00000012#".
            if (addr > 0xFFFFFF) // arch 9x60 or higher
                strCmd = "W" + addr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)
                         + "," + data.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "#";
            else
                strCmd = "W" + addr.ToString("X6", System.Globalization.CultureInfo.InvariantCulture)
                         + "," + data.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "#";
            byte[] cmd = encode.GetBytes(strCmd);
            connection.Write(cmd);
        }

        // Write Binary Data
        public void Write_Data(UInt32 addr, byte[] data, int size)
        {
            Write_Data(addr, data, 0, size);
        }

        public void Write_Data(UInt32 addr, byte[] data, int offset, int size)
        {
            // The header gives address and byte count as eight hex digits each; exactly size bytes
            // starting at offset follow as raw data.
            string strCmd = "S" + addr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)
                            + "," + size.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "#";
            byte[] cmd = encode.GetBytes(strCmd);
            connection.Write(cmd);
            connection.Write(data, offset, size);
        }

        // GoToAddress
        public void GoToAddress(UInt32 addr)
        {
            string strCmd;
            // Uses the same six- or eight-digit choice as Write_UInt.
            if (addr > 0xFFFFFF) // arch 9x60 or higher
                strCmd = "G" + addr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "#";
            else
                strCmd = "G" + addr.ToString("X6", System.Globalization.CultureInfo.InvariantCulture) + "#";
            byte[] cmd = encode.GetBytes(strCmd);
            connection.Write(cmd);
        }

        // Read 32-bit Word
        public UInt32 Read_UInt(UInt32 addr)
        {
            int length, readlength;
            string strCmd;
            if (addr > 0xFFFFFF) // arch 9x60 or higher
                strCmd = "w" + addr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ",#";
            else
                strCmd = "w" + addr.ToString("X6", System.Globalization.CultureInfo.InvariantCulture) + ",#";

            byte[] cmd = encode.GetBytes(strCmd);
            connection.Write(cmd);
            // The reply reuses the command buffer, which is always at least four bytes long;
            // reading stops early only when a read returns zero.
            length = 0;
            while (4 != length)
            {
                readlength = connection.Read(cmd, length, 4 - length);
                if (0 == readlength)
                {
                    break;
                }
                length += readlength;
            }

            if (4 != length)
            {
                Console.WriteLine("SAM-BA: {0}", Common_Method.Properties.Resources.MSG_READ_INT_ERROR);
                throw new Exception(Common_Method.Properties.Resources.MSG_READ_INT_ERROR);
            }

            // The four reply bytes come least significant first: 78 56 34 12 gives 0x12345678.
            return (((UInt32)cmd[3]) << 24) +
                   (((UInt32)cmd[2]) << 16) +
                   (((UInt32)cmd[1]) << 8) +
                   (((UInt32)cmd[0]) << 0);
        }

        // Read Binary Data
        public void Read_Data(UInt32 addr, byte[] data, int size)
        {
            // Address and size go out as eight hex digits each, as for Write_Data. Exactly size
            // bytes must then come back, or it throws.
            string strCmd = "R" + addr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)
                            + "," + size.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "#";
            connection.Write(encode.GetBytes(strCmd));
            int length = 0;
            // data must hold at least size bytes; a zero-length read ends the loop and leads to
            // the exception below.
            while (size != length)
            {
                int readlength = connection.Read(data, length, size - length);
                if (0 == readlength)
                {
                    break;
                }
                length += readlength;
            }

            if (size != length)
            {
                Console.WriteLine("SAM-BA: {0}", Common_Method.Properties.Resources.MSG_READ_DATA_ERROR);
                throw new Exception(Common_Method.Properties.Resources.MSG_READ_DATA_ERROR);
            }
        }
    }
}
