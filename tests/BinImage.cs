/*
 * Builds test images in memory and writes them to fixed temp-file names for the AnalyseAtmelBin
 * and conversion tests. Make fills the header fields in place, computes the body CRC, then the
 * header CRC over the finished first 60 bytes.
 */
using Atmel_Module;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Writes image files as the maker's packer lays them out: a 64-byte BinHead whose datacrc32
    /// covers the body and headcrc32 the first 60 header bytes, then the body.
    /// </summary>
    static class BinImage
    {
        /// <summary>
        /// Header offsets: 0 magic, 4 type, 5 subtype, 6 compress, 8 flashaddr, 20 body size, 24
        /// uncompressed size, 28 body CRC, 60 header CRC; all other bytes stay zero.
        /// </summary>
        public static byte[] Make(byte type, uint flashaddr, byte[] body, byte subtype = 0, byte compress = 0, uint uncompresssize = 0)
        {
            byte[] image = new byte[64 + body.Length];
            BitConverter.GetBytes(AnalyseAtmelBin.AXFF_MAGIC_NUMBER).CopyTo(image, 0);
            image[4] = type;
            image[5] = subtype;
            image[6] = compress;
            BitConverter.GetBytes(flashaddr).CopyTo(image, 8);
            BitConverter.GetBytes((uint)body.Length).CopyTo(image, 20);
            // Without compression the uncompressed size must equal the body size, a rule
            // CheckAtemlBin tests.
            BitConverter.GetBytes(compress == 0 ? (uint)body.Length : uncompresssize).CopyTo(image, 24);
            BitConverter.GetBytes(Crc(body, 0, body.Length)).CopyTo(image, 28);
            BitConverter.GetBytes(Crc(image, 0, 60)).CopyTo(image, 60);
            body.CopyTo(image, 64);
            return image;
        }

        public static int Crc(byte[] data, int offset, int count)
        {
            Ionic.Crc.CRC32 crc = new Ionic.Crc.CRC32();
            crc.SlurpBlock(data, offset, count);
            return crc.Crc32Result;
        }

        /// <summary>
        /// A fixed seed gives the same body on every run.
        /// </summary>
        public static byte[] Body(int length, int seed)
        {
            byte[] body = new byte[length];
            new Random(seed).NextBytes(body);
            return body;
        }

        /// <summary>
        /// Names are fixed, so tests that write the same name overwrite each other's file; the
        /// assembly attribute above stops tests from running in parallel and racing on it.
        /// </summary>
        public static string Write(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), "atmelbin-" + name);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
