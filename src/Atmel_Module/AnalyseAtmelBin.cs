/*
 * Validates, orders and packages firmware image files that each begin with a fixed-layout BinHead
 * header. CheckAtemlBin reads a whole file and accepts it only when three checks pass: the
 * header's magic and type, a CRC-32 of the header, and a second CRC-32 of the bytes after it.
 * FindAtmelBin instead scans one large file in 128 KiB steps for such images. An instance holds a
 * list of file names, and IsAtmelBin must run first: it fills the invalid-name list and the
 * accepted list, which is sorted by flash address with a generated command entry at index 0.
 * IsOverlay and GetAtmelBinArray then read that accepted list, while UnzipAtmelBin expands a
 * compressed image into an uncompressed one with a rewritten header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Atmel_Module
{
    public class AnalyseAtmelBin
    {
        // bintype
        public const uint BlockSize = 128 * 1024;

        /// <summary>
        /// IsAtmelHead accepts either of these two values in the header's magic field and rejects
        /// any other.
        /// </summary>
        public const uint AXFF_MAGIC_NUMBER = 0x00465841;
        public const uint BXFF_MAGIC_NUMBER = 0x00465842;

        /// <summary>
        /// IsAtmelHead accepts types TYPE_BOOTSTRAP through TYPE_FIRMWARE and TYPE_FONT; TYPE_NOUSE
        /// and TYPE_TOTAL fail its check.
        /// </summary>
        public const byte TYPE_NOUSE = 0;
        public const byte TYPE_BOOTSTRAP = 1;
        public const byte TYPE_BOOT = 2;
        public const byte TYPE_FIRMWARE = 3;
        public const byte TYPE_FONT = 4;
        public const byte TYPE_TOTAL = 5;

        /// <summary>
        /// Non-font images must carry SUBTYPE_MASTER or SUBTYPE_BACKUP; SUBTYPE_SPECIAL matters
        /// only for fonts, which IsAtmelBin can drop on request.
        /// </summary>
        public const byte SUBTYPE_MASTER = 0;
        public const byte SUBTYPE_BACKUP = 1;
        public const byte SUBTYPE_SPECIAL = 0xFF;

        public const byte ARCH_NONE = 0;
        public const byte ARCH_9260 = 0xFF;
        public const byte ARCH_9x60 = 0xFE;

        public const UInt32 ERROR_ADDRESS = 0xFFFFFFFF;

        /// <summary>
        /// File names given to the constructor; IsAtmelBin checks them in this order.
        /// </summary>
        private string[] _listBinFile;

        /// <summary>
        /// Names that failed the checks or were skipped as special fonts; it stays null when every
        /// file passes, and IsAtmelBin's result tests exactly that.
        /// </summary>
        private string[] _listInvalidNames;

        /// <summary>
        /// Null until IsAtmelBin runs; then it holds the command entry at index 0 followed by the
        /// accepted images in ascending flash address.
        /// </summary>
        private AtmelBin[] _listAvailAbin;

        /// <summary>
        /// Picks which command entry IsAtmelBin builds: the BinCommand header form when false, a
        /// text line when true.
        /// </summary>
        private bool isRunabin;

        public string[] InvalidFileNames
        {
            get
            {
                return _listInvalidNames;
            }
        }

        public AtmelBin[] AvailAbin
        {
            get
            {
                return _listAvailAbin;
            }
        }

        /// <summary>
        /// Text copied into BinCommand.command ahead of the count and size fields.
        /// </summary>
        private string _downloadCommand = "\u001BArg\u001B\u001Bdownload\r\n\u001B$DN";
        /// <summary>
        /// In the runabin form this is followed by a space, the decimal total size and a newline.
        /// </summary>
        private string _runbinCommand = "\u001BArg\u001B\u001Brunabin";

        #region Constructor/Destructor
        public AnalyseAtmelBin(string[] listFile)
        {
            _listBinFile = listFile;
            _listInvalidNames = null;
            _listAvailAbin = null;
            isRunabin = false;
        }

        public AnalyseAtmelBin(string[] listFile, bool isRunabin)
        {
            _listBinFile = listFile;
            _listInvalidNames = null;
            _listAvailAbin = null;
            this.isRunabin = isRunabin;
        }

        /// <summary>
        /// Dispose only sets the three array references to null, and the finalizer does no more
        /// than call it.
        /// </summary>
        ~AnalyseAtmelBin()
        {
            Dispose();
        }
        #endregion

        public void Dispose()
        {
            _listBinFile = null;
            _listInvalidNames = null;
            _listAvailAbin = null;
        }

        /// <summary>
        /// Rounds size up to the next multiple of splitSize: 130000 with 131072 gives 131072, and
        /// 131073 gives 262144. splitSize must not be zero.
        /// </summary>
        private static int Splitsize(int size, int splitSize)
        {
            return (size + splitSize - 1) / splitSize * splitSize;
        }

        private static uint Splitsize(uint size, uint splitSize)
        {
            return (size + splitSize - 1) / splitSize * splitSize;
        }

        private static Encoding encode = Encoding.ASCII;

        /// <summary>
        /// One shared CRC-32 engine keeps running state, so each check resets it before feeding
        /// bytes.
        /// </summary>
        private static Ionic.Crc.CRC32 _crc32 = new Ionic.Crc.CRC32();

        /// <summary>
        /// Font headers skip the subtype test because the type condition is ANDed with TYPE_FONT !=
        /// type. An uncompressed image must have size equal to uncompresssize. Last, the header is
        /// marshalled back to bytes, and the CRC-32 of all but its last four bytes must equal
        /// headcrc32.
        /// </summary>
        private static bool IsAtmelHead(BinHead binhead)
        {
            bool result = true;

            if ((AXFF_MAGIC_NUMBER != binhead.magic && BXFF_MAGIC_NUMBER != binhead.magic) ||
                (0 == binhead.compress && binhead.size != binhead.uncompresssize))
            {
                result = false;
            }
            else if ((TYPE_FONT != binhead.type) && ((TYPE_BOOTSTRAP > binhead.type || binhead.type > TYPE_FIRMWARE) ||
                (SUBTYPE_MASTER != binhead.subtype && SUBTYPE_BACKUP != binhead.subtype)))
            {
                result = false;
            }
            else
            {
                byte[] temp =
                    new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(BinHead))];
                Common_Method.ConvertFunction.StructureToByteArray(binhead, ref temp);

                _crc32.Reset();
                _crc32.SlurpBlock(temp, 0, temp.Count() - 4);

                if ((int)binhead.headcrc32 != _crc32.Crc32Result)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// The CRC-32 covers everything from offset to the end of src, so any bytes after the
        /// image's data take part in the comparison with datacrc32.
        /// </summary>
        private static bool IsAtmelAvailData(BinHead binhead, byte[] src, uint offset)
        {
            if (null == src)
                return false;

            _crc32.Reset();
            _crc32.SlurpBlock(src, (int)offset, (int)(src.Count() - offset));
            return (int)binhead.datacrc32 == _crc32.Crc32Result;
        }

        /// <summary>
        /// 將AtmelBin依flashaddr由小到大排列
        /// 注意!! 除了指令以外的Atmel.bin其flashaddr都不會有相同的
        /// </summary>
        /// <param name="atmelbinList"></param>
        /// <param name="atmelbin"></param>
        private void AddAtmelbintoList(List<AtmelBin> atmelbinList, AtmelBin atmelbin, bool appendfirst)
        {
            // Inserts before the first entry whose flashaddr is greater or equal: with entries at
            // 0x1000 and 0x3000, a new 0x2000 goes to index 1. appendfirst skips the search and
            // inserts at index 0.
            int index = 0;
            if (!appendfirst)
            {
                int count = atmelbinList.Count();
                for (index = 0; index < count; ++index)
                {
                    if (atmelbinList[index].binhead.flashaddr >= atmelbin.binhead.flashaddr)
                        break;
                }
            }
            atmelbinList.Insert(index, atmelbin);
        }

        /// <summary>
        /// 檢查是否為正確的Atmel.bin
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>Atmel.bin 會是Atmel.bin的Header 其他則為null</returns>
        public static byte[] CheckAtemlBin(string filename)
        {
            byte[] temp = null;
            // Returns the whole file, header plus data, when valid; a file shorter than the
            // header, a failed check or any exception while reading gives null.
            uint binheadsize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(
                                typeof(BinHead));
            try
            {
                temp = File.ReadAllBytes(filename);
                if (temp.Length >= binheadsize)
                {
                    BinHead binhead = (BinHead)Common_Method.ConvertFunction.ByteArrayToStructure(temp,
                            typeof(BinHead), 0);
                    if (!IsAtmelHead(binhead) || !IsAtmelAvailData(binhead, temp, binheadsize))
                    {
                        temp = null;
                    }
                }
                else
                {
                    temp = null;
                }
            }
            catch
            {
                temp = null;
            }

            return temp;
        }

        /// <summary>
        /// 解壓縮Atmel.bin
        /// 解壓縮演算法為DeflateStream
        /// 備注：需讓input的long小於Int32.Max
        /// </summary>
        /// <param name="binhead"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        public static byte[] UnzipAtmelBin(BinHead binhead, byte[] src)
        {
            // Only compress == 1 is expanded, and any other value returns src itself. The output
            // buffer holds the header followed by uncompresssize bytes.
            if (1 == binhead.compress)
            {
                int offset = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BinHead));
                byte[] output = new byte[binhead.uncompresssize + offset];

                // The deflate data starts two bytes after the header, so those two bytes are
                // skipped.
                Stream strmInputStream = new MemoryStream(src, offset + 2, src.Length - offset - 2);
                // leaveOpen is true, so the memory stream is closed on its own below.
                System.IO.Compression.DeflateStream StrmZipStream = new System.IO.Compression.DeflateStream(
                                                            strmInputStream,
                                                            System.IO.Compression.CompressionMode.Decompress,
                                                            true);
                // One read may return less than asked, so reads go on until the output is full
                // or the data ends.
                int read = offset;
                int count;
                do
                {
                    count = StrmZipStream.Read(output, read, output.Length - read);
                    read += count;
                } while (count > 0 && read < output.Length);
                // Output bytes left unfilled because the data ended early stay zero.
                StrmZipStream.Close();
                strmInputStream.Close();

                // The header copied over the output's first bytes now describes an uncompressed
                // image of uncompresssize bytes.
                binhead.size = binhead.uncompresssize;
                binhead.compress = 0;
                byte[] head = new byte[offset];
                Common_Method.ConvertFunction.StructureToByteArray(binhead, ref head);
                Array.Copy(head, output, offset);

                return output;
            }
            return src;
        }

        /// <summary>
        /// 找相符的Atmel.bin
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static AtmelBinInfo[] FindAtmelBin(string filename)
        {
            // Returns one entry per image found, holding its file offset and header, or null when
            // none is found.
            List<AtmelBinInfo> listResult = new List<AtmelBinInfo>();
            byte[] temp = null;
            BinHead binhead;
            UInt32 lengthOfFile = 0;
            UInt32 address = 0;
            UInt32 counter = 0;
            UInt32 binheadsize = (UInt32)System.Runtime.InteropServices.Marshal.SizeOf(
                                 typeof(BinHead));

            FileStream file = null;
            try
            {
                file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 2048, false);
                lengthOfFile = (UInt32)file.Length;
                // At each step a header is read at address. A valid header with a matching data
                // CRC moves address past the image, rounded up to BlockSize; anything else moves
                // one block. An image needing 200000 bytes with its header advances 262144.
                while (address < lengthOfFile)
                {
                    temp = new byte[binheadsize];
                    file.Seek(address, SeekOrigin.Begin);
                    file.Read(temp, 0, (int)binheadsize);

                    binhead = (BinHead)Common_Method.ConvertFunction.ByteArrayToStructure(temp,
                            typeof(BinHead), 0);

                    if (IsAtmelHead(binhead))
                    {
                        temp = new byte[binheadsize + binhead.size];
                        file.Seek(address, SeekOrigin.Begin);
                        // Header and data are read again together because IsAtmelAvailData checks
                        // from binheadsize to the end of the buffer.
                        file.Read(temp, 0, (int)(binheadsize + binhead.size));
                        if (IsAtmelAvailData(binhead, temp, binheadsize))
                        {
                            // 加入Listresult
                            AtmelBinInfo info;
                            info.address = address;
                            info.binhead = binhead;
                            listResult.Add(info);

                            address += Splitsize((binheadsize + binhead.size), BlockSize);
                            counter++;
                        }
                        else
                        {
                            address += BlockSize;
                        }
                    }
                    else
                    {
                        address += BlockSize;
                    }
                }
            }
            catch
            {
                // Any read or parse error ends the scan, and images already found are still
                // returned.
                temp = null;
            }
            finally
            {
                if (file != null)
                    file.Close();
            }

            if (counter == 0)
            {
                return null;
            }
            return listResult.ToArray();
        }

        /// <summary>
        /// 檢查是否為正確的Atmel Bin並把結果存於listInvalidNames and listAvailAbin
        /// </summary>
        public bool IsAtmelBin()
        {
            return IsAtmelBin(false);
        }

        /// <summary>
        /// 檢查是否為正確的Atmel Bin並把結果存於listInvalidNames and listAvailAbin
        /// </summary>
        public bool IsAtmelBin(bool skipSpecialFontFile)
        {
            // Resets the invalid list, sorts the valid files into a new list and then adds the
            // command entry at index 0; the result is true only when no name went to the invalid
            // list.
            List<AtmelBin> listAbin = new List<AtmelBin>();
            AtmelBin atmelbin;

            int invalidcounter = 0;
            int validcounter = 0;
            UInt32 AvailAbinSize = 0;

            byte[] temp = null;
            _listInvalidNames = null;
            foreach (string strFiles in _listBinFile)
            {
                temp = CheckAtemlBin(strFiles);
                if (temp == null)
                {
                    ++invalidcounter;
                    Array.Resize(ref _listInvalidNames, invalidcounter);
                    _listInvalidNames[invalidcounter - 1] = strFiles;
                }
                else
                {
                    if (skipSpecialFontFile)
                    {
                        // Such a file passed every check yet is still reported as invalid and left
                        // out of the count and the size.
                        BinHead binhead = (BinHead)Common_Method.ConvertFunction.ByteArrayToStructure(temp,
                                typeof(BinHead), 0);
                        if (TYPE_FONT == binhead.type && SUBTYPE_SPECIAL == binhead.subtype)
                        {
                            ++invalidcounter;
                            Array.Resize(ref _listInvalidNames, invalidcounter);
                            _listInvalidNames[invalidcounter - 1] = strFiles;
                            continue;
                        }
                    }

                    ++validcounter;
                    // The size total counts header and data bytes of each accepted file as read
                    // from disk.
                    AvailAbinSize += (uint)temp.Count();
                    atmelbin = new AtmelBin();
                    atmelbin.filename = strFiles;
                    atmelbin.data = temp;
                    atmelbin.binhead =
                        (BinHead)Common_Method.ConvertFunction.ByteArrayToStructure(temp,
                                                                    typeof(BinHead), 0);
                    AddAtmelbintoList(listAbin, atmelbin, false);
                }
            }

            if (!isRunabin)
            {
                // The BinCommand fields are filled as ASCII text, with the count as two hex digits
                // and the total size as eight. Three files of 0x2A000 bytes together give "03" and
                // "0002A000".
                int length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BinHead));
                temp = new byte[length];
                BinCommand binCommand = (BinCommand)Common_Method.ConvertFunction.ByteArrayToStructure(temp,
                        typeof(BinCommand), 0);
                encode.GetBytes(_downloadCommand, 0, _downloadCommand.Length, binCommand.command, 0);
                string strdata = validcounter.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
                encode.GetBytes(strdata, 0, strdata.Length, binCommand.count, 0);
                strdata = AvailAbinSize.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
                encode.GetBytes(strdata, 0, strdata.Length, binCommand.size, 0);

                temp = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(BinCommand))];
                Common_Method.ConvertFunction.StructureToByteArray(binCommand, ref temp);
            }
            else
            {
                // Here the size is decimal, so the same total gives " 172032" after the command
                // text.
                string runbin = _runbinCommand + " " + AvailAbinSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine;
                temp = encode.GetBytes(runbin);
            }

            // The command entry has no header set and is named "Command"; IsOverlay and
            // GetAtmelBinArray start at index 1 to pass over it.
            atmelbin = new AtmelBin();
            atmelbin.filename = "Command";
            atmelbin.data = temp;

            AddAtmelbintoList(listAbin, atmelbin, true);
            _listAvailAbin = listAbin.ToArray();

            return (null == _listInvalidNames);
        }

        /// <summary>
        /// 用於判斷AvailAbin的bin有無Overlay
        /// 使用前建議先使用過IsAtmelBin()
        /// </summary>
        /// <returns></returns>
        public bool IsOverlay()
        {
            // Needs the sorted list from IsAtmelBin; with only the command entry and at most one
            // image there is nothing to compare.
            UInt32 endaddr = 0;
            UInt32 startaddr = 0;
            int index;

            int count = _listAvailAbin.Count();
            if (count <= 2)
            {
                return false;
            }

            index = 1; // index = 0 is command.elf
            endaddr = _listAvailAbin[index].binhead.flashaddr
                     + _listAvailAbin[index].binhead.size;
            // Each image's end, flashaddr plus size, is compared with the next start: 0x1000 with
            // size 0x200 ends at 0x1200, so a next image starting at 0x1200 or below returns true.
            for (index = 2; index < count; ++index)
            {
                startaddr = _listAvailAbin[index].binhead.flashaddr;
                if (endaddr >= startaddr)
                    return true;
                endaddr = _listAvailAbin[index].binhead.flashaddr
                         + _listAvailAbin[index].binhead.size;
            }
            return false;
        }

        public byte[] GetAtmelBinArray(BinType type, out string filename)
        {
            filename = "";
            // Returns the data, header included, and the filename of the first image in address
            // order whose type matches; otherwise it returns null with an empty filename.
            int count = _listAvailAbin.Count();
            for (int i = 1; i < count; ++i) // index = 0 is command.elf
            {
                if ((byte)type == _listAvailAbin[i].binhead.type)
                {
                    filename = _listAvailAbin[i].filename;
                    return _listAvailAbin[i].data;
                }
            }
            return null;
        }
    }
}
