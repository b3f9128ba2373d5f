/*
 * Checks the image files named on the command line, reports any it rejects, then flashes the
 * accepted ones onto a simulated boot device for the chosen chip. ATMEL_init must run before
 * ATMEL_burn_bin, and ATMEL_release runs in the finally block even when either throws.
 */
using Atmel_Module;
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Checks and orders the image files, then flashes them onto the SAM-BA boot device stand-in:
    /// Example.exe 9260|9X60 appletFolder image...
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || (args[0] != "9260" && args[0] != "9X60"))
            {
                Console.WriteLine("Usage: Example.exe 9260|9X60 appletFolder image...");
                return 1;
            }

            AnalyseAtmelBin analyse = new AnalyseAtmelBin(args.Skip(2).ToArray());
            // Rejected files are only reported; flashing goes on with whatever AvailAbin holds.
            if (!analyse.IsAtmelBin())
            {
                foreach (string name in analyse.InvalidFileNames)
                    Console.WriteLine("Invalid image: {0}", name);
            }

            // Both boards get 4 MiB of flash; the 9X60 device simulates NAND with 0x20000-byte
            // blocks, the 9260 NOR with 0x10000-byte blocks.
            SamBaBootDevice device = args[0] == "9260"
                ? new SamBaBootDevice(SamBaBootDevice.CHIP_ID_9260, 0x400000, 0x10000)
                : new SamBaBootDevice(SamBaBootDevice.CHIP_ID_9X60, 0x400000, 0x20000);
            try
            {
                uint diskSize;
                ATMEL_Control.ATMEL_init(device, args[1]);
                // The queue keeps AvailAbin's order, so the command entry that IsAtmelBin puts
                // first goes out ahead of the images.
                ATMEL_Control.ATMEL_burn_bin(new Queue<byte[]>(analyse.AvailAbin.Select(a => a.data)), out diskSize);
                Console.WriteLine("Disk size: {0} bytes", diskSize);
            }
            finally
            {
                ATMEL_Control.ATMEL_release();
            }
            return 0;
        }
    }
}
