using System;
using System.Runtime.InteropServices;

namespace Atmel_Module
{
    /// <summary>
    /// Values are in the same order as the numbers in BinHead.type, so members must not be
    /// reordered.
    /// </summary>
    public enum BinType : byte
    {
        [System.ComponentModel.Description("No Use")]
        NoUse,
        [System.ComponentModel.Description("Boot Strap")]
        BootStrap,
        [System.ComponentModel.Description("Boot")]
        Boot,
        [System.ComponentModel.Description("Firmware")]
        Firmware,
        [System.ComponentModel.Description("Font")]
        Font
    }

    /// <summary>
    /// Firmware Binary Header
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BinHead
    {
        /// <summary>
        /// 幻数: 表明该段数据是Bin文件
        /// </summary>
        public uint magic;

        /// <summary>
        /// Bin Type
        /// 0: no use
        /// 1: Bootstrap 
        /// 2: Boot
        /// 3: Main Firmware
        /// 4: Font Library
        /// </summary>
        public byte type;

        /// <summary>
        /// bin类型编号(预留)
        /// </summary>
        public byte subtype;

        /// <summary>
        /// 标识数据是否压缩, 若非0, 值代表压缩算法
        /// </summary>
        public byte compress;

        /// <summary>
        /// 平台架构标识
        /// </summary>
        public byte arch;

        /// <summary>
        /// bin 烧录到Flash中的偏移量
        /// </summary>
        public uint flashaddr;  //bin file offset to download;

        /// <summary>
        /// NAND Flash Block 备份
        /// 
        /// FlashbackupAddr=0: 需要备份，但备份区未写入
        /// FlashbackupAddr!=0: 表示FlaskNAND备份区的位置
        /// </summary>
        public uint flashbackupaddr;

        /// <summary>
        /// 执行地址
        /// </summary>
        public uint memoryaddr; //bin memory address to run;

        /// <summary>
        /// 数据块大小
        /// </summary>
        public uint size;   //bin body size = filesize - sizeof(binhead)
        /// <summary>
        /// Packed with no padding, so Marshal.SizeOf gives the exact header length removed from
        /// bootstrap images; changing fields changes that length.
        /// </summary>
        public uint uncompresssize; //uncompresssize = uncompress data size

        /// <summary>
        /// 数据块的CRC32
        /// </summary>
        public uint datacrc32;

        /// <summary>
        /// 年月日, 经Creator.exe制作而成, 生成日期(BCD编码)
        /// </summary>
        public ushort year; //if filled by package maker(creator.exe), encode BCD

        /// <summary>
        /// 月
        /// </summary>
        public byte month;

        /// <summary>
        /// 日
        /// </summary>
        public byte day;

        /// <summary>
        /// 供应商ID
        /// </summary>
        public ushort companyid;
        /// <summary>
        /// Product ID, stored next to the vendor ID.
        /// </summary>
        public ushort productid;

        /// <summary>
        /// 固件版本
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] version;

        /// <summary>
        /// 包头部分的CRC32
        /// </summary>
        public uint headcrc32;
    };

    /// <summary>
    /// This struct holds managed references, so it is not meant for byte-level marshalling like
    /// BinHead.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AtmelBin
    {
        public string filename;
        public byte[] data;
        public BinHead binhead;
    }
    /// <summary>
    /// Its marshalled size, 30 bytes, is how ATMEL_burn_bin tells command entries apart from images
    /// in the queue.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BinCommand
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] command;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] size;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AtmelBinInfo
    {
        public uint address;
        public BinHead binhead;
    }
}
