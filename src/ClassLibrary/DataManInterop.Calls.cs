/*
 * Exposes DataMan to unmanaged callers as a COM class that forwards calls to one DataMan instance
 * and raises its results as COM events. The constructor creates that DataMan and subscribes
 * OnEvent and OnResponse from the other partial, so device results flow back out through Event and
 * Response. Most methods pass their arguments through unchanged. Some convert between COM-friendly
 * forms and DataMan types, such as serializing objects to byte arrays, turning integer flags into
 * enums, or filling in default profile, track and pause values. Request decodes a command number
 * and a raw byte buffer into specific DataMan calls.
 */
using System;
using System.Runtime.InteropServices;

using DataManInterface;
using DataMan.Structs;
using DataMan.InterfaceParams;
using DataMan.Utility;

using DataMan.Enumerations;
namespace DataManInterop
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDataManInteropEvents))]
    [Guid("A77C0541-7320-496B-81C6-45E744ABA1C4")]
    public partial class DataManInterop : IDataManInterop
    {
        /*******************************************
         * Interface 호출 함수
         * 단순 브릿지 역할을 함
         * 외부(unmanaged code)에서 요청한 정보를 실제 데이터 처리 모듈(DataMan)로 넘겨 줌.
         * ****************************************/

        //Operating System Architecture(e.g.x86, x64등)가 변경될시 
        //Structure Marshalling 규칙도 변경됨. 

        public delegate void EventSink(IntPtr lpParams);

        /// <summary>
        /// Both events hand the subscriber a pointer that stays valid only for the duration of the
        /// call. Event carries an EventParams and Response carries a ResponseParams.
        /// </summary>
        public event EventSink Event;
        public event EventSink Response;

        /// <summary>
        /// The single DataMan instance behind every call on this object. It is created and wired in
        /// the constructor.
        /// </summary>
        private DataMan.DataMan _dataMan;

        public DataManInterop()
        {
            _dataMan = new DataMan.DataMan();
            // The handlers are attached right after DataMan is constructed, before any Connect
            // call can produce events.
            _dataMan.Event += new DataMan.DataMan.DeviceEventSink(OnEvent);
            _dataMan.Response += new DataMan.DataMan.DeviceEventSink(OnResponse);
        }

        public string Version
        {
            get { return DataMan.Utility.Control.GetVersion(); }
        }

        public ushort Sequence
        {
            // Each read of this property calls Seq.Increment instead of returning a stored value.
            get { return DataMan.Seq.Increment(); }
        }

        /// <summary>
        /// Looks up an object by group and ID and returns its marshaled byte image, sized from the
        /// object's runtime type. When the object is not found, objStruct is null.
        /// </summary>
        public void GetObject(int serverGroupID, uint objectID, out byte[] objStruct)
        {
            VNP_BASE_UNIT ret = _dataMan.GetObject(serverGroupID, objectID);
            if (ret != null)
            {
                objStruct = new byte[Marshal.SizeOf(ret)];
                ObjectByteArrayConverter.ObjectToByteArray(ret, ref objStruct);
            }
            else
            {
                objStruct = null;
            }
        }

        public void GetObjectSubInfo(int serverGroupID, uint objectID, byte type, byte subType, out byte[] objStruct)
        {
            VNP_BASE_UNIT ret = _dataMan.GetObject(serverGroupID, objectID, type, subType);
            if (ret != null)
            {
                objStruct = new byte[Marshal.SizeOf(ret)];
                ObjectByteArrayConverter.ObjectToByteArray(ret, ref objStruct);
            }
            else
            {
                objStruct = null;
            }
        }

        /// <summary>
        /// Returns the next video frame for a tile. When DataMan has no frame, size is 0 and
        /// mediaBuf is null, so callers should check size before reading the buffer.
        /// </summary>
        public void GetNextVideoFrame(int tileID, out int timezone, out byte daylight, out int size, out byte[] mediaBuf)
        {
            byte[] buf = _dataMan.GetNextVideoFrame(tileID, out timezone, out daylight);

            if (buf != null)
            {
                size = buf.Length;
                mediaBuf = buf;
            }
            else
            {
                size = 0;
                mediaBuf = null;
            }
        }

        /// <summary>
        /// Same contract as GetNextVideoFrame, applied to audio frames.
        /// </summary>
        public void GetNextAudioFrame(int tileID, out int timezone, out byte daylight, out int size, out byte[] mediaBuf)
        {
            byte[] buf = _dataMan.GetNextAudioFrame(tileID, out timezone, out daylight);

            if (buf != null)
            {
                size = buf.Length;
                mediaBuf = buf;
            }
            else
            {
                size = 0;
                mediaBuf = null;
            }
        }

        public void GetTimezoneInfo(int serverGroupID, uint objectID, out int timezone, out byte daylight)
        {
            // The out parameters must be assigned before they can be passed by ref, so both start
            // at 0. These zeros come back unchanged when DataMan does not write to them.
            timezone = 0;
            daylight = 0;

            _dataMan.GetTimezoneInfo(serverGroupID, objectID, ref timezone, ref daylight);
        }

        /// <summary>
        /// Same as the overload above, but the lookup is by tile instead of by server group and
        /// object.
        /// </summary>
        public void GetTimezoneInfo(int tileID, out int timezone, out byte daylight)
        {
            timezone = 0;
            daylight = 0;

            _dataMan.GetTimezoneInfo(tileID, ref timezone, ref daylight);
        }

        public void GetServerTime(int serverGroupID, out uint time)
        {
            time = _dataMan.GetServerTime(serverGroupID);
        }

        /// <summary>
        /// Connects a server group. clientMode is cast directly to VNPE_MODE.
        /// </summary>
        public void Connect(int serverGroupID, string address, int controlPort, string userID, string password, byte clientMode, int allowReconnect)
        {
            // Only the value 1 selects RECONNECT. Any other value, including 2 or -1, connects
            // with NORMAL.
            if (allowReconnect == 1)
            {
                _dataMan.Connect(serverGroupID, address, controlPort, userID, password, (VNPE_MODE)clientMode, ConnectType.RECONNECT);
            }
            else
            {
                _dataMan.Connect(serverGroupID, address, controlPort, userID, password, (VNPE_MODE)clientMode, ConnectType.NORMAL);
            }
        }

        public void Disconnect(int serverGroupID)
        {
            _dataMan.Disconnect(serverGroupID);
        }

        public void RequestObjectList(int serverGroupID, ushort seq)
        {
            _dataMan.RequestObjectList(serverGroupID, seq);
        }

        /// <summary>
        /// Opens media on a tile using the defaults profile 1, track -1 and pause 0. The numbered
        /// variants let the caller supply the profile, the track and then the pause.
        /// </summary>
        public int RequestMediaOpen(int tileID, int serverGroupID, uint cameraID, int mediaType, int startTime, int endTime, int recordingIndex, bool listen, ushort seq)
        {
            return _dataMan.RequestMediaOpen(tileID, serverGroupID, cameraID, 1, mediaType, startTime, endTime, recordingIndex, -1, listen, 0, seq);
        }

        public int RequestMediaOpen(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, bool listen, ushort seq)
        {
            return _dataMan.RequestMediaOpen(tileID, serverGroupID, cameraID, profile, mediaType, startTime, endTime, recordingIndex, -1, listen, 0, seq);
        }

        public int RequestMediaOpen2(int tileID, int serverGroupID, uint cameraID, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, ushort seq)
        {
            return _dataMan.RequestMediaOpen(tileID, serverGroupID, cameraID, 1, mediaType, startTime, endTime, recordingIndex, track_id, listen, 0, seq);
        }

        public int RequestMediaOpen3(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, ushort seq)
        {
            return _dataMan.RequestMediaOpen(tileID, serverGroupID, cameraID, profile, mediaType, startTime, endTime, recordingIndex, track_id, listen, 0, seq);
        }

        /// <summary>
        /// The only overload that passes every DataMan argument straight through, including pause.
        /// </summary>
        public int RequestMediaOpen4(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, int track_id, bool listen, int pause, ushort seq)
        {
            return _dataMan.RequestMediaOpen(tileID, serverGroupID, cameraID, profile, mediaType, startTime, endTime, recordingIndex, track_id, listen, pause, seq);
        }

        public int RequestMediaClose(int tileID, ushort seq)
        {
            return _dataMan.RequestMediaClose(tileID, seq);
        }

        /// <summary>
        /// Passes -1 as the track ID. RequestMediaControl2 lets the caller choose the track.
        /// </summary>
        public void RequestMediaControl(int tileID, byte seekType, int seekTime, int recordingIndex, sbyte playbackSpeed, uint syncRequired)
        {
            _dataMan.RequestMediaControl(tileID, seekType, seekTime, recordingIndex, playbackSpeed, syncRequired, -1);
        }

        public void RequestMediaControl2(int tileID, byte seekType, int seekTime, int recordingIndex, sbyte playbackSpeed, uint syncRequired, int trackID)
        {
            _dataMan.RequestMediaControl(tileID, seekType, seekTime, recordingIndex, playbackSpeed, syncRequired, trackID);
        }


        public void RequestSearchAuthority(int serverGroupID, uint serverID, bool state, ushort seq)
        {
            _dataMan.RequestSearchAuthority(serverGroupID, serverID, state, seq);
        }
        public void RequestDaySearch(int serverGroupID, int size, uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, byte[] timezone, ushort seq)
        {
            _dataMan.RequestDaySearch(serverGroupID, cameraIDs, mediaType, startTime, endTime, seq);
        }

        public void RequestTimeSearch(int serverGroupID, int size, uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, byte[] timezone, ushort seq)
        {
            // The track ID is fixed at -1 here. RequestTimeSearch2 takes it as an argument.
            _dataMan.RequestTimeSearch(serverGroupID, cameraIDs, mediaType, startTime, endTime, -1, seq);
        }
        public void RequestTimeSearch2(int serverGroupID, int size, uint[] cameraIDs, int mediaType, int startTime, int endTime, int size2, byte[] timezone, int trackID, ushort seq)
        {
            _dataMan.RequestTimeSearch(serverGroupID, cameraIDs, mediaType, startTime, endTime, trackID, seq);
        }

        public void RequestEventSearch(int serverGroupID, int size, uint[] cameraIDs, int mediaType, int eventType, int startTime, int endTime, int size2, byte[] timezone, ushort seq)
        {
            // The track ID is fixed at -1 here. RequestEventSearch2 takes it as an argument.
            _dataMan.RequestEventSearch(serverGroupID, cameraIDs, mediaType, eventType, startTime, endTime, -1, seq);
        }

        public void RequestEventSearch2(int serverGroupID, int size, uint[] cameraIDs, int mediaType, int eventType, int startTime, int endTime, int size2, byte[] timezone, int trackID, ushort seq)
        {
            _dataMan.RequestEventSearch(serverGroupID, cameraIDs, mediaType, eventType, startTime, endTime, trackID, seq);
        }

        public void PTZMenuControl(int serverGroupID, uint cameraID, byte direction)
        {
            _dataMan.RequestPTZMenuControl(serverGroupID, cameraID, direction);
        }

        public void PTZControl(int serverGroupID, uint cameraID, byte direction, int speed)
        {
            _dataMan.RequestPTZControl(serverGroupID, cameraID, direction, speed);
        }

        public void PowerPTZ(int serverGroupID, uint cameraID, int x, int y, uint zoom)
        {
            _dataMan.RequestPowerPTZ(serverGroupID, cameraID, x, y, zoom);
        }

        public void PowerPTZ_Zoom1x(int serverGroupID, uint cameraID)
        {
            _dataMan.RequestPowerPTZ_Zoom1x(serverGroupID, cameraID);
        }

        public void PowerPTZ_AreaZoom(int serverGroupID, uint cameraID, int x1, int y1, int x2, int y2, int tw, int th, int fw, int fh)
        {
            _dataMan.RequestPowerPTZ_AreaZoom(serverGroupID, cameraID, x1, y1, x2, y2, tw, th, fw, fh);
        }

        public void PowerPTZ_AreaZoomABS(int serverGroupID, uint camera, int pan, int tilt, int zoom, int reserved)
        {
            _dataMan.RequestPowerPTZ_AreaZoomABS(serverGroupID, camera, pan, tilt, zoom, reserved);
        }

        public void Preset(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            _dataMan.RequestPreset(serverGroupID, cameraID, action, index, name, seq);
        }

        public void AutoPan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            _dataMan.RequestAutoPan(serverGroupID, cameraID, action, index, name, seq);
        }

        public void Scan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            _dataMan.RequestScan(serverGroupID, cameraID, action, index, name, seq);
        }

        public void Pattern(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            _dataMan.RequestPattern(serverGroupID, cameraID, action, index, name, seq);
        }

        public void AutoRun(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            _dataMan.RequestAutoRun(serverGroupID, cameraID, action, index, name, seq);
        }

        public void RequestAlarmOutControl(int serverGroupID, uint alarmOutID, bool state, ushort seq)
        {
            _dataMan.RequestAlarmOutControl(serverGroupID, alarmOutID, state, seq);
        }

        public void RequestGetIVRule(int serverGroupID, uint cameraID, ushort seq)
        {
            _dataMan.RequestGetIVRule(serverGroupID, cameraID, seq);
        }

        public void RequestGetPanorama(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            _dataMan.RequestGetPanorama(serverGroupID, cameraID, targetType, seq);
        }

        public void RequestGetPtzImage(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            _dataMan.RequestGetPtzImage(serverGroupID, cameraID, targetType, seq);
        }

        public void RequestGetPtzImageStop(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            _dataMan.RequestGetPtzImageStop(serverGroupID, cameraID, targetType, seq);
        }

        public void RequestExternalControl(int serverGroupID, uint cameraID, UInt16 type, UInt16 status, UInt16 index, int size, char[] name, ushort seq)
        {
            _dataMan.RequestExternalControl(serverGroupID, cameraID, type, status, index, name, seq);
        }

        public void RequestGetExternalControlInfo(int serverGroupID, uint cameraID, ushort seq)
        {
            _dataMan.RequestGetExternalControlInfo(serverGroupID, cameraID, seq);
        }

        public void RequestGetTimeZoneInformation(int serverGroupID)
        {
            _dataMan.RequestGetTimeZoneInformation(serverGroupID);
        }

        /// <summary>
        /// The scan duration is forwarded to DataMan's master server auto-scan. Its results come
        /// back through the IPINSTALLER branch of OnEvent.
        /// </summary>
        public void RequestAutoScan(int nScanDuration)
        {
            _dataMan.RequestMasterServerAutoScan(nScanDuration);
        }

        public void RequestSetPTZPos(int serverGroupID, uint cameraID, int mode, int pan, int tilt, int zoom, int flip, int ceiling, ushort seq)
        {
            _dataMan.RequestSetPTZPos(serverGroupID, cameraID, mode, pan, tilt, zoom, flip, ceiling, seq);
        }

        public void RequestGetPTZPos(int serverGroupID, uint cameraID, ushort seq)
        {
            _dataMan.RequestGetPTZPos(serverGroupID, cameraID, seq);
        }

        /// <summary>
        /// Generic command entry point. The SizeParamIndex of 3 tells the COM marshaler that the
        /// size parameter holds the length of buf. The meaning of buf depends on xnsCmd, and each
        /// case deserializes it into the struct that command expects.
        /// </summary>
        public void Request(int serverGroupID, uint cameraID, uint xnsCmd, int size, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 3)] byte[] buf, ushort seq)
        {
            // The incoming number is cast to _XNS_COMMAND without validation. Values with no
            // matching case reach the default and are ignored.
            _XNS_COMMAND command = (_XNS_COMMAND)xnsCmd;

            switch (command)
            {
                case _XNS_COMMAND.XNS_CMD_HPTZ_MOVE:
                case _XNS_COMMAND.XNS_CMD_HPTZ_ADD:
                case _XNS_COMMAND.XNS_CMD_HPTZ_LIST:
                case _XNS_COMMAND.XNS_CMD_HPTZ_DELETE:
                case _XNS_COMMAND.XNS_CMD_HPTZ_DELETE_ALL:
                    {
                        // All HPTZ commands share one VNP_HPTZ payload. The command picks the
                        // action, and m_nType picks which DataMan PTZ request receives it.
                        VNP_HPTZ hptz = (VNP_HPTZ)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_HPTZ));
                        byte act = 0;
                        switch (command)
                        {
                            case _XNS_COMMAND.XNS_CMD_HPTZ_MOVE:
                                // For MOVE, a preset type means USE. Any other type means STOP
                                // when m_nIndex is 0 and RUN for any other index; for example,
                                // index 3 on a tour runs tour 3.
                                if (hptz.m_nType == (int)_XNS_HPTZ_TYPE.XNSE_PTZ_PRESET) act = (byte)ACT.USE;
                                else act = (hptz.m_nIndex == 0) ? (byte)ACT.STOP : (byte)ACT.RUN;
                                break;
                            case _XNS_COMMAND.XNS_CMD_HPTZ_ADD:
                                act = (byte)ACT.SAVE;
                                break;
                            case _XNS_COMMAND.XNS_CMD_HPTZ_LIST:
                                act = (byte)ACT.UPDATE;
                                break;
                            case _XNS_COMMAND.XNS_CMD_HPTZ_DELETE:
                                act = (byte)ACT.DELETE;
                                break;
                            case _XNS_COMMAND.XNS_CMD_HPTZ_DELETE_ALL:
                                act = (byte)ACT.DELETE_ALL;
                                break;
                            default:
                                break;
                        }
                        // The name is converted from the struct's byte array to a string for every
                        // type. A type with no case here sends nothing.
                        switch ((_XNS_HPTZ_TYPE)hptz.m_nType)
                        {
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_SWING:
                                _dataMan.RequestSwing(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_TOUR:
                                _dataMan.RequestTour(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_AUTOPAN:
                                _dataMan.RequestAutoPan(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_PRESET:
                                _dataMan.RequestPreset(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_SCAN:
                                _dataMan.RequestScan(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_PATTERN:
                                _dataMan.RequestPattern(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                            case _XNS_HPTZ_TYPE.XNSE_PTZ_AUTORUN:
                                _dataMan.RequestAutoRun(serverGroupID, cameraID, act, (int)hptz.m_nIndex, ObjectByteArrayConverter.ByteArrayToString(hptz.m_sName), seq);
                                break;
                        }
                    }
                    break;
                case _XNS_COMMAND.XNS_CMD_POWER_RESTART:
                    {
                        VNP_BASE_UNIT camera = _dataMan.GetObject(serverGroupID, cameraID);
                        // The power reset goes to the camera's parent, found through parent_p_uid,
                        // not to the camera ID given.
                        _dataMan.RequestPowerReset(serverGroupID, camera.parent_p_uid);
                    }
                    break;
                case _XNS_COMMAND.XNS_CMD_GET_PTZ_POS_SPEED:
                    {
                        VNP_PTZ_POS pos = (VNP_PTZ_POS)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_PTZ_POS));
                        _dataMan.RequestGetPtzPositionSpeed(serverGroupID, cameraID);
                    }
                    break;
                case _XNS_COMMAND.XNS_CMD_SET_PTZ_POS_SPEED:
                    {
                        VNP_PTZ_POS pos = (VNP_PTZ_POS)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_PTZ_POS));
                        // The uid inside the buffer is replaced with cameraID, so the cameraID
                        // argument decides the target whatever the buffer held.
                        pos.uid = cameraID;
                        _dataMan.RequestSetPtzPositionSpeed(serverGroupID, cameraID, pos);
                    }
                    break;
                case _XNS_COMMAND.XNS_CMD_MANUAL_REC_CONTROL:
                    {
                        // The camera is taken from the uid inside the buffer, not from the
                        // cameraID argument. If that uid does not resolve to a VNP_CAMERA, nothing
                        // is sent.
                        VNP_MANUAL_REC_CONTROL recControl = (VNP_MANUAL_REC_CONTROL)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_MANUAL_REC_CONTROL));
                        VNP_CAMERA camera = _dataMan.GetObject(serverGroupID, recControl.uid) as VNP_CAMERA;
                        if (camera != null)
                        {
                            // Acts as a toggle. When the RUN bit in the camera's status is clear,
                            // recording starts; when it is set, recording stops.
                            if (((camera.status & (int)REC_CTRL_STATUS.RUN) == 0))
                            {
                                _dataMan.RequestStartRecording(serverGroupID, recControl.uid, seq);
                            }
                            else
                            {
                                _dataMan.RequestStopRecording(serverGroupID, recControl.uid, seq);
                            }
                        }
                    }
                    break;
                case _XNS_COMMAND.XNS_CMD_GET_OVERLAP_TRACK_NUM:
                    {
                        VNP_OVERLAP_TRACK overlapTrack = (VNP_OVERLAP_TRACK)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_OVERLAP_TRACK));
                        // Only the start and end times from the buffer are used. Any camera
                        // argument is not sent with this request.
                        _dataMan.RequestOverlapTrackNum(serverGroupID, overlapTrack.m_tStart, overlapTrack.m_tEnd, seq);
                    }
                    break;
                default:
                    break;
            }
        }
        public void Talk(int serverGroupID, uint cameraID, bool state, ushort seq)
        {
            _dataMan.RequestTalk(serverGroupID, cameraID, state, seq);
        }
        public void SendAudioFrame(int serverGroupID, uint cameraID, int size, byte[] mediaBuf)
        {
            _dataMan.RequestSendAudioFrame(serverGroupID, cameraID, mediaBuf);
        }
        public void RequestGetSetupAuth (int serverGroupID)
        {
            _dataMan.RequestGetSetupAuth(serverGroupID);
        }

        public void RequestGetABSSetupAuth(int serverGroupID)
        {
            _dataMan.RequestGetABSSetupAuth(serverGroupID);
        }

        public void RequestRetSetupAuth(int serverGroupID)
        {
            _dataMan.RequestRetSetupAuth(serverGroupID);
        }
    }
}
