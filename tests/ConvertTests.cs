/*
 * Tests ATMEL_Control.Convertwritedata, which prepares an image for each chip, and
 * ConvertFunction's structure and hex-string conversions, including the inputs they reject with
 * ArgumentException.
 */
using Atmel_Module;
using Common_Method;
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        static readonly byte[] Body = BinImage.Body(3000, 7);

        [Fact]
        public void ConvertwritedataPreparesImagesPerChip()
        {
            byte[] bootstrap = BinImage.Make(AnalyseAtmelBin.TYPE_BOOTSTRAP, 0, Body);
            byte[] firmware = BinImage.Make(AnalyseAtmelBin.TYPE_FIRMWARE, 0x40000, Body);

            // For the 9260 a bootstrap loses its 64-byte header, and firmware comes back as the
            // same array.
            Assert.Equal(Body, ATMEL_Control.Convertwritedata(ATMELChipType.Chip_9260, bootstrap, true));
            Assert.Same(firmware, ATMEL_Control.Convertwritedata(ATMELChipType.Chip_9260, firmware, false));

            // For the 9X60 a bootstrap becomes one 0x1000-byte block: 52 copies of that word (208
            // bytes), then the 3000-byte body, then 0xFF up to 4096.
            byte[] nand = ATMEL_Control.Convertwritedata(ATMELChipType.Chip_9X60, bootstrap, true);
            Assert.Equal(0x1000, nand.Length);
            for (int i = 0; i < 52; i++)
            {
                Assert.Equal(0xc0902405u, BitConverter.ToUInt32(nand, 4 * i));
            }
            Assert.Equal(Body, nand.Skip(208).Take(Body.Length));
            Assert.All(nand.Skip(208 + Body.Length), b => Assert.Equal(0xFF, b));

            // Firmware keeps its header and is padded with 0xFF from 3064 bytes to 0x1000.
            nand = ATMEL_Control.Convertwritedata(ATMELChipType.Chip_9X60, firmware, false);
            Assert.Equal(0x1000, nand.Length);
            Assert.Equal(firmware, nand.Take(firmware.Length));
            Assert.All(nand.Skip(firmware.Length), b => Assert.Equal(0xFF, b));

            // No chip type gives null.
            Assert.Null(ATMEL_Control.Convertwritedata(ATMELChipType.Chip_None, firmware, false));
        }

        [Fact]
        public void StructureSurvivesTheRoundTripThroughBytes()
        {
            byte[] image = BinImage.Make(AnalyseAtmelBin.TYPE_FONT, 0x123456, Body, 1);
            BinHead head = (BinHead)ConvertFunction.ByteArrayToStructure(image, typeof(BinHead), 0);
            byte[] bytes = new byte[64];

            // The target buffer is passed by ref and sized to the 64-byte header.
            ConvertFunction.StructureToByteArray(head, ref bytes);

            Assert.Equal(0x123456u, head.flashaddr);
            // Matching the first 64 image bytes shows that field order and widths agree with
            // BinImage.Make.
            Assert.Equal(image.Take(64), bytes);
        }

        [Fact]
        public void DigitToHexWritesFixedWidths()
        {
            // uint values get eight hex digits, ushort values four, and true adds a 0x prefix.
            Assert.Equal("0000001A", ConvertFunction.DigitToHex(0x1Au));
            Assert.Equal("001A", ConvertFunction.DigitToHex((ushort)0x1A));
            Assert.Equal("0x0000001A", ConvertFunction.DigitToHex(0x1Au, true));
            Assert.Equal("0x001A", ConvertFunction.DigitToHex((ushort)0x1A, true));
            // A string of decimal digits is taken as characters, so '1' and '2' become their ASCII
            // codes 31 and 32; '1A' is refused because A is not a digit.
            Assert.Equal("3132", ConvertFunction.DigitToHex("12"));
            Assert.Throws<ArgumentException>(() => ConvertFunction.DigitToHex("1A"));
        }

        [Fact]
        public void PrintableTextConvertsToHexAndBack()
        {
            // Each character becomes two uppercase hex digits; decoding accepts lowercase.
            Assert.Equal("41207E", ConvertFunction.Char0x20To0x7FToHex("A ~"));
            Assert.Equal("A ~", ConvertFunction.HexToChar0x20To0x7F("41207e"));
            Assert.Throws<ArgumentException>(() => ConvertFunction.Char0x20To0x7FToHex("A\n"));
            // Decoding rejects non-hex digits, an odd length and codes below 0x20.
            Assert.Throws<ArgumentException>(() => ConvertFunction.HexToChar0x20To0x7F("4G"));
            Assert.Throws<ArgumentException>(() => ConvertFunction.HexToChar0x20To0x7F("414"));
            Assert.Throws<ArgumentException>(() => ConvertFunction.HexToChar0x20To0x7F("411F"));
        }

        [Fact]
        public void HexStringConvertsToBytes()
        {
            // Mixed case decodes, and an odd number of digits throws.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, ConvertFunction.ConvertHexStringToByteArray("0AfF"));
            // The count limits how many input bytes are read: only '0' and 'A' are used, giving
            // 0x0A.
            Assert.Equal(new byte[] { 0x0A }, ConvertFunction.ConvertHexStringToByteArray(new byte[] { 0x30, 0x41, 0x46 }, 2));
            Assert.Throws<ArgumentException>(() => ConvertFunction.ConvertHexStringToByteArray("0AF"));
        }
    }
}
