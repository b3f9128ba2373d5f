/*
 * Drives a connected chip through the SAMBADLL link to program its flash: ATMEL_init opens the
 * link, identifies the chip from a masked ID word and loads two setup applets, then ATMEL_burn_bin
 * loads the burn applet and writes each queued image. Each applet is driven the same way:
 * parameter words are written just past its load address, control jumps to that address, and
 * results are read back from the same words. The link, chip type, applet address and NAND geometry
 * live in static fields, so only one device is handled at a time and calls must follow that order.
 */
using BarcodePrinter_API.Comm;
using Common_Method;
using Common_Method.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Atmel_Module
{
    public enum ATMELChipType
    {
        /// <summary>
        /// Chip_None is returned for an unmatched ID and is also the state set by ATMEL_release.
        /// </summary>
        Chip_None,
        Chip_9260,
        Chip_9X60,
    };
    /// <summary>
    /// Selects which applet file ATMEL_DownloadSamBin loads and which parameter words it writes
    /// before running it.
    /// </summary>
    enum ATMELSamBin
    {
        SamBin_Lowlevelinit,
        SamBin_Extram,
        SamBin_Burn
    };

    public class ATMEL_Control
    {

        /// <summary>
        /// GetChipID masks both the read ID and each known ID with this value, so ID bits cleared
        /// by the mask do not affect the match.
        /// </summary>
        const uint DBGU_CIDR_MASK = 0xFFF0FFE0;
        const uint CPU_AM9260 = 0x019803A2;
        const uint CPU_AM9X60 = 0x819B35A2;

        /// <summary>
        /// Opened by ATMEL_init and closed by ATMEL_release; the other members use it without a
        /// null check, so they need a successful init first.
        /// </summary>
        static SAMBADLL dll;
        static int err_code;
        static ATMELChipType chipType;
        /// <summary>
        /// Load address of the applet most recently loaded; Erase_Flash and Write_Flash use it as
        /// their parameter base, so the burn applet must be loaded before them.
        /// </summary>
        static uint samBin_addr;
        /// <summary>
        /// Set by ATMEL_init with a trailing backslash and prefixed to each applet file name.
        /// </summary>
        static string samBin_path;
        static string lowlevelinit_bin;
        static string extram_bin;
        static string burn_bin;

        /// <summary>
        /// Written into a 9X60 bootstrap image as 52 copies, lowest byte first, and passed to the
        /// 9X60 burn applet in the word at offset 36.
        /// </summary>
        const uint NANDFlashpmecc = 0xc0902405;
        /// <summary>
        /// NAND geometry in bytes, read back from the 9X60 burn applet or fixed by the chip-typed
        /// Convertwritedata overload; the block size is pages per block times the page size.
        /// </summary>
        static uint NANDFlashWriteSize;
        static uint NANDFlashpagesize;
        static uint NANDFlashpagecount;
        static uint NANDFlashblocksize;

        /// <summary>
        /// Rounds size up to the next multiple of splitSize, e.g. 5000 with 2048 gives 7047 / 2048
        /// = 3, times 2048 = 6144; exact multiples and 0 stay unchanged, and a splitSize of 0
        /// throws DivideByZeroException.
        /// </summary>
        static int Splitsize(int size, int splitSize)
        {
            return (size + (splitSize - 1)) / splitSize * splitSize;
        }

        /// <summary>
        /// Unsigned twin of the int version, used where sizes are already uint.
        /// </summary>
        static uint Splitsize(uint size, uint splitSize)
        {
            return (size + (splitSize - 1)) / splitSize * splitSize;
        }

        /// <summary>
        /// Sets chipType and the three applet file names as a side effect; on an unknown ID the
        /// names keep whatever they held before.
        /// </summary>
        static ATMELChipType GetChipID()
        {
            uint cpu_id = dll.Read_UInt(0xFFFFF240);
            // Only the bits kept by the mask are compared, and the case labels are masked the same
            // way at compile time.
            uint cpu_id_masked = cpu_id & DBGU_CIDR_MASK;
            switch (cpu_id_masked)
            {
                case CPU_AM9260 & DBGU_CIDR_MASK:
                    {
                        chipType = ATMELChipType.Chip_9260;
                        lowlevelinit_bin = "applet-lowlevelinit-at91sam9260.bin";
                        extram_bin = "applet-extram-at91sam9260.bin";
                        burn_bin = "applet-norflash-at91sam9260.bin";
                    }
                    break;
                case CPU_AM9X60 & DBGU_CIDR_MASK:
                    {
                        chipType = ATMELChipType.Chip_9X60;
                        lowlevelinit_bin = "applet-lowlevel_sam9x60-generic_sram.bin";
                        extram_bin = "applet-extram_sam9x60-generic_sram.bin";
                        burn_bin = "applet-nandflash_sam9x60-generic_sram.bin";
                    }
                    break;
                default:
                    chipType = ATMELChipType.Chip_None;
                    break;
            }

            return chipType;
        }

        /// <summary>
        /// Erases at flashaddr through the burn applet and reports the erased size through
        /// erasesize, which download_File2Flash uses as its loop step. Only the last read, of the
        /// word at base+12, decides the result.
        /// </summary>
        public static bool Erase_Flash(uint flashaddr, out uint erasesize)
        {
            uint read_i = 0;
            uint base_addr = samBin_addr;

            if (chipType == ATMELChipType.Chip_9260)
            {
                // 9260 parameters: 8 goes in the word at base+4 and the flash address in the word
                // at base+12, which also carries the erased size back.
                dll.Write_UInt(8, base_addr + 4 * 1);
                dll.Write_UInt(flashaddr, base_addr + 4 * 3);

                dll.GoToAddress(base_addr);

                read_i = dll.Read_UInt(base_addr + 4 * 1);
                read_i = dll.Read_UInt(base_addr + 4 * 2);
                read_i = dll.Read_UInt(base_addr + 4 * 3);

                if (read_i == 0)
                {
                    erasesize = 0;
                    return false;
                }
                else
                {
                    erasesize = read_i;
                    return true;
                }
            }
            else
            {
                // Writes every word from base+4 to base+128, zeroing each one not listed, so no
                // value from an earlier call is left behind; 0x31 goes at base+4.
                for (uint i = 4; i <= 128; i += 4)
                {
                    uint data = 0;
                    switch (i)
                    {
                        case 4:
                            data = 0x31;
                            break;
                        case 8:
                            data = 0xffffffff;
                            break;
                        case 12:
                            // Page index and page count: flashaddr 0x40000 with 2048-byte pages
                            // gives page 0x80, and a 0x20000 block gives 64 pages.
                            data = flashaddr / NANDFlashpagesize;
                            break;
                        case 16:
                            data = NANDFlashblocksize / NANDFlashpagesize;
                            break;
                        default:
                            break;
                    }
                    dll.Write_UInt(data, base_addr + i);
                }

                dll.GoToAddress(base_addr);

                read_i = dll.Read_UInt(base_addr + 4 * 1);
                read_i = dll.Read_UInt(base_addr + 4 * 2);
                read_i = dll.Read_UInt(base_addr + 4 * 3);

                // On failure erasesize is still set to one block, so the caller reports the error
                // and steps on to the next block; on success the returned page count is turned
                // back into bytes.
                if (read_i == 0)
                {
                    erasesize = NANDFlashblocksize;
                    return false;
                }
                else
                {
                    erasesize = read_i * NANDFlashpagesize;
                    return true;
                }
            }
        }

        /// <summary>
        /// Copies writesize bytes from array at offset into the routine's buffer and programs them
        /// at flashaddr. On the 9X60, writesize may be reduced to NANDFlashWriteSize; a failure
        /// leaves it as written, so the caller moves on past the chunk.
        /// </summary>
        public static bool Write_Flash(uint flashaddr, byte[] array, uint offset, ref uint writesize)
        {
            uint read_i = 0;
            uint base_addr = samBin_addr;

            uint write_data_addr;
            if (chipType == ATMELChipType.Chip_9260)
            {
                // The 9260 chunk goes to base+0x3924; the applet gets 2 at base+4, the buffer
                // address at base+12, the byte count at base+16 and the flash address at base+20.
                write_data_addr = base_addr + 0x3924;
                dll.Write_Data(write_data_addr, array, (int)offset, (int)writesize);
                dll.Write_UInt(2, base_addr + 4 * 1);
                dll.Write_UInt(write_data_addr, base_addr + 4 * 3);
                dll.Write_UInt(writesize, base_addr + 4 * 4);
                dll.Write_UInt(flashaddr, base_addr + 4 * 5);

                dll.GoToAddress(base_addr);

                read_i = dll.Read_UInt(base_addr + 4 * 1);
                read_i = dll.Read_UInt(base_addr + 4 * 2);
                read_i = dll.Read_UInt(base_addr + 4 * 3);

                // Success means the word at base+12 after the jump equals the requested byte
                // count.
                if (writesize != read_i)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else//NANDFlash
            {
                // Limits the chunk to the applet's write size; the caller advances by this reduced
                // value, e.g. 0x2000 steps inside a 0x20000 block.
                writesize = Math.Min(NANDFlashWriteSize, writesize);
                // The 9X60 chunk buffer sits at base+0xAB60; parameters follow the erase layout,
                // with 0x33 at base+4 and the chunk's page count at base+16.
                write_data_addr = base_addr + 0xAB60;
                dll.Write_Data(write_data_addr, array, (int)offset, (int)writesize);

                for (uint i = 4; i <= 128; i += 4)
                {
                    uint data = 0;
                    switch (i)
                    {
                        case 4:
                            data = 0x33;
                            break;
                        case 8:
                            data = 0xffffffff;
                            break;
                        case 12:
                            data = flashaddr / NANDFlashpagesize;
                            break;
                        case 16:
                            data = writesize / NANDFlashpagesize;
                            break;
                        default:
                            break;
                    }
                    dll.Write_UInt(data, base_addr + i);
                }

                dll.GoToAddress(base_addr);

                read_i = dll.Read_UInt(base_addr + 4 * 1);
                read_i = dll.Read_UInt(base_addr + 4 * 2);
                read_i = dll.Read_UInt(base_addr + 4 * 3);

                // The word at base+12 is a page count, so success needs it times the page size to
                // equal writesize, e.g. 4 pages of 0x800 for 0x2000.
                if (writesize != (read_i * NANDFlashpagesize))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds the bytes to program from a file image that starts with a 64-byte BinHead, using
        /// chipType and the page size set by the loaded applets. Bootstrap images lose the header;
        /// other 9260 images come back as the same array, header included.
        /// </summary>
        public static byte[] Convertwritedata(byte[] src, bool isBootstrap)
        {
            uint structsize = (uint)Marshal.SizeOf(typeof(BinHead));
            byte[] result;

            if (chipType == ATMELChipType.Chip_9260)
            {
                if (isBootstrap)
                {
                    byte[] buffer = new byte[src.Length - structsize];
                    Array.Copy(src, structsize, buffer, 0, buffer.Length);
                    result = buffer;
                }
                else
                {

                    result = src;
                }
            }
            else
            {
                // 9X60 images are padded with 0xFF to whole pages; a bootstrap image is also
                // prefixed with 52 copies of NANDFlashpmecc, 208 bytes in all.
                int j = 0;
                byte[] buffer = null;
                uint page = NANDFlashpagesize;

                if (isBootstrap)
                {
                    byte[] section = new byte[] { (byte)(NANDFlashpmecc & 0xFFu), (byte)((NANDFlashpmecc >> 8) & 0xFFu), (byte)((NANDFlashpmecc >> 16) & 0xFFu), (byte)((NANDFlashpmecc >> 24) & 0xFFu) };

                    // E.g. a 10000-byte file: 9936 body bytes plus 208 gives 10144, rounded up to
                    // 2048-byte pages gives 10240.
                    uint size = Splitsize((uint)src.Length - structsize + (uint)(52 * section.Length), page);
                    buffer = Enumerable.Repeat((byte)0xff, (int)size).ToArray();

                    for (j = 0; j < 52 * section.Length; j += section.Length)
                    {
                        Array.Copy(section, 0, buffer, j, section.Length);
                    }
                    // j is 208 after the loop, so the body starts right after the prefix.
                    Array.Copy(src, structsize, buffer, j, src.Length - structsize);
                }
                else
                {
                    // Non-bootstrap 9X60 data keeps its header and is only padded, e.g. 3000 bytes
                    // become 4096.
                    buffer = Enumerable.Repeat((byte)0xff, Splitsize(src.Length, (int)page)).ToArray();
                    Array.Copy(src, 0, buffer, 0, src.Length);
                }
                result = buffer;
            }
            return result;
        }

        /// <summary>
        /// Same conversion for a caller-chosen chip, usable without a connected device; for 9X60 it
        /// first sets the NAND fields to a 0x2000 write size, 0x800 pages, 0x10000 pages and
        /// 0x20000 blocks, overwriting values read from an applet. Chip_None returns null.
        /// </summary>
        public static byte[] Convertwritedata(ATMELChipType chiptype, byte[] src, bool isBootstrap)
        {
            uint structsize = (uint)Marshal.SizeOf(typeof(BinHead));
            byte[] result = null;

            switch (chiptype)
            {
                case ATMELChipType.Chip_9260:
                    if (isBootstrap)
                    {
                        byte[] body = new byte[src.Length - structsize];
                        Array.Copy(src, structsize, body, 0, body.Length);
                        result = body;
                    }
                    else
                    {
                        result = src;
                    }
                    break;
                case ATMELChipType.Chip_9X60:
                    NANDFlashWriteSize = 0x2000;
                    NANDFlashpagesize = 0x800;
                    NANDFlashpagecount = 0x10000;
                    NANDFlashblocksize = 0x20000;

                    int j = 0;
                    byte[] buffer = null;
                    uint page = NANDFlashpagesize;

                    if (isBootstrap)
                    {
                        byte[] section = new byte[] { (byte)(NANDFlashpmecc & 0xFFu), (byte)((NANDFlashpmecc >> 8) & 0xFFu), (byte)((NANDFlashpmecc >> 16) & 0xFFu), (byte)((NANDFlashpmecc >> 24) & 0xFFu) };

                        uint size = Splitsize((uint)src.Length - structsize + (uint)(52 * section.Length), page);
                        buffer = Enumerable.Repeat((byte)0xff, (int)size).ToArray();

                        for (j = 0; j < 52 * section.Length; j += section.Length)
                        {
                            Array.Copy(section, 0, buffer, j, section.Length);
                        }
                        Array.Copy(src, structsize, buffer, j, src.Length - structsize);
                    }
                    else
                    {
                        buffer = Enumerable.Repeat((byte)0xff, Splitsize(src.Length, (int)page)).ToArray();
                        Array.Copy(src, 0, buffer, 0, src.Length);
                    }
                    result = buffer;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Erases every block covered by the converted image, then writes it chunk by chunk;
        /// failures are shown but do not stop the loop, except a 9260 erase failure, which gives
        /// no block size to move on by and returns false.
        /// </summary>
        static bool download_File2Flash(byte[] array)
        {
            uint flashaddr, datasize, erasesize = 0, writesize;
            uint i = 0;
            // The header at the start of each image supplies the flash address, and an address of
            // 0 marks a bootstrap image.
            BinHead head = (BinHead)ConvertFunction.ByteArrayToStructure(array, typeof(BinHead), 0);

            flashaddr = head.flashaddr;
            datasize = head.size + (uint)Marshal.SizeOf(typeof(BinHead));

            byte[] buffer = Convertwritedata(array, flashaddr == 0);
            // The programmed length is that of the converted buffer, replacing the header-based
            // size, since conversion strips or pads bytes.
            datasize = (uint)buffer.Length;

            Console.WriteLine("Type:{0}, Flash Addr:0x{1:X8}, Total Size:{2}", head.type, head.flashaddr, datasize);

            //Erase Flash
            Console.WriteLine("+Erase Flash:");
            // erasesize comes from each erase call and is used as the step; a 9260 failure returns
            // 0, which would not advance i, so the image stops there.
            for (i = flashaddr; i < (flashaddr + datasize); i += erasesize)
            {
                if (!Erase_Flash(i, out erasesize))
                {

                    Console.WriteLine(" Addr:0x{0:X8}, Erase Fail...", i);

                    string show_text = string.Format("Addr:0x{0:X8}, Erase Fail...", i);
                    MessageBox.Show(show_text, Resources.MSG_ERROR, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    if (erasesize == 0)
                    {
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine(" Addr:0x{0:X8}, flash block size={1}", i, erasesize);
                }
                Debug.Assert((i % erasesize) == 0);
            }
            Console.WriteLine("-Erase Flash.");

            //Write Flash
            Console.WriteLine("+Write Flash:");
            // Each chunk is at most the last erase size and the bytes left; Write_Flash may shrink
            // writesize further, and the loop advances by the shrunk value.
            for (i = 0; i < datasize; i += writesize)
            {
                writesize = Math.Min(erasesize, datasize - i);

                if (!Write_Flash(flashaddr + i, buffer, i, ref writesize))
                {
                    Console.WriteLine(" Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}, Write Fail...",
                        flashaddr + i, i, writesize);

                    string show_text = string.Format("Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}, Write Fail...",
                        flashaddr + i, i, writesize);
                    MessageBox.Show(show_text, Resources.MSG_ERROR, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                {
                    Console.WriteLine(" Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}",
                        flashaddr + i, i, writesize);
                }
            }
            Console.WriteLine("-Write Flash.");

            return true;
        }

        /// <summary>
        /// Leaves the port check entirely to SAMBADLL.
        /// </summary>
        public static bool IsAtmelDevice(string portName, string portInfo)
        {
            return SAMBADLL.IsAtmelDevice(portName, portInfo);
        }

        /// <summary>
        /// True only while a 9260 is identified; false after release or for a 9X60.
        /// </summary>
        public static bool CanRunCodeFromRam()
        {
            return chipType == ATMELChipType.Chip_9260;
        }

        /// <summary>
        /// Loads one applet file into device memory at a chip-specific address, sets samBin_addr,
        /// writes its parameter words, runs it and reads its results. It returns false only for an
        /// unknown samBin value; a missing file makes File.ReadAllBytes throw instead.
        /// </summary>
        static bool ATMEL_DownloadSamBin(ATMELSamBin samBin, out uint diskSize)
        {
            uint read_i = 0;
            diskSize = 0;
            string binFileName;

            switch (samBin)
            {
                case ATMELSamBin.SamBin_Lowlevelinit:
                    binFileName = lowlevelinit_bin;
                    // 9260 setup applets load at 0x200000 and the burn applet at 0x20000000, while
                    // every 9X60 applet loads at 0x300000 on top of the previous one.
                    samBin_addr = chipType == ATMELChipType.Chip_9260 ? 0x20_0000U : 0x30_0000U;
                    break;
                case ATMELSamBin.SamBin_Extram:
                    binFileName = extram_bin;
                    samBin_addr = chipType == ATMELChipType.Chip_9260 ? 0x20_0000U : 0x30_0000U;
                    break;
                case ATMELSamBin.SamBin_Burn:
                    binFileName = burn_bin;
                    samBin_addr = chipType == ATMELChipType.Chip_9260 ? 0x2000_0000U : 0x30_0000U;
                    break;
                default:
                    return false;
            }

            byte[] data = File.ReadAllBytes(samBin_path + binFileName);
            dll.Write_Data(samBin_addr, data, data.Length);

            // 9260 parameters: zero at base+4 and base+12, 4 at base+16, then per-applet words
            // from base+20; the burn applet adds none.
            if (chipType == ATMELChipType.Chip_9260)
            {
                dll.Write_UInt(0, samBin_addr + 4 * 1);
                dll.Write_UInt(0, samBin_addr + 4 * 3);
                dll.Write_UInt(4, samBin_addr + 4 * 4);

                switch (samBin)
                {
                    case ATMELSamBin.SamBin_Lowlevelinit:
                        dll.Write_UInt(0, samBin_addr + 4 * 5);
                        dll.Write_UInt(0, samBin_addr + 4 * 6);
                        dll.Write_UInt(0, samBin_addr + 4 * 7);
                        break;
                    case ATMELSamBin.SamBin_Extram:
                        dll.Write_UInt(1, samBin_addr + 4 * 5);
                        dll.Write_UInt(0, samBin_addr + 4 * 6);
                        dll.Write_UInt(16, samBin_addr + 4 * 7);
                        dll.Write_UInt(0, samBin_addr + 4 * 8);
                        break;
                    case ATMELSamBin.SamBin_Burn:
                        break;
                }

                dll.GoToAddress(samBin_addr);

                read_i = dll.Read_UInt(samBin_addr + 4 * 1);
                read_i = dll.Read_UInt(samBin_addr + 4 * 2);
                // On the 9260, diskSize is the word at base+12 after the applet has run.
                diskSize = dll.Read_UInt(samBin_addr + 4 * 3);
                read_i = dll.Read_UInt(samBin_addr + 4 * 4);
                read_i = dll.Read_UInt(samBin_addr + 4 * 5);
                read_i = dll.Read_UInt(samBin_addr + 4 * 6);

                // Dumps the words from base+4 to base+124 to the console as offset and value.
                for (uint i = 4; i < 128; i += 4)
                {
                    read_i = dll.Read_UInt(samBin_addr + i);
                    Console.WriteLine("{0:X}:{1}", i, read_i);
                }
            }
            else
            {
                // 9X60 parameters fill base+4 to base+128, all zero except the listed offsets; the
                // burn applet also receives NANDFlashpmecc at base+36.
                for (uint i = 4; i <= 128; i += 4)
                {
                    uint data_i = 0;
                    switch (samBin)
                    {
                        case ATMELSamBin.SamBin_Lowlevelinit:
                            if (i == 8)
                            {
                                data_i = 0xffffffff;
                            }
                            else if (i == 16)
                            {
                                data_i = 3;
                            }
                            else if (i == 24)
                            {
                                data_i = 1;
                            }
                            break;
                        case ATMELSamBin.SamBin_Extram:
                            if (i == 8)
                            {
                                data_i = 0xffffffff;
                            }
                            else if (i == 16)
                            {
                                data_i = 3;
                            }
                            else if (i == 24)
                            {
                                data_i = 1;
                            }
                            else if (i == 32)
                            {
                                data_i = 12;
                            }
                            break;
                        case ATMELSamBin.SamBin_Burn:
                            if (i == 8)
                            {
                                data_i = 0xffffffff;
                            }
                            else if (i == 16)
                            {
                                data_i = 3;
                            }
                            else if (i == 24)
                            {
                                data_i = 1;
                            }
                            else if (i == 28)
                            {
                                data_i = 1;
                            }
                            else if (i == 32)
                            {
                                data_i = 8;
                            }
                            else if (i == 36)
                            {
                                data_i = NANDFlashpmecc;
                            }
                            break;
                        default:
                            break;
                    }
                    dll.Write_UInt(data_i, samBin_addr + i);
                }

                dll.GoToAddress(samBin_addr);
                read_i = dll.Read_UInt(samBin_addr + 4 * 1);
                read_i = dll.Read_UInt(samBin_addr + 4 * 2);
                read_i = dll.Read_UInt(samBin_addr + 4 * 3);

                // The 9X60 applet reports write size, page size and page count at base+16 to
                // base+24 and pages per block at base+28; e.g. 0x800 times 0x10000 gives a
                // diskSize of 0x8000000, and 64 pages per block give 0x20000.
                NANDFlashWriteSize = dll.Read_UInt(samBin_addr + 4 * 4);
                NANDFlashpagesize = dll.Read_UInt(samBin_addr + 4 * 5);
                NANDFlashpagecount = dll.Read_UInt(samBin_addr + 4 * 6);
                diskSize = NANDFlashpagesize * NANDFlashpagecount;
                read_i = dll.Read_UInt(samBin_addr + 4 * 7);
                NANDFlashblocksize = NANDFlashpagesize * read_i;

                read_i = dll.Read_UInt(samBin_addr + 4 * 8);
                read_i = dll.Read_UInt(samBin_addr + 4 * 9);
                read_i = dll.Read_UInt(samBin_addr + 4 * 10);
                read_i = dll.Read_UInt(samBin_addr + 4 * 11);
            }

            return true;
        }

        /// <summary>
        /// Can be called repeatedly; it resets chipType, so CanRunCodeFromRam returns false
        /// afterwards.
        /// </summary>
        public static void ATMEL_release()
        {
            if (dll != null)
            {
                dll.Close();
                dll = null;
            }
            chipType = ATMELChipType.Chip_None;
        }

        /// <summary>
        /// GetChipID must run before any applet load, as it sets the file names and chipType that
        /// ATMEL_DownloadSamBin uses. Any failure closes the link through ATMEL_release and
        /// rethrows the original exception.
        /// </summary>
        public static void ATMEL_init(IPrinterConnection connection, string bin_path)
        {
            try
            {
                dll = new SAMBADLL();
                dll.Open(connection);

                if (GetChipID() == ATMELChipType.Chip_None)
                {
                    throw new Exception(Resources.MSG_CHIP_ID_ERROR);
                }

                samBin_path = bin_path + @"\";

                if (!ATMEL_DownloadSamBin(ATMELSamBin.SamBin_Lowlevelinit, out _))
                {
                    string show_text = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, lowlevelinit_bin);
                    throw new Exception(show_text);
                }
                if (!ATMEL_DownloadSamBin(ATMELSamBin.SamBin_Extram, out _))
                {
                    string show_text = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, extram_bin);
                    throw new Exception(show_text);
                }
            }
            catch
            {
                ATMEL_release();
                throw;
            }
        }

        /// <summary>
        /// Throws instead of returning false; this load sets samBin_addr to the burn applet, which
        /// Erase_Flash and Write_Flash rely on.
        /// </summary>
        public static void ATMEL_Download_burn_bin(out uint diskSize)
        {
            if (!ATMEL_DownloadSamBin(ATMELSamBin.SamBin_Burn, out diskSize))
            {
                string show_text = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, burn_bin);
                throw new Exception(show_text);
            }
        }

        /// <summary>
        /// Reloads the burn applet, then programs each queued image in order, stopping at the first
        /// that returns false. The queue is enumerated, not dequeued, so it is left unchanged.
        /// </summary>
        public static bool ATMEL_burn_bin(Queue<byte[]> queueBuffer, out uint diskSize)
        {
            ATMEL_Download_burn_bin(out diskSize);

            foreach (var array in queueBuffer)
            {
                // Entries exactly the size of BinCommand, 30 bytes, are skipped rather than
                // programmed.
                if (Marshal.SizeOf(typeof(BinCommand)) == array.Length)
                {
                    continue;
                }

                if (!download_File2Flash(array))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sends array from offset to its end to addr, where ATMEL_code_start can then jump.
        /// </summary>
        public static void ATMEL_download_code(byte[] array, int offset, uint addr)
        {
            dll.Write_Data(addr, array, offset, array.Length - offset);
        }

        public static void ATMEL_code_start(uint addr)
        {
            dll.GoToAddress(addr);
        }

        /// <summary>
        /// These helpers pass straight through to the link and return err_code, not a status taken
        /// from the transfer itself.
        /// </summary>
        public static int ATMEL_read_UInt32(uint addr, ref uint read_i)
        {
            read_i = dll.Read_UInt(addr);
            return err_code;
        }

        public static int ATMEL_read_data(uint addr, ref byte[] read_data, uint read_size)
        {
            dll.Read_Data(addr, read_data, (int)read_size);
            return err_code;
        }

        public static int ATMEL_write_int32(uint addr, uint write_i)
        {
            dll.Write_UInt(write_i, addr);
            return err_code;
        }

        public static int ATMEL_write_data(uint addr, byte[] write_data, uint write_size)
        {
            dll.Write_Data(addr, write_data, (int)write_size);
            return err_code;
        }
    }
}
