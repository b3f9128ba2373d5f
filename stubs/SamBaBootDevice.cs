// Stand-in for an AT91SAM9260 or SAM9X60 board in SAM-BA boot mode, used by the example and the
// tests in place of the connection that the library's caller hands in. It takes the commands that
// SAMBADLL sends and answers from its own sparse RAM; an applet run with G acts on its parameter
// words as the chip's applets do, on a flash array of its own (NAND for the 9X60, else NOR).
using BarcodePrinter_API.Comm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs
{
    public class SamBaBootDevice : IPrinterConnection
    {
        public const uint CHIP_ID_9260 = 0x019803A2;
        public const uint CHIP_ID_9X60 = 0x819B35A2;
        const uint CHIP_ID_ADDRESS = 0xFFFFF240;
        const uint NAND_BUFFER_OFFSET = 0xAB60;

        readonly bool isNand;
        readonly uint blockSize;
        readonly uint pageSize;
        readonly uint writeSize;
        readonly Dictionary<uint, byte> ram = new Dictionary<uint, byte>();
        readonly Queue<byte> replies = new Queue<byte>();
        readonly List<byte> command = new List<byte>();
        uint dataAddress;
        int dataLeft;

        /// <summary>
        /// Flash content, 0xFF where erased.
        /// </summary>
        public byte[] Flash { get; private set; }

        /// <summary>
        /// The address of the last G command.
        /// </summary>
        public uint LastGoAddress { get; private set; }

        /// <summary>
        /// A silent device does not answer N#, as a port without a board in boot mode.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// pageSize and writeSize are the NAND geometry that the 9X60 applet reports; blockSize is the
        /// erase unit of either flash.
        /// </summary>
        public SamBaBootDevice(uint chipId, int flashSize, uint blockSize, uint pageSize = 0x800, uint writeSize = 0x2000)
        {
            isNand = chipId == CHIP_ID_9X60;
            this.blockSize = blockSize;
            this.pageSize = pageSize;
            this.writeSize = writeSize;
            Flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
            WriteWord(CHIP_ID_ADDRESS, chipId);
        }

        public void Write(byte[] data)
        {
            Write(data, 0, data.Length);
        }

        public void Write(byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                Take(data[i]);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            for (; read < count && replies.Count > 0; read++)
            {
                buffer[offset + read] = replies.Dequeue();
            }
            return read;
        }

        uint ReadWord(uint addr)
        {
            return BitConverter.ToUInt32(new[] { ReadByte(addr), ReadByte(addr + 1), ReadByte(addr + 2), ReadByte(addr + 3) }, 0);
        }

        byte ReadByte(uint addr)
        {
            byte value;
            return ram.TryGetValue(addr, out value) ? value : (byte)0;
        }

        void WriteWord(uint addr, uint value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            for (uint i = 0; i < 4; i++)
            {
                ram[addr + i] = bytes[i];
            }
        }

        /// <summary>
        /// Bytes after S's header are data; a command starts with its letter and ends with '#'.
        /// </summary>
        void Take(byte value)
        {
            if (dataLeft > 0)
            {
                ram[dataAddress++] = value;
                dataLeft--;
                return;
            }
            command.Add(value);
            if (value == '#')
            {
                Run(Encoding.ASCII.GetString(command.ToArray()));
                command.Clear();
            }
        }

        void Run(string text)
        {
            if (text[0] == 'N')
            {
                if (!Silent)
                {
                    replies.Enqueue(0x0A);
                    replies.Enqueue(0x0D);
                }
                return;
            }
            string[] args = text.Substring(1, text.Length - 2).Split(',');
            uint addr = Convert.ToUInt32(args[0], 16);
            switch (text[0])
            {
                case 'W':
                    WriteWord(addr, Convert.ToUInt32(args[1], 16));
                    break;
                case 'w':
                    foreach (byte b in BitConverter.GetBytes(ReadWord(addr)))
                    {
                        replies.Enqueue(b);
                    }
                    break;
                case 'S':
                    dataAddress = addr;
                    dataLeft = Convert.ToInt32(args[1], 16);
                    break;
                case 'R':
                    for (uint i = 0; i < Convert.ToUInt32(args[1], 16); i++)
                    {
                        replies.Enqueue(ReadByte(addr + i));
                    }
                    break;
                case 'G':
                    LastGoAddress = addr;
                    if (isNand)
                    {
                        RunNandApplet(addr);
                    }
                    else
                    {
                        RunNorApplet(addr);
                    }
                    break;
            }
        }

        uint Word(uint appletAddr, uint index)
        {
            return ReadWord(appletAddr + 4 * index);
        }

        /// <summary>
        /// Word 1: 0 init, 0x31 erase pages, 0x33 write pages; a failure answers 0 in word 3.
        /// </summary>
        void RunNandApplet(uint addr)
        {
            uint page = Word(addr, 3);
            uint pages = Word(addr, 4);
            bool inFlash = (ulong)(page + pages) * pageSize <= (ulong)Flash.Length;
            switch (Word(addr, 1))
            {
                case 0:
                    WriteWord(addr + 4 * 4, writeSize);
                    WriteWord(addr + 4 * 5, pageSize);
                    WriteWord(addr + 4 * 6, (uint)Flash.Length / pageSize);
                    WriteWord(addr + 4 * 7, blockSize / pageSize);
                    break;
                case 0x31:
                    if (inFlash)
                    {
                        Erase(page * pageSize, pages * pageSize);
                    }
                    WriteWord(addr + 4 * 3, inFlash ? pages : 0);
                    break;
                case 0x33:
                    if (inFlash)
                    {
                        Program(page * pageSize, addr + NAND_BUFFER_OFFSET, pages * pageSize);
                    }
                    WriteWord(addr + 4 * 3, inFlash ? pages : 0);
                    break;
            }
        }

        /// <summary>
        /// Word 1: 0 init, 8 erase the block at word 3, 2 write word 4 bytes from RAM at word 3 to
        /// flash at word 5; a failure answers 0 in word 3.
        /// </summary>
        void RunNorApplet(uint addr)
        {
            switch (Word(addr, 1))
            {
                case 0:
                    WriteWord(addr + 4 * 3, (uint)Flash.Length);
                    break;
                case 8:
                    uint block = Word(addr, 3) / blockSize * blockSize;
                    bool inFlash = (ulong)block + blockSize <= (ulong)Flash.Length;
                    if (inFlash)
                    {
                        Erase(block, blockSize);
                    }
                    WriteWord(addr + 4 * 3, inFlash ? blockSize : 0);
                    break;
                case 2:
                    uint size = Word(addr, 4);
                    uint flashAddr = Word(addr, 5);
                    inFlash = (ulong)flashAddr + size <= (ulong)Flash.Length;
                    if (inFlash)
                    {
                        Program(flashAddr, Word(addr, 3), size);
                    }
                    WriteWord(addr + 4 * 3, inFlash ? size : 0);
                    break;
            }
        }

        void Erase(uint flashAddr, uint size)
        {
            for (uint i = 0; i < size; i++)
            {
                Flash[flashAddr + i] = 0xFF;
            }
        }

        /// <summary>
        /// Programming only clears bits, as on real flash, so an unerased area keeps its zeros.
        /// </summary>
        void Program(uint flashAddr, uint source, uint size)
        {
            for (uint i = 0; i < size; i++)
            {
                Flash[flashAddr + i] &= ReadByte(source + i);
            }
        }
    }
}
