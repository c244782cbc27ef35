/*
 * Converts fixed-layout records to and from raw bytes through a temporary unmanaged block,
 * converts fixed byte fields to and from UTF-8 strings, and reports the assembly version. Frame
 * relies on the record conversions for its payloads.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DataMan.Utility
{
    public static class ObjectByteArrayConverter
    {
        public static void ObjectToByteArray(object obj, ref byte[] buf)
        {
            int size = Marshal.SizeOf(obj);
            // A caller's buffer is reused when it is large enough, and any bytes past the record's
            // size keep their old values.
            if (buf == null || buf.Length < size) buf = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, buf, 0, size);
            }
            finally
            {
                // The unmanaged block is freed even when marshalling throws.
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static object ByteArrayToObject(byte[] buf, Type type)
        {
            int size = Marshal.SizeOf(type);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroing the block first means a short input leaves the trailing fields zero,
                // while a longer input is cut off at the record size.
                Marshal.Copy(new byte[size], 0, ptr, size);
                Marshal.Copy(buf, 0, ptr, Math.Min(size, buf.Length));
                return Marshal.PtrToStructure(ptr, type);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static string ByteArrayToString(byte[] buf)
        {
            // Text ends at the first zero byte, or spans the whole array if there is none: bytes
            // 'A', 'B', 0, 0 give "AB".
            int length = Array.IndexOf(buf, (byte)0);
            return Encoding.UTF8.GetString(buf, 0, length < 0 ? buf.Length : length);
        }

        public static byte[] StringToByte(string text)
        {
            // A null string gives an empty array.
            return Encoding.UTF8.GetBytes(text ?? "");
        }
    }

    public static class Control
    {
        public static string GetVersion()
        {
            return typeof(Control).Assembly.GetName().Version.ToString();
        }
    }
}
