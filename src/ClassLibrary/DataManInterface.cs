/*
 * Declares the COM callback interface a host implements to receive Event and Response as pointers
 * to EventParams or ResponseParams, along with two enumerations: command codes and PTZ memory
 * kinds.
 */
using System;
using System.Runtime.InteropServices;

namespace DataManInterface
{
    /// <summary>The host's callbacks: each receives an EventParams or ResponseParams pointer.</summary>
    [ComVisible(true)]
    [Guid("9E2D4B17-3C6A-4F58-A0B1-6D7E8F901234")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDataManInteropEvents
    {
        /// <summary>
        /// Fixed dispatch IDs let an IDispatch caller invoke each callback by number without
        /// looking up its name.
        /// </summary>
        [DispId(1)]
        void Event(IntPtr lpParams);

        [DispId(2)]
        void Response(IntPtr lpParams);
    }

    public enum _XNS_COMMAND : uint
    {
        XNS_CMD_HPTZ_MOVE = 1,
        XNS_CMD_HPTZ_ADD = 2,
        XNS_CMD_HPTZ_LIST = 3,
        XNS_CMD_HPTZ_DELETE = 4,
        XNS_CMD_HPTZ_DELETE_ALL = 5,
        XNS_CMD_POWER_RESTART = 6,
        XNS_CMD_GET_PTZ_POS_SPEED = 7,
        XNS_CMD_SET_PTZ_POS_SPEED = 8,
        XNS_CMD_MANUAL_REC_CONTROL = 9,
        XNS_CMD_GET_OVERLAP_TRACK_NUM = 10
    }

    public enum _XNS_HPTZ_TYPE
    {
        XNSE_PTZ_PRESET = 0,
        XNSE_PTZ_SWING = 1,
        XNSE_PTZ_TOUR = 2,
        XNSE_PTZ_AUTOPAN = 3,
        XNSE_PTZ_SCAN = 4,
        XNSE_PTZ_PATTERN = 5,
        XNSE_PTZ_AUTORUN = 6
    }
}
