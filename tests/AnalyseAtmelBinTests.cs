/*
 * Tests AnalyseAtmelBin against image files that BinImage writes to the temp folder. They cover
 * how IsAtmelBin validates images, orders them and builds the leading command entry, and which
 * header fields CheckAtemlBin accepts. They also cover overlap detection, lookup by type, zlib
 * unpacking and scanning a flash dump. Tests that use IsOverlay, AvailAbin or GetAtmelBinArray
 * call IsAtmelBin first.
 */
using Atmel_Module;
using Common_Method;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class AnalyseAtmelBinTests
    {
        /// <summary>
        /// Images of 3064, 5064 and 764 bytes: a 64-byte header plus a seeded random body, at flash
        /// addresses 0, 0x40000 and 0x100000.
        /// </summary>
        static readonly byte[] Bootstrap = BinImage.Make(AnalyseAtmelBin.TYPE_BOOTSTRAP, 0, BinImage.Body(3000, 1));
        static readonly byte[] Firmware = BinImage.Make(AnalyseAtmelBin.TYPE_FIRMWARE, 0x40000, BinImage.Body(5000, 2));
        static readonly byte[] Font = BinImage.Make(AnalyseAtmelBin.TYPE_FONT, 0x100000, BinImage.Body(700, 3));

        [Fact]
        public void IsAtmelBinOrdersImagesBehindTheDownloadCommand()
        {
            // Files are passed font first, so the check below proves the result is reordered to
            // bootstrap, firmware, font rather than kept in argument order.
            string[] files = { BinImage.Write("font.bin", Font), BinImage.Write("boot.bin", Bootstrap), BinImage.Write("fw.bin", Firmware) };
            AnalyseAtmelBin analyse = new AnalyseAtmelBin(files);

            Assert.True(analyse.IsAtmelBin());
            Assert.Null(analyse.InvalidFileNames);
            Assert.Equal(new[] { "Command", files[1], files[2], files[0] }, analyse.AvailAbin.Select(a => a.filename));
            Assert.Equal(Bootstrap, analyse.AvailAbin[1].data);
            int total = Bootstrap.Length + Firmware.Length + Font.Length;
            // The download command ends in '03' and the total image length as eight hex digits:
            // 3064 + 5064 + 764 = 8892, written 000022BC.
            string expected = "\u001BArg\u001B\u001Bdownload\r\n\u001B$DN" + "03" + total.ToString("X8");
            Assert.Equal(expected, Encoding.ASCII.GetString(analyse.AvailAbin[0].data));
        }

        [Fact]
        public void IsAtmelBinRejectsBadAndEmptyFilesAndSkipsSpecialFonts()
        {
            byte[] bad = (byte[])Firmware.Clone();
            // Byte 100 lies in the body, so the data CRC fails while the header CRC still holds.
            bad[100] ^= 0x55;
            byte[] special = BinImage.Make(AnalyseAtmelBin.TYPE_FONT, 0x100000, BinImage.Body(700, 3), AnalyseAtmelBin.SUBTYPE_SPECIAL);
            string[] files = { BinImage.Write("boot.bin", Bootstrap), BinImage.Write("bad.bin", bad), BinImage.Write("empty.bin", new byte[0]), BinImage.Write("special.bin", special) };

            AnalyseAtmelBin analyse = new AnalyseAtmelBin(files);
            // With true, the special font is rejected along with the corrupt and empty files; with
            // false below, it is accepted and AvailAbin holds the command plus that one image.
            Assert.False(analyse.IsAtmelBin(true));
            Assert.Equal(new[] { files[1], files[2], files[3] }, analyse.InvalidFileNames);
            Assert.Equal(new[] { "Command", files[0] }, analyse.AvailAbin.Select(a => a.filename));

            analyse = new AnalyseAtmelBin(new[] { files[3] });
            Assert.True(analyse.IsAtmelBin(false));
            Assert.Equal(2, analyse.AvailAbin.Length);
        }

        [Fact]
        public void IsAtmelBinForRunabinGivesTheRunCommandWithTheDecimalSize()
        {
            // The second argument selects the runabin command, which gives the size in decimal and
            // ends with Environment.NewLine instead of the download command's \r\n.
            AnalyseAtmelBin analyse = new AnalyseAtmelBin(new[] { BinImage.Write("fw.bin", Firmware) }, true);

            Assert.True(analyse.IsAtmelBin());
            Assert.Equal("\u001BArg\u001B\u001Brunabin " + Firmware.Length + Environment.NewLine, Encoding.ASCII.GetString(analyse.AvailAbin[0].data));
        }

        [Theory]
        [InlineData(0, AnalyseAtmelBin.BXFF_MAGIC_NUMBER, true)] // the second magic number
        [InlineData(0, 0x12345678u, false)]     // unknown magic
        [InlineData(24, 1u, false)]             // size differs from uncompresssize
        [InlineData(4, 0u, false)]              // type no use
        [InlineData(4, 2u, true)]               // boot
        [InlineData(5, 2u, false)]              // subtype neither master nor backup
        [InlineData(5, 1u, true)]               // backup
        public void CheckAtemlBinFollowsTheHeaderRules(int offset, uint value, bool valid)
        {
            byte[] image = (byte[])Firmware.Clone();
            byte[] field = BitConverter.GetBytes(value);
            // Fields at offsets 4 to 7 are single bytes, so one byte is copied there and four
            // elsewhere; offset 0 is the magic number, 24 the uncompressed size.
            Array.Copy(field, 0, image, offset, offset >= 4 && offset < 8 ? 1 : 4);
            // Recomputing the header CRC leaves the changed field as the only thing that can make
            // a case fail.
            BitConverter.GetBytes(BinImage.Crc(image, 0, 60)).CopyTo(image, 60);

            byte[] result = AnalyseAtmelBin.CheckAtemlBin(BinImage.Write("rule.bin", image));

            Assert.Equal(valid ? image : null, result);
        }

        [Fact]
        public void CheckAtemlBinGivesNullForAMissingFileOrABadHeaderCrc()
        {
            byte[] image = (byte[])Firmware.Clone();
            image[60] ^= 1;

            Assert.Null(AnalyseAtmelBin.CheckAtemlBin(BinImage.Write("headcrc.bin", image)));
            // A missing file also gives null, not an exception.
            Assert.Null(AnalyseAtmelBin.CheckAtemlBin(Path.Combine(Path.GetTempPath(), "no-such-image.bin")));
        }

        [Fact]
        public void IsOverlayFindsImagesThatMeetOrOverlap()
        {
            // first ends at 0x100 counting only its body, or 0x140 counting its header, so meeting
            // starts exactly at its end or inside it; either must count as overlap.
            byte[] first = BinImage.Make(AnalyseAtmelBin.TYPE_BOOTSTRAP, 0, BinImage.Body(0x100, 4));
            byte[] meeting = BinImage.Make(AnalyseAtmelBin.TYPE_FIRMWARE, 0x100, BinImage.Body(0x10, 5));
            AnalyseAtmelBin apart = new AnalyseAtmelBin(new[] { BinImage.Write("boot.bin", Bootstrap), BinImage.Write("fw.bin", Firmware), BinImage.Write("font.bin", Font) });
            AnalyseAtmelBin overlay = new AnalyseAtmelBin(new[] { BinImage.Write("first.bin", first), BinImage.Write("meeting.bin", meeting) });
            apart.IsAtmelBin();
            overlay.IsAtmelBin();

            Assert.False(apart.IsOverlay());
            Assert.True(overlay.IsOverlay());
        }

        [Fact]
        public void GetAtmelBinArrayGivesTheImageOfThatType()
        {
            string fw = BinImage.Write("fw.bin", Firmware);
            AnalyseAtmelBin analyse = new AnalyseAtmelBin(new[] { BinImage.Write("boot.bin", Bootstrap), fw });
            analyse.IsAtmelBin();

            Assert.Equal(Firmware, analyse.GetAtmelBinArray(BinType.Firmware, out string name));
            Assert.Equal(fw, name);
            Assert.Null(analyse.GetAtmelBinArray(BinType.Font, out name));
            Assert.Equal("", name);
        }

        [Fact]
        public void UnzipAtmelBinUnpacksAZlibBody()
        {
            byte[] plain = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("firmware text ", 200)));
            MemoryStream packed = new MemoryStream();
            // DeflateStream writes raw deflate, so the two-byte zlib header is written by hand;
            // leaveOpen keeps packed readable after the deflate stream is disposed and flushed.
            packed.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress, true))
            {
                deflate.Write(plain, 0, plain.Length);
            }
            byte[] image = BinImage.Make(AnalyseAtmelBin.TYPE_FIRMWARE, 0x40000, packed.ToArray(), 0, 1, (uint)plain.Length);
            BinHead head = (BinHead)ConvertFunction.ByteArrayToStructure(image, typeof(BinHead), 0);

            byte[] result = AnalyseAtmelBin.UnzipAtmelBin(head, image);

            BinHead unpacked = (BinHead)ConvertFunction.ByteArrayToStructure(result, typeof(BinHead), 0);
            // The unpacked image is a fresh header with size and uncompresssize both set to the
            // plain length and compress cleared, followed by the plain body.
            Assert.Equal(plain, result.Skip(64));
            Assert.Equal((uint)plain.Length, unpacked.size);
            Assert.Equal((uint)plain.Length, unpacked.uncompresssize);
            Assert.Equal(0, unpacked.compress);
            head = (BinHead)ConvertFunction.ByteArrayToStructure(Firmware, typeof(BinHead), 0);
            // An uncompressed image comes back as the same array, not a copy.
            Assert.Same(Firmware, AnalyseAtmelBin.UnzipAtmelBin(head, Firmware));
        }

        [Fact]
        public void FindAtmelBinFindsImagesAtBlockBoundaries()
        {
            // An erased 512 KiB dump with images at the start and at 0x40000; each hit reports the
            // offset where it was found, which here equals its header's flashaddr.
            byte[] dump = Enumerable.Repeat((byte)0xFF, 0x80000).ToArray();
            Bootstrap.CopyTo(dump, 0);
            Firmware.CopyTo(dump, 0x40000);

            AtmelBinInfo[] found = AnalyseAtmelBin.FindAtmelBin(BinImage.Write("dump.bin", dump));

            Assert.Equal(new uint[] { 0, 0x40000 }, found.Select(f => f.address));
            Assert.Equal(new uint[] { 0, 0x40000 }, found.Select(f => f.binhead.flashaddr));
            // A dump with no valid header gives null rather than an empty array.
            Assert.Null(AnalyseAtmelBin.FindAtmelBin(BinImage.Write("blank.bin", new byte[0x40000])));
        }
    }
}
