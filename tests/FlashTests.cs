/*
 * Runs the static ATMEL_Control session against a SamBaBootDevice stub whose flash and memory are
 * read back afterwards. The session is static state shared by all tests here, so each test pairs
 * ATMEL_init with ATMEL_release in a finally block. xUnit runs the tests of one class one after
 * another.
 */
using Atmel_Module;
using Common_Method.Properties;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class FlashTests
    {
        static readonly string Applets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applets");
        const int FlashSize = 0x100000;

        /// <summary>
        /// Makes a stub with 1 MiB of flash; the third argument is 0x20000 for the 9X60 chip ID and
        /// 0x10000 otherwise.
        /// </summary>
        static SamBaBootDevice Device(uint chipId)
        {
            return new SamBaBootDevice(chipId, FlashSize, chipId == SamBaBootDevice.CHIP_ID_9X60 ? 0x20000u : 0x10000u);
        }

        [Theory]
        [InlineData(SamBaBootDevice.CHIP_ID_9260, ATMELChipType.Chip_9260)]
        [InlineData(SamBaBootDevice.CHIP_ID_9X60, ATMELChipType.Chip_9X60)]
        public void BurnFlashesEachConvertedImageAtItsAddress(uint chipId, ATMELChipType chip)
        {
            // The bootstrap body is 0x3000 bytes at address 0; the firmware is 0x14321 bytes at
            // 0x40000 and is handed to AnalyseAtmelBin first.
            byte[] bootstrap = BinImage.Make(AnalyseAtmelBin.TYPE_BOOTSTRAP, 0, BinImage.Body(0x3000, 8));
            byte[] firmware = BinImage.Make(AnalyseAtmelBin.TYPE_FIRMWARE, 0x40000, BinImage.Body(0x14321, 9));
            AnalyseAtmelBin analyse = new AnalyseAtmelBin(new[] { BinImage.Write("fw.bin", firmware), BinImage.Write("boot.bin", bootstrap) });
            Assert.True(analyse.IsAtmelBin());
            SamBaBootDevice device = Device(chipId);
            uint diskSize;
            try
            {
                ATMEL_Control.ATMEL_init(device, Applets);
                Assert.Equal(chip == ATMELChipType.Chip_9260, ATMEL_Control.CanRunCodeFromRam());
                Assert.True(ATMEL_Control.ATMEL_burn_bin(new Queue<byte[]>(analyse.AvailAbin.Select(a => a.data)), out diskSize));
            }
            finally
            {
                ATMEL_Control.ATMEL_release();
            }

            // Flash holds each image as converted for the chip, so the expected bytes come from
            // Convertwritedata, a static call that still works after release.
            byte[] boot = ATMEL_Control.Convertwritedata(chip, bootstrap, true);
            byte[] main = ATMEL_Control.Convertwritedata(chip, firmware, false);
            Assert.Equal((uint)FlashSize, diskSize);
            Assert.Equal(boot, device.Flash.Take(boot.Length));
            // Flash outside the two images must still read 0xFF.
            Assert.All(device.Flash.Skip(boot.Length).Take(0x40000 - boot.Length), b => Assert.Equal(0xFF, b));
            Assert.Equal(main, device.Flash.Skip(0x40000).Take(main.Length));
            Assert.All(device.Flash.Skip(0x40000 + main.Length), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void InitErrorsReleaseTheSession()
        {
            SamBaBootDevice silent = Device(SamBaBootDevice.CHIP_ID_9260);
            silent.Silent = true;
            // The cases are an unknown chip ID, a silent device, and the temp path used as an
            // applet folder without applets, which may fail with any message.
            Tuple<SamBaBootDevice, string, Type, string>[] failures =
            {
                Tuple.Create(Device(0x12345678), Applets, typeof(Exception), Resources.MSG_CHIP_ID_ERROR),
                Tuple.Create(silent, Applets, typeof(Exception), Resources.MSG_PORT_OPEN_FAIL),
                Tuple.Create(Device(SamBaBootDevice.CHIP_ID_9260), Path.GetTempPath(), typeof(FileNotFoundException), (string)null),
            };
            // Each case opens a good 9260 session and then makes ATMEL_init fail.
            // CanRunCodeFromRam turning false shows the failure released that session, so the loop
            // needs no ATMEL_release.
            foreach (var failure in failures)
            {
                ATMEL_Control.ATMEL_init(Device(SamBaBootDevice.CHIP_ID_9260), Applets);
                Assert.True(ATMEL_Control.CanRunCodeFromRam());

                Exception error = Assert.Throws(failure.Item3, () => ATMEL_Control.ATMEL_init(failure.Item1, failure.Item2));

                // A null expected message compares the message with itself, so only the type is
                // checked.
                Assert.Equal(failure.Item4 ?? error.Message, error.Message);
                Assert.False(ATMEL_Control.CanRunCodeFromRam());
            }
        }

        [Fact]
        public void RawMemoryAndCodeFromRamReachTheDevice()
        {
            SamBaBootDevice device = Device(SamBaBootDevice.CHIP_ID_9260);
            byte[] data = BinImage.Body(100, 10);
            byte[] code = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            uint word = 0;
            byte[] read = new byte[data.Length];
            byte[] readCode = new byte[14];
            try
            {
                ATMEL_Control.ATMEL_init(device, Applets);
                ATMEL_Control.ATMEL_write_int32(0x300000, 0x12345678);
                ATMEL_Control.ATMEL_read_UInt32(0x300000, ref word);
                ATMEL_Control.ATMEL_write_data(0x20100000, data, (uint)data.Length);
                ATMEL_Control.ATMEL_read_data(0x20100000, ref read, (uint)read.Length);
                // The second argument skips that many bytes: of 16 bytes, the 14 valued 3 to 16
                // land at 0x20200000, which is why readCode holds 14 bytes.
                ATMEL_Control.ATMEL_download_code(code, 2, 0x20200000);
                ATMEL_Control.ATMEL_code_start(0x20200000);
                ATMEL_Control.ATMEL_read_data(0x20200000, ref readCode, 14);
            }
            finally
            {
                ATMEL_Control.ATMEL_release();
            }

            Assert.Equal(0x12345678u, word);
            Assert.Equal(data, read);
            Assert.Equal(code.Skip(2), readCode);
            Assert.Equal(0x20200000u, device.LastGoAddress);
        }

        [Fact]
        public void IsAtmelDeviceChecksTheInfoOfAPortThatIsNotCom()
        {
            // With a port name other than COM, the device info decides: VID 03EB with PID 6124
            // matches, and PID 6125 does not.
            Assert.True(ATMEL_Control.IsAtmelDevice("USB001", @"USB\VID_03EB&PID_6124\5&1A2B"));
            Assert.False(ATMEL_Control.IsAtmelDevice("USB001", @"USB\VID_03EB&PID_6125\5&1A2B"));
        }
    }
}
