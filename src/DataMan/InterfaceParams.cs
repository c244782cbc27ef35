/*
 * Sequential-layout records for events, responses and lists that cross a native boundary. Numbers
 * sit inline in declaration order, and everything of variable size travels as a pointer.
 */
using System;
using System.Runtime.InteropServices;
using DataMan.Enumerations;

namespace DataMan.InterfaceParams
{
    [StructLayout(LayoutKind.Sequential)]
    public struct EventParams
    {
        public int _serverGroupID;
        public EventCode _eventCode;
        /// <summary>
        /// LPWStr marshals this field as a pointer to null-terminated UTF-16 text, not as inline
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string _desc;
        public int _tzone;
        public byte _dst;
        public IntPtr _data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ResponseParams
    {
        public int _serverGroupID;
        public ushort _seq;
        public ResponseCode _responseCode;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string _desc;
        public int _tzone;
        public byte _dst;
        public IntPtr _data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectList
    {
        public int _count;
        public IntPtr _objs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LogList
    {
        public int _count;
        public IntPtr _logs;
    }
}
