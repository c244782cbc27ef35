/*
 * Holds the fixed-size records exchanged with devices, which ObjectByteArrayConverter copies byte
 * for byte when they are packed into or read from frame payloads. Sequential layout keeps fields
 * in declaration order, with a base class's fields first. Each ByValArray inlines exactly
 * SizeConst elements, so each sequential record has a fixed size. Text fields are fixed byte
 * arrays that are read up to their first zero byte.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DataMan.Structs
{
    /// <summary>
    /// 20 bytes of numbers and then a 32-byte name make 52 bytes, and the subclasses below start
    /// with these same bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_BASE_UNIT
    {
        public uint uid;
        public int type;
        public int sub_type;
        public uint parent_p_uid;
        public int status;
        /// <summary>
        /// Each array starts at its SizeConst length, which is the length the marshaller lays out
        /// inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] name = new byte[32];
    }

    /// <summary>
    /// Adds no fields, so it marshals to the same 52 bytes as its base, as VNP_DISK_INFO does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_NVR : VNP_BASE_UNIT
    {
    }

    /// <summary>
    /// The 52 base bytes plus a 16-byte oid make 68.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_CAMERA : VNP_BASE_UNIT
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] oid = new byte[16];
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_DISK_INFO : VNP_BASE_UNIT
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_RES_LOGIN
    {
        public uint uid;
        public int mode;
    }

    /// <summary>
    /// With default alignment, the one-byte daylight is followed by 3 padding bytes, so time sits
    /// at offset 8 and the record takes 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_RES_TIMEZONE_INFO
    {
        public int timezone;
        public byte daylight;
        public uint time;
    }

    // What a device answers about one object: the object's uid and a value (a state, an index, a request code).
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_RESULT
    {
        public uint uid;
        public int value;
    }

    /// <summary>
    /// 4 + 4 + 32 = 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_HPTZ
    {
        public int m_nType;
        public uint m_nIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] m_sName = new byte[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_PTZ_POS
    {
        public uint uid;
        public int pan;
        public int tilt;
        public int zoom;
        public int speed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_MANUAL_REC_CONTROL
    {
        public uint uid;
        public int status;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_OVERLAP_TRACK
    {
        public int m_tStart;
        public int m_tEnd;
        public int m_nTrackNum;
    }

    /// <summary>
    /// Six 4-byte fields make 24 bytes, so a run of these records splits every 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_TIMELINE
    {
        public uint rec_id;
        public int recodr_id;
        public int recodr_iv_type;
        public int record_type;
        public int time_start;
        public int time_end;
    }

    /// <summary>
    /// Unlike the records around it, this class has no StructLayout and holds a managed string and
    /// a list, so it collects results in memory instead of matching a byte layout.
    /// </summary>
    public class VNP_RESULT_TIME
    {
        public uint uid;
        public string Object_name;
        public List<VNP_TIMELINE> timeline = new List<VNP_TIMELINE>();
    }

    /// <summary>
    /// 16 + 32 + 4 = 52 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class EX_VNP_RESULT_TIME
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Object_ID = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Object_name = new byte[32];
        public uint count;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_IV_RULE_INFO
    {
        public uint uid;
        public int rule_count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] name = new byte[32];
    }

    // Head of an image reply; the image's bytes follow it.
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_IMAGE
    {
        /// <summary>
        /// Four 4-byte fields make 16 bytes before the image bytes start.
        /// </summary>
        public uint uid;
        public int width;
        public int height;
        public int size;
    }

    /// <summary>
    /// A 4-byte uid plus six inline ints make 28 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_EXTERNAL_CONTROL_INFO
    {
        public uint uid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public int[] value = new int[6];
    }

    /// <summary>
    /// 98 bytes of text fields and then two ushorts make 102 bytes. NIW_DATAPACKET_IPINSTALLER has
    /// the same field sizes in the same order, so either record reads the other's bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_DEVICE_AUTOSCAN_EVENT
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] device_name = new byte[32];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] model_name = new byte[32];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ip_addr = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] mac_addr = new byte[18];
        public ushort port;
        public ushort http_port;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class NIW_DATAPACKET_IPINSTALLER
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] chName = new byte[32];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] chModel = new byte[32];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] chIPAddress = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] chMacAddress = new byte[18];
        public ushort ushDevicePort;
        public ushort ushHttpPort;
    }

    /// <summary>
    /// Four 4-byte fields make 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MediaItem
    {
        public int tileID;
        public int audio;
        public uint timestamp;
        public int size;
    }

    /// <summary>
    /// This record and the two after it are each a single 4-byte uid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VNP_RECORD
    {
        public uint uid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class FileTransfer
    {
        public uint uid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VNP_LOG_ITEM
    {
        public uint uid;
    }
}
