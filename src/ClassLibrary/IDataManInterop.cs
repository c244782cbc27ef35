/*
 * Declares the dual COM interface that an unmanaged host calls through either a vtable or
 * IDispatch. It offers read-only properties, getters that copy data out through out parameters,
 * and methods that take a server group or tile ID and send a request. Arrays cross as C-style
 * arrays, and SizeParamIndex names the separate int parameter that holds each array's length.
 */
using System;
using System.Runtime.InteropServices;
using DataMan.EventArgs;

namespace DataManInterop
{
    [ComVisible(true)]
    [Guid("5B0F3C2E-8D41-4A7B-9E0C-2F6A1D3B7C45")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDataManInterop
    {
        string Version { get; }
        ushort Sequence { get; }

        /// <summary>
        /// Both object getters hand the object back as a byte array, which the caller must read
        /// with the matching struct layout.
        /// </summary>
        void GetObject(int serverGroupID, uint objectID, out byte[] objStruct);
        void GetObjectSubInfo(int serverGroupID, uint objectID, byte type, byte subType, out byte[] objStruct);
        /// <summary>
        /// SizeParamIndex = 3 points at the out size parameter, so the marshaler copies exactly
        /// size bytes of mediaBuf back to the caller. GetNextAudioFrame has the same shape.
        /// </summary>
        void GetNextVideoFrame(int tileID, out int timezone, out byte daylight, out int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out byte[] mediaBuf);
        void GetNextAudioFrame(int tileID, out int timezone, out byte daylight, out int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out byte[] mediaBuf);
        void GetTimezoneInfo(int serverGroupID, uint objectID, out int timezone, out byte daylight);
        /// <summary>
        /// In a type library exported from this interface, overloaded names such as GetTimezoneInfo
        /// and RequestMediaOpen get numeric suffixes, so IDispatch callers may see them under
        /// decorated names.
        /// </summary>
        void GetTimezoneInfo(int tileID, out int timezone, out byte daylight);
        void GetServerTime(int serverGroupID, out uint time);

        /// <summary>
        /// clientMode and allowReconnect are plain integers here, unlike the enum types
        /// DataMan.Connect takes, so any conversion happens in the implementing class.
        /// </summary>
        void Connect(int serverGroupID, string address, int controlPort, string userID, string password, byte clientMode, int allowReconnect);
        void Disconnect(int serverGroupID);
        void RequestObjectList(int serverGroupID, ushort seq);

        /// <summary>
        /// RequestMediaOpen and its numbered variants differ in whether they carry profile,
        /// track_id and pause; only RequestMediaOpen4 has all three. Each returns an int status.
        /// </summary>
        int RequestMediaOpen(int tileID, int serverGroupID, uint cameraID, int mediaType, int startTime, int endTime, int recordingIndex, bool listen, ushort seq);
        int RequestMediaOpen(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, bool listen, ushort seq);
        int RequestMediaOpen2(int tileID, int serverGroupID, uint cameraID, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, ushort seq);
        int RequestMediaOpen3(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, ushort seq);
        int RequestMediaOpen4(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, int pause, ushort seq);
        int RequestMediaClose(int tileID, ushort seq);
        /// <summary>
        /// RequestMediaControl2 is the same call with trackID added.
        /// </summary>
        void RequestMediaControl(int tileID, byte seekType, int seekTime, int recordingIndex, sbyte playbackSpeed, uint syncRequired);
        void RequestMediaControl2(int tileID, byte seekType, int seekTime, int recordingIndex, sbyte playbackSpeed, uint syncRequired, int trackID);

        void RequestSearchAuthority(int serverGroupID, uint serverID, bool state, ushort seq);
        /// <summary>
        /// size (index 1) gives the number of cameraIDs and size2 (index 6) the number of timezone
        /// bytes. Both must equal the actual array lengths, because the marshaler copies only that
        /// many elements.
        /// </summary>
        void RequestDaySearch(int serverGroupID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] timezone, ushort seq);
        void RequestTimeSearch(int serverGroupID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] timezone, ushort seq);
        void RequestTimeSearch2(int serverGroupID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] timezone, int trackID, ushort seq);
        /// <summary>
        /// The extra eventType parameter moves size2 to index 7 in both event searches, so their
        /// SizeParamIndex differs from the day and time searches.
        /// </summary>
        void RequestEventSearch(int serverGroupID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] cameraIDs, int mediaType, int eventType, int startTime, int endTime, int size2, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] byte[] timezone, ushort seq);
        void RequestEventSearch2(int serverGroupID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] cameraIDs, int mediaType, int eventType, int startTime, int endTime, int size2, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] byte[] timezone, int trackID, ushort seq);

        void PTZMenuControl(int serverGroupID, uint cameraID, byte direction);
        void PTZControl(int serverGroupID, uint cameraID, byte direction, int speed);
        void PowerPTZ(int serverGroupID, uint cameraID, int x, int y, uint zoom);
        void PowerPTZ_Zoom1x(int serverGroupID, uint cameraID);
        void PowerPTZ_AreaZoom(int serverGroupID, uint cameraID, int x1, int y1, int x2, int y2, int tw, int th, int fw, int fh);
        void PowerPTZ_AreaZoomABS(int serverGroupID, uint camera, int pan, int tilt, int zoom, int reserved);
        void Preset(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq);
        void AutoPan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq);
        void Scan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq);
        void Pattern(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq);
        void AutoRun(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq);
        void RequestSetPTZPos(int serverGroupID, uint cameraID, int mode, int pan, int tilt, int zoom, int flip, int ceiling, ushort seq);
        void RequestGetPTZPos(int serverGroupID, uint cameraID, ushort seq);

        void RequestAlarmOutControl(int serverGroupID, uint alarmOutID, bool state, ushort seq);
        void RequestGetIVRule(int serverGroupID, uint cameraID, ushort seq);
        void RequestGetPanorama(int serverGroupID, uint cameraID, int targetType, ushort seq);
        void RequestGetPtzImage(int serverGroupID, uint cameraID, int targetType, ushort seq);
        void RequestGetPtzImageStop(int serverGroupID, uint cameraID, int targetType, ushort seq);
        /// <summary>
        /// name is a char array whose length is given by size at index 5; it is not a string.
        /// </summary>
        void RequestExternalControl(int serverGroupID, uint cameraID, UInt16 type, UInt16 status, UInt16 index, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] char[] name, ushort seq);
        void RequestGetExternalControlInfo(int serverGroupID, uint cameraID, ushort seq);
        void RequestGetTimeZoneInformation(int serverGroupID);
        void RequestAutoScan(int nScanDuration);
        /// <summary>
        /// This is a generic command channel: xnsCmd is a uint, the same underlying type as
        /// _XNS_COMMAND, and buf is size bytes (index 3) marshaled as unsigned one-byte elements.
        /// </summary>
        void Request(int serverGroupID, uint cameraID, uint xnsCmd, int size, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 3)] byte[] buf, ushort seq);

        void Talk(int serverGroupID, uint cameraID, bool state, ushort seq);
        /// <summary>
        /// size at index 2 gives the length of mediaBuf.
        /// </summary>
        void SendAudioFrame(int serverGroupID, uint cameraID, int size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] mediaBuf);
        void RequestGetSetupAuth(int serverGroupID);
        void RequestGetABSSetupAuth(int serverGroupID);
        void RequestRetSetupAuth(int serverGroupID);

        /// <summary>
        /// OnEvent and OnResponse have the same signature as DataMan.DeviceEventSink, so they can
        /// be attached directly to DataMan's Event and Response.
        /// </summary>
        void OnEvent(int serverGroupID, uint serverID, DeviceEventArgs e);
        void OnResponse(int serverGroupID, uint serverID, DeviceEventArgs e);
    }
}
