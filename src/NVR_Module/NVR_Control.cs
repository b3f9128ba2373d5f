/*
 * Declares the area kinds, each with a display description, and a plain record of one area's
 * address, size, serial, CRC32 and its bad and correct flags.
 */
using System.ComponentModel;

namespace NVR_Module
{
    public enum AreaType
    {
        [Description("Forever Area")]
        Forever,
        [Description("NVR Area")]
        NVR,
        [Description("Default Area")]
        Default,
        [Description("User Area")]
        User,
        [Description("Sensor Area")]
        Sensor
    }

    public struct NVRInfo
    {
        public AreaType type;
        public uint address;
        public uint size;
        public bool isbad;
        public uint serial;
        public uint CRC32;
        public bool iscorrect;
    }
}
