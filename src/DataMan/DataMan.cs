/*
 * Keeps one TCP connection per server group, each served by a background thread in Run. That
 * thread connects, sends the login request, then reads frames in a loop and hands each to
 * Dispatch. The frame handlers update shared Session and Tile state and raise Event or Response
 * synchronously on that reader thread. Request methods run on the caller's thread and only write a
 * frame to the session's current stream. Media frames are buffered per tile and pulled with
 * GetNextVideoFrame or GetNextAudioFrame after each RESPONSE_AUDIO_VIDEO_DECODE notice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataMan.Diagnostics;
using DataMan.Enumerations;
using DataMan.EventArgs;
using DataMan.Structs;
using DataMan.Utility;

namespace DataMan
{
    /// <summary>
    /// The data module: one TCP session per server group to a network video recorder. Requests go out
    /// as frames; a reader thread per session turns the device's frames into Event and Response.
    /// </summary>
    public class DataMan
    {
        public delegate void DeviceEventSink(int serverGroupID, uint serverID, DeviceEventArgs e);

        /// <summary>
        /// Both events are raised from session reader threads, and Event is also raised from the
        /// scan thread. Raise logs and swallows any exception a handler throws.
        /// </summary>
        public event DeviceEventSink Event;
        public event DeviceEventSink Response;

        /// <summary>
        /// This is the UDP port AutoScan's probe is sent to.
        /// </summary>
        public const int SCAN_PORT = 7601;
        /// <summary>
        /// Milliseconds between reconnect attempts; the wait ends early when the session's Closing
        /// is set.
        /// </summary>
        private const int RECONNECT_INTERVAL = 3000;
        /// <summary>
        /// Per-queue cap for each tile. When a 65th frame arrives, the oldest frame is dropped, so
        /// each queue holds at most 64.
        /// </summary>
        private const int MAX_QUEUED_FRAMES = 64;

        /// <summary>
        /// Maps each object-info response to the struct its payload holds. The results are then
        /// cast to VNP_BASE_UNIT, so every type listed must be VNP_BASE_UNIT or derive from it.
        /// </summary>
        private static readonly Dictionary<ResponseCode, Type> ObjectTypes = new Dictionary<ResponseCode, Type>
        {
            { ResponseCode.RESPONSE_NVR_INFO, typeof(VNP_NVR) },
            { ResponseCode.RESPONSE_CAMERA_INFO, typeof(VNP_CAMERA) },
            { ResponseCode.RESPONSE_ALARM_OUT_INFO, typeof(VNP_BASE_UNIT) },
            { ResponseCode.RESPONSE_PTZ_INFO, typeof(VNP_BASE_UNIT) },
            { ResponseCode.RESPONSE_DISK_INFO, typeof(VNP_DISK_INFO) }
        };

        /// <summary>
        /// Maps responses whose whole payload is decoded into one struct by the default branch of
        /// OnDeviceResponse; unlisted codes keep their raw byte[] payload.
        /// </summary>
        private static readonly Dictionary<ResponseCode, Type> DataTypes = new Dictionary<ResponseCode, Type>
        {
            { ResponseCode.RESPONSE_FAIL, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_NODATA, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_PRESET_MOVE_NODATA, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_PTZ_MAX, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_ANOTHER_CAMERA_RUNNING, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_W_B, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_A_F, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_ZOOM, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_IRIS, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_SHUTTER, typeof(VNP_RESULT) },
            { ResponseCode.RESPONSE_OVERLAP_TRACK, typeof(VNP_OVERLAP_TRACK) },
            { ResponseCode.RESPONSE_PLAY_EVENT, typeof(MediaItem) }
        };

        /// <summary>
        /// Holds per-group state shared by the reader thread and callers. A lock on the Session
        /// itself guards Client against Closing, and a lock on Objects guards both object lists.
        /// </summary>
        private class Session
        {
            public int ServerGroupID;
            public string Address;
            public int Port;
            public string UserID;
            public string Password;
            public VNPE_MODE Mode;
            public ConnectType Type;
            public TcpClient Client;
            public NetworkStream Stream;
            /// <summary>
            /// Set once, by Disconnect. It stops Run's reconnect loop and prevents a new TcpClient
            /// from being installed.
            /// </summary>
            public readonly ManualResetEventSlim Closing = new ManualResetEventSlim();
            /// <summary>
            /// volatile because caller threads read it. It is set by the login response and cleared
            /// whenever the connection drops.
            /// </summary>
            public volatile bool Logged;
            public uint ServerID;
            public int Timezone;
            public byte Daylight;
            /// <summary>
            /// ServerTime is the device clock at the last SetTime. GetServerTime adds SinceTime's
            /// elapsed seconds to it.
            /// </summary>
            public uint ServerTime;
            public readonly Stopwatch SinceTime = new Stopwatch();
            public readonly List<VNP_BASE_UNIT> Objects = new List<VNP_BASE_UNIT>();
            /// <summary>
            /// PTZ info entries go here instead of into Objects, so the single-argument GetObject
            /// and Find never see them.
            /// </summary>
            public readonly List<VNP_BASE_UNIT> SubObjects = new List<VNP_BASE_UNIT>();
        }

        /// <summary>
        /// A media stream opened into a tile ID. Incoming frames are accepted only while the tile
        /// belongs to the session that delivers them.
        /// </summary>
        private class Tile
        {
            public Session Session;
            public uint CameraID;
            public bool Listen;
            public readonly ConcurrentQueue<byte[]> Video = new ConcurrentQueue<byte[]>();
            public readonly ConcurrentQueue<byte[]> Audio = new ConcurrentQueue<byte[]>();
        }

        private readonly ConcurrentDictionary<int, Session> _sessions = new ConcurrentDictionary<int, Session>();
        private readonly ConcurrentDictionary<int, Tile> _tiles = new ConcurrentDictionary<int, Tile>();

        #region connection

        public void Connect(int serverGroupID, string address, int controlPort, string userID, string password, VNPE_MODE mode, ConnectType type)
        {
            // Disconnecting first keeps at most one session per group. An existing session raises
            // LOGOUT before the new one starts.
            Disconnect(serverGroupID);
            Session s = new Session
            {
                ServerGroupID = serverGroupID,
                Address = address,
                Port = controlPort,
                UserID = userID,
                Password = password,
                Mode = mode,
                Type = type
            };
            _sessions[serverGroupID] = s;
            // A background thread does not keep the process alive once the host's foreground
            // threads have ended.
            new Thread(() => Run(s)) { IsBackground = true, Name = "DataMan " + serverGroupID }.Start();
        }

        public void Disconnect(int serverGroupID)
        {
            Session s;
            // TryRemove lets only one caller proceed, so LOGOUT is raised at most once per
            // session.
            if (!_sessions.TryRemove(serverGroupID, out s)) return;

            // Closing is set before the lock is taken. Either Run sees it under the lock and gives
            // up, or Disconnect sees Run's client and closes it, which makes the blocked read fail
            // and ends the read loop.
            s.Closing.Set();
            lock (s)
            {
                if (s.Client != null) s.Client.Close();
            }
            // Carries the last ServerID learned from login, or 0 if login never completed.
            RaiseEvent(s, EventCode.LOGOUT, s.ServerID);
        }

        private void Run(Session s)
        {
            do
            {
                // Raised at the start of every attempt, including each reconnect.
                RaiseEvent(s, EventCode.CONNECT_TRY, s.ServerID);
                try
                {
                    TcpClient client = new TcpClient();
                    // Checking Closing and storing the client under the same lock as Disconnect
                    // means no client is left open after Disconnect returns.
                    lock (s)
                    {
                        if (s.Closing.IsSet) return;
                        s.Client = client;
                    }
                    client.Connect(s.Address, s.Port);
                    s.Stream = client.GetStream();
                    RaiseEvent(s, EventCode.CONNECTED, s.ServerID);
                    // Login is the first frame sent. Logged stays false until RESPONSE_LOGIN
                    // arrives, but Send checks only Stream, so other requests can go out before
                    // login completes.
                    Send(s, RequestCode.LOGIN, 0, 0, s.UserID, s.Password, (byte)s.Mode);
                    // The loop ends only by an exception, typically from Frame.Read when the
                    // socket closes or the device drops the connection.
                    while (true)
                    {
                        Dispatch(s, Frame.Read(s.Stream));
                    }
                }
                catch (Exception)
                {
                }
                // Stream is cleared so that concurrent Send calls return false instead of writing
                // to a dead socket.
                s.Logged = false;
                s.Stream = null;
                s.Client.Close();
                // A closed session returns quietly, because Disconnect has already raised LOGOUT
                // and removed it.
                if (s.Closing.IsSet) return;
                RaiseEvent(s, EventCode.DISCONNECT, s.ServerID);
            }
            while (s.Type == ConnectType.RECONNECT && !s.Closing.Wait(RECONNECT_INTERVAL));

            ((ICollection<KeyValuePair<int, Session>>)_sessions).Remove(new KeyValuePair<int, Session>(s.ServerGroupID, s));
        }

        #endregion

        #region device frames

        private void Dispatch(Session s, Frame f)
        {
            // Errors inside one frame's handling are logged and the session keeps reading; only
            // read failures end the connection. Frame kinds not listed are ignored.
            try
            {
                switch (f.Kind)
                {
                    case FrameKind.MEDIA: OnMedia(s, f); break;
                    case FrameKind.EVENT: OnDeviceEvent(s, f); break;
                    case FrameKind.RESPONSE: OnDeviceResponse(s, f); break;
                }
            }
            catch (Exception ex)
            {
                NiwDebug.WriteLine(ex.ToString(), "[DataMan.Dispatch]");
            }
        }

        private void OnMedia(Session s, Frame f)
        {
            BinaryReader r = f.Args();
            // The header is int32 tileID (4 bytes), bool (1) and uint32 timestamp (4), 9 bytes in
            // all; the rest is media. A 1009-byte payload therefore yields 1000 bytes of data.
            int tileID = r.ReadInt32();
            bool audio = r.ReadBoolean();
            uint timestamp = r.ReadUInt32();
            byte[] data = r.ReadBytes(f.Payload.Length - 9);

            Tile t;
            // Frames are dropped for unknown tiles, for tiles now owned by another session, and
            // for audio on a tile opened without listen.
            if (!_tiles.TryGetValue(tileID, out t) || t.Session != s || (audio && !t.Listen)) return;

            ConcurrentQueue<byte[]> queue = audio ? t.Audio : t.Video;
            queue.Enqueue(data);
            while (queue.Count > MAX_QUEUED_FRAMES) queue.TryDequeue(out _);

            // The notice carries only frame metadata; the host fetches the bytes from the tile's
            // queue with GetNext*Frame.
            MediaItem item = new MediaItem { tileID = tileID, audio = audio ? 1 : 0, timestamp = timestamp, size = data.Length };
            RaiseResponse(s, ResponseCode.RESPONSE_AUDIO_VIDEO_DECODE, f.Seq, item);
        }

        private void OnDeviceEvent(Session s, Frame f)
        {
            EventCode code = (EventCode)f.Code;
            // By default an event's data is the session's ServerID.
            object data = s.ServerID;
            if (code == EventCode.MEDIA_OPEN_FAIL)
            {
                int tileID = f.Args().ReadInt32();
                // A failed open unregisters the tile, so later frames for it are dropped and the
                // event's data becomes the tile ID.
                _tiles.TryRemove(tileID, out _);
                data = tileID;
            }
            else if (code == EventCode.SETUP_AUTH_STATE)
            {
                data = ObjectByteArrayConverter.ByteArrayToObject(f.Payload, typeof(VNP_RESULT));
            }
            RaiseEvent(s, code, data);
        }

        private void OnDeviceResponse(Session s, Frame f)
        {
            ResponseCode code = (ResponseCode)f.Code;
            // Responses not handled below pass their raw byte[] payload as data.
            object data = f.Payload;
            switch (code)
            {
                case ResponseCode.RESPONSE_LOGIN:
                    {
                        BinaryReader r = f.Args();
                        // The login struct and the timezone struct are read back to back from the
                        // same reader.
                        VNP_RES_LOGIN login = Frame.Struct<VNP_RES_LOGIN>(r);
                        VNP_RES_TIMEZONE_INFO tz = Frame.Struct<VNP_RES_TIMEZONE_INFO>(r);
                        // ServerID and the clock are set before raising, so the response and the
                        // LOGGED event both carry them.
                        s.ServerID = login.uid;
                        SetTime(s, tz);
                        s.Logged = true;
                        RaiseResponse(s, code, f.Seq, new object[] { login, tz });
                        RaiseEvent(s, EventCode.LOGGED, s.ServerID);
                    }
                    // Returning here skips the shared RaiseResponse at the end, so login produces
                    // exactly one Response and then the LOGGED event.
                    return;
                case ResponseCode.RESPONSE_INFO_READ:
                    // Only the session clock is updated; the raw payload still goes out as data.
                    SetTime(s, Frame.Struct<VNP_RES_TIMEZONE_INFO>(f.Args()));
                    break;
                case ResponseCode.RESPONSE_NVR_INFO:
                case ResponseCode.RESPONSE_CAMERA_INFO:
                case ResponseCode.RESPONSE_ALARM_OUT_INFO:
                case ResponseCode.RESPONSE_PTZ_INFO:
                case ResponseCode.RESPONSE_DISK_INFO:
                    {
                        List<VNP_BASE_UNIT> list = Frame.Structs(f.Args(), ObjectTypes[code]).Cast<VNP_BASE_UNIT>().ToList();
                        // Replies append rather than replace; RequestObjectList clears both lists
                        // beforehand so a fresh listing rebuilds them. The Objects lock covers
                        // SubObjects too.
                        List<VNP_BASE_UNIT> store = code == ResponseCode.RESPONSE_PTZ_INFO ? s.SubObjects : s.Objects;
                        lock (s.Objects)
                        {
                            store.AddRange(list);
                        }
                        data = list;
                    }
                    break;
                case ResponseCode.RESPONSE_RESULT_TIME:
                case ResponseCode.RESPONSE_RESULT_EVENT:
                    {
                        VNP_BASE_UNIT camera = Find(s, f.ObjectID);
                        // Wraps the device's timeline entries with the camera's name from the
                        // object list, or an empty name if the camera is unknown, in a one-element
                        // list.
                        VNP_RESULT_TIME result = new VNP_RESULT_TIME
                        {
                            uid = f.ObjectID,
                            Object_name = camera == null ? "" : ObjectByteArrayConverter.ByteArrayToString(camera.name),
                            timeline = Frame.Structs(f.Args(), typeof(VNP_TIMELINE)).Cast<VNP_TIMELINE>().ToList()
                        };
                        data = new List<VNP_RESULT_TIME> { result };
                    }
                    break;
                case ResponseCode.RESPONSE_START_RECORDING:
                case ResponseCode.RESPONSE_STOP_RECORDING:
                    {
                        VNP_BASE_UNIT camera = Find(s, f.ObjectID);
                        // Only the RUN bit of the stored camera's status changes; the other bits
                        // are left as they were.
                        if (camera != null && code == ResponseCode.RESPONSE_START_RECORDING) camera.status |= (int)REC_CTRL_STATUS.RUN;
                        if (camera != null && code == ResponseCode.RESPONSE_STOP_RECORDING) camera.status &= ~(int)REC_CTRL_STATUS.RUN;
                    }
                    break;
                case ResponseCode.RESPONSE_ALARM_OUT_READ:
                    {
                        VNP_BASE_UNIT alarmOut = Find(s, f.ObjectID);
                        // The alarm output's status becomes the value of the VNP_RESULT in the
                        // payload.
                        if (alarmOut != null) alarmOut.status = Frame.Struct<VNP_RESULT>(f.Args()).value;
                    }
                    break;
                default:
                    {
                        Type type;
                        if (DataTypes.TryGetValue(code, out type)) data = ObjectByteArrayConverter.ByteArrayToObject(f.Payload, type);
                    }
                    break;
            }
            RaiseResponse(s, code, f.Seq, data);
        }

        private static void SetTime(Session s, VNP_RES_TIMEZONE_INFO tz)
        {
            s.Timezone = tz.timezone;
            s.Daylight = tz.daylight;
            s.ServerTime = tz.time;
            // Restarting the stopwatch makes GetServerTime count elapsed time from this update.
            s.SinceTime.Restart();
        }

        private void RaiseEvent(Session s, EventCode code, object data)
        {
            // The args copy the session's timezone and daylight values at the moment of raising.
            Raise(Event, s.ServerGroupID, s.ServerID, new DeviceEventArgs { EventCode = code, Data = data, Timezone = s.Timezone, Daylight = s.Daylight });
        }

        private void RaiseResponse(Session s, ResponseCode code, ushort seq, object data)
        {
            Raise(Response, s.ServerGroupID, s.ServerID, new DeviceEventArgs { ResponseCode = code, Seq = seq, Data = data, Timezone = s.Timezone, Daylight = s.Daylight });
        }

        /// <summary>
        /// The sink arrives as a parameter, so the null check and the call use the same delegate.
        /// Catching here keeps a failing handler from skipping later steps, such as LOGGED after
        /// the login response.
        /// </summary>
        private static void Raise(DeviceEventSink sink, int serverGroupID, uint serverID, DeviceEventArgs e)
        {
            try
            {
                if (sink != null) sink(serverGroupID, serverID, e);
            }
            catch (Exception ex)
            {
                NiwDebug.WriteLine(ex.ToString(), "[DataMan.Raise]");
            }
        }

        #endregion

        #region requests

        private bool Send(int serverGroupID, RequestCode code, ushort seq, uint objectID, params object[] args)
        {
            Session s;
            // Returns false when the group has no session.
            return _sessions.TryGetValue(serverGroupID, out s) && Send(s, code, seq, objectID, args);
        }

        private static bool Send(Session s, RequestCode code, ushort seq, uint objectID, params object[] args)
        {
            // Stream is read once into a local, because Run may set it to null at any time.
            NetworkStream stream = s.Stream;
            if (stream == null) return false;
            try
            {
                new Frame(FrameKind.REQUEST, (int)code, seq, objectID, args).Write(stream);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                NiwDebug.WriteLine(ex.Message, "[DataMan.Send]");
                return false;
            }
        }

        public void RequestObjectList(int serverGroupID, ushort seq)
        {
            Session s;
            if (!_sessions.TryGetValue(serverGroupID, out s)) return;
            // Lists are cleared before the request, so if the send fails they stay empty until a
            // later listing.
            lock (s.Objects)
            {
                s.Objects.Clear();
                s.SubObjects.Clear();
            }
            Send(s, RequestCode.OBJECT_LIST, seq, 0);
        }

        public VNP_BASE_UNIT GetObject(int serverGroupID, uint objectID)
        {
            Session s;
            // Searches Objects only; PTZ entries in SubObjects are found by the four-argument
            // overload.
            return _sessions.TryGetValue(serverGroupID, out s) ? Find(s, objectID) : null;
        }

        private static VNP_BASE_UNIT Find(Session s, uint objectID)
        {
            lock (s.Objects)
            {
                // Returns the first entry with a matching uid, or null if there is none.
                return s.Objects.Find(o => o.uid == objectID);
            }
        }

        public VNP_BASE_UNIT GetObject(int serverGroupID, uint objectID, byte type, byte subType)
        {
            Session s;
            if (!_sessions.TryGetValue(serverGroupID, out s)) return null;
            lock (s.Objects)
            {
                // Matches uid, type and sub_type together, checking Objects before SubObjects.
                return s.Objects.Concat(s.SubObjects).FirstOrDefault(o => o.uid == objectID && o.type == type && o.sub_type == subType);
            }
        }

        public void GetTimezoneInfo(int serverGroupID, uint objectID, ref int timezone, ref byte daylight)
        {
            Session s;
            // The ref values are left unchanged when there is no session or login has not
            // completed; the values returned are session-wide.
            if (!_sessions.TryGetValue(serverGroupID, out s) || !s.Logged) return;
            timezone = s.Timezone;
            daylight = s.Daylight;
        }

        public void GetTimezoneInfo(int tileID, ref int timezone, ref byte daylight)
        {
            Tile t;
            // Uses the tile's session and camera; the ref values are left unchanged if the tile is
            // unknown.
            if (_tiles.TryGetValue(tileID, out t)) GetTimezoneInfo(t.Session.ServerGroupID, t.CameraID, ref timezone, ref daylight);
        }

        public uint GetServerTime(int serverGroupID)
        {
            Session s;
            if (!_sessions.TryGetValue(serverGroupID, out s) || !s.Logged) return 0;
            // The cast truncates elapsed seconds; with ServerTime 1000 and 2.7 s elapsed, the
            // result is 1002. Returns 0 before login.
            return s.ServerTime + (uint)s.SinceTime.Elapsed.TotalSeconds;
        }

        public void RequestGetTimeZoneInformation(int serverGroupID)
        {
            Send(serverGroupID, RequestCode.GET_TIMEZONE_INFO, 0, 0);
        }

        #endregion

        #region media

        public int RequestMediaOpen(int tileID, int serverGroupID, uint cameraID, uint profile, int mediaType, int startTime, int endTime, int recordingIndex, int trackID, bool listen, int pause, ushort seq)
        {
            Session s;
            // Returns -1 without a logged-in session, -2 when the frame cannot be written, and 0
            // once it has been sent.
            if (!_sessions.TryGetValue(serverGroupID, out s) || !s.Logged) return -1;

            // Closing first sends MEDIA_CLOSE for any stream already in this tile and discards its
            // buffered frames.
            RequestMediaClose(tileID, seq);
            // The tile is registered before sending so that frames arriving right after the open
            // are accepted.
            _tiles[tileID] = new Tile { Session = s, CameraID = cameraID, Listen = listen };
            return Send(s, RequestCode.MEDIA_OPEN, seq, cameraID, tileID, profile, mediaType, startTime, endTime, recordingIndex, trackID, listen, pause) ? 0 : -2;
        }

        public int RequestMediaClose(int tileID, ushort seq)
        {
            Tile t;
            // Removing the tile before sending means OnMedia drops any frames still in flight. The
            // method returns 0 whether or not the close frame was written.
            if (!_tiles.TryRemove(tileID, out t)) return -1;

            t.Video.Clear();
            t.Audio.Clear();
            Send(t.Session, RequestCode.MEDIA_CLOSE, seq, t.CameraID, tileID);
            return 0;
        }

        public void RequestMediaControl(int tileID, byte seekType, int seekTime, int recordingIndex, sbyte playbackSpeed, uint syncRequired, int trackID)
        {
            Tile t;
            if (_tiles.TryGetValue(tileID, out t))
            {
                Send(t.Session, RequestCode.MEDIA_CONTROL, 0, t.CameraID, tileID, seekType, seekTime, recordingIndex, playbackSpeed, syncRequired, trackID);
            }
        }

        public byte[] GetNextVideoFrame(int tileID, out int timezone, out byte daylight)
        {
            return NextFrame(tileID, false, out timezone, out daylight);
        }

        public byte[] GetNextAudioFrame(int tileID, out int timezone, out byte daylight)
        {
            return NextFrame(tileID, true, out timezone, out daylight);
        }

        private byte[] NextFrame(int tileID, bool audio, out int timezone, out byte daylight)
        {
            timezone = 0;
            daylight = 0;
            Tile t;
            byte[] frame;
            // Returns null when the tile is unknown or its queue is empty. Timezone and daylight
            // stay 0 unless the tile's session is logged in.
            if (!_tiles.TryGetValue(tileID, out t) || !(audio ? t.Audio : t.Video).TryDequeue(out frame)) return null;

            GetTimezoneInfo(t.Session.ServerGroupID, t.CameraID, ref timezone, ref daylight);
            return frame;
        }

        #endregion

        #region search and recording

        public void RequestSearchAuthority(int serverGroupID, uint serverID, bool state, ushort seq)
        {
            Send(serverGroupID, RequestCode.SEARCH_AUTHORITY, seq, serverID, state);
        }

        public void RequestDaySearch(int serverGroupID, uint[] cameraIDs, int mediaType, int startTime, int endTime, ushort seq)
        {
            // Day search fixes eventType at 0 and trackID at -1.
            Send(serverGroupID, RequestCode.DAY_SEARCH, seq, 0, cameraIDs, mediaType, 0, startTime, endTime, -1);
        }

        public void RequestTimeSearch(int serverGroupID, uint[] cameraIDs, int mediaType, int startTime, int endTime, int trackID, ushort seq)
        {
            // Time search fixes eventType at 0 but passes the caller's trackID.
            Send(serverGroupID, RequestCode.TIME_SEARCH, seq, 0, cameraIDs, mediaType, 0, startTime, endTime, trackID);
        }

        public void RequestEventSearch(int serverGroupID, uint[] cameraIDs, int mediaType, int eventType, int startTime, int endTime, int trackID, ushort seq)
        {
            Send(serverGroupID, RequestCode.EVENT_SEARCH, seq, 0, cameraIDs, mediaType, eventType, startTime, endTime, trackID);
        }

        public void RequestOverlapTrackNum(int serverGroupID, int startTime, int endTime, ushort seq)
        {
            Send(serverGroupID, RequestCode.OVERLAP_TRACK_NUM, seq, 0, startTime, endTime);
        }

        public void RequestStartRecording(int serverGroupID, uint cameraID, ushort seq)
        {
            Send(serverGroupID, RequestCode.START_RECORDING, seq, cameraID);
        }

        public void RequestStopRecording(int serverGroupID, uint cameraID, ushort seq)
        {
            Send(serverGroupID, RequestCode.STOP_RECORDING, seq, cameraID);
        }

        public void RequestPowerReset(int serverGroupID, uint serverID)
        {
            Send(serverGroupID, RequestCode.POWER_RESET, 0, serverID);
        }

        #endregion

        #region PTZ

        public void RequestPTZMenuControl(int serverGroupID, uint cameraID, byte direction)
        {
            Send(serverGroupID, RequestCode.PTZ_MENU_CONTROL, 0, cameraID, direction);
        }

        public void RequestPTZControl(int serverGroupID, uint cameraID, byte direction, int speed)
        {
            Send(serverGroupID, RequestCode.PTZ_CONTROL, 0, cameraID, direction, speed);
        }

        public void RequestPowerPTZ(int serverGroupID, uint cameraID, int x, int y, uint zoom)
        {
            Send(serverGroupID, RequestCode.POWER_PTZ, 0, cameraID, x, y, zoom);
        }

        public void RequestPowerPTZ_Zoom1x(int serverGroupID, uint cameraID)
        {
            Send(serverGroupID, RequestCode.POWER_PTZ_ZOOM1X, 0, cameraID);
        }

        /// <summary>Sends the tile's rectangle scaled to the frame (x by fw/tw, y by fh/th).</summary>
        public void RequestPowerPTZ_AreaZoom(int serverGroupID, uint cameraID, int x1, int y1, int x2, int y2, int tw, int th, int fw, int fh)
        {
            // With a 640x360 tile and a 1920x1080 frame, x1 = 100 becomes 100 * 1920 / 640 = 300
            // and y1 = 50 becomes 50 * 1080 / 360 = 150. Multiplying before dividing keeps integer
            // precision, and a tw or th of 0 throws DivideByZeroException.
            Send(serverGroupID, RequestCode.POWER_PTZ_AREA_ZOOM, 0, cameraID, x1 * fw / tw, y1 * fh / th, x2 * fw / tw, y2 * fh / th, fw, fh);
        }

        public void RequestPowerPTZ_AreaZoomABS(int serverGroupID, uint cameraID, int pan, int tilt, int zoom, int reserved)
        {
            Send(serverGroupID, RequestCode.POWER_PTZ_AREA_ZOOM_ABS, 0, cameraID, pan, tilt, zoom, reserved);
        }

        public void RequestSetPTZPos(int serverGroupID, uint cameraID, int mode, int pan, int tilt, int zoom, int flip, int ceiling, ushort seq)
        {
            Send(serverGroupID, RequestCode.SET_PTZ_POS, seq, cameraID, mode, pan, tilt, zoom, flip, ceiling);
        }

        public void RequestGetPTZPos(int serverGroupID, uint cameraID, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_PTZ_POS, seq, cameraID);
        }

        public void RequestGetPtzPositionSpeed(int serverGroupID, uint cameraID)
        {
            Send(serverGroupID, RequestCode.GET_PTZ_POS, 0, cameraID);
        }

        public void RequestSetPtzPositionSpeed(int serverGroupID, uint cameraID, VNP_PTZ_POS pos)
        {
            Send(serverGroupID, RequestCode.SET_PTZ_POS_SPEED, 0, cameraID, pos);
        }

        public void RequestPreset(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_PRESET, action, index, name, seq);
        }

        public void RequestSwing(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_SWING, action, index, name, seq);
        }

        public void RequestTour(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_TOUR, action, index, name, seq);
        }

        public void RequestAutoPan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_AUTOPAN, action, index, name, seq);
        }

        public void RequestScan(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_SCAN, action, index, name, seq);
        }

        public void RequestPattern(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_PATTERN, action, index, name, seq);
        }

        public void RequestAutoRun(int serverGroupID, uint cameraID, byte action, int index, string name, ushort seq)
        {
            RequestMemory(serverGroupID, cameraID, VNPE_HPTZ_TYPE.VNPE_PTZ_AUTORUN, action, index, name, seq);
        }

        private void RequestMemory(int serverGroupID, uint cameraID, VNPE_HPTZ_TYPE kind, byte action, int index, string name, ushort seq)
        {
            // All seven memory kinds share one request code, and the kind is sent as the first int
            // argument.
            Send(serverGroupID, RequestCode.PTZ_MEMORY, seq, cameraID, (int)kind, action, index, name);
        }

        #endregion

        #region device controls

        public void RequestAlarmOutControl(int serverGroupID, uint alarmOutID, bool state, ushort seq)
        {
            Send(serverGroupID, RequestCode.ALARM_OUT_CONTROL, seq, alarmOutID, state);
        }

        public void RequestGetIVRule(int serverGroupID, uint cameraID, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_IV_RULE, seq, cameraID);
        }

        public void RequestGetPanorama(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_PANORAMA, seq, cameraID, targetType);
        }

        public void RequestGetPtzImage(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_PTZ_IMAGE, seq, cameraID, targetType);
        }

        public void RequestGetPtzImageStop(int serverGroupID, uint cameraID, int targetType, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_PTZ_IMAGE_STOP, seq, cameraID, targetType);
        }

        public void RequestExternalControl(int serverGroupID, uint cameraID, ushort type, ushort status, ushort index, char[] name, ushort seq)
        {
            // A null name is sent as an empty string.
            Send(serverGroupID, RequestCode.EXTERNAL_CONTROL, seq, cameraID, type, status, index, name == null ? "" : new string(name));
        }

        public void RequestGetExternalControlInfo(int serverGroupID, uint cameraID, ushort seq)
        {
            Send(serverGroupID, RequestCode.GET_EXTERNAL_CONTROL_INFO, seq, cameraID);
        }

        public void RequestTalk(int serverGroupID, uint cameraID, bool state, ushort seq)
        {
            Send(serverGroupID, RequestCode.TALK, seq, cameraID, state);
        }

        public void RequestSendAudioFrame(int serverGroupID, uint cameraID, byte[] mediaBuf)
        {
            Send(serverGroupID, RequestCode.AUDIO_FRAME, 0, cameraID, mediaBuf);
        }

        public void RequestGetSetupAuth(int serverGroupID)
        {
            Send(serverGroupID, RequestCode.GET_SETUP_AUTH, 0, 0);
        }

        public void RequestGetABSSetupAuth(int serverGroupID)
        {
            Send(serverGroupID, RequestCode.GET_ABS_SETUP_AUTH, 0, 0);
        }

        public void RequestRetSetupAuth(int serverGroupID)
        {
            Send(serverGroupID, RequestCode.RET_SETUP_AUTH, 0, 0);
        }

        /// <summary>
        /// Sends a scan datagram to DATAMAN_SCAN_ADDRESS (broadcast when unset) and raises IPINSTALLER
        /// for each device that answers within the duration in seconds.
        /// </summary>
        public void RequestMasterServerAutoScan(int scanDuration)
        {
            new Thread(() => AutoScan(scanDuration)) { IsBackground = true, Name = "DataMan scan" }.Start();
        }

        private void AutoScan(int scanDuration)
        {
            // The variable is read on each scan, so changing it affects the next scan. An unset or
            // empty value sends the probe as a broadcast.
            string address = Environment.GetEnvironmentVariable("DATAMAN_SCAN_ADDRESS");
            IPAddress target = string.IsNullOrEmpty(address) ? IPAddress.Broadcast : IPAddress.Parse(address);
            DateTime end = DateTime.UtcNow.AddSeconds(scanDuration);
            using (UdpClient udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                byte[] probe = Encoding.ASCII.GetBytes("IPINSTALLER");
                // One probe is sent; a duration of 0 or less ends the window at once, so no reply
                // is read.
                udp.Send(probe, probe.Length, new IPEndPoint(target, SCAN_PORT));
                try
                {
                    while (DateTime.UtcNow < end)
                    {
                        // The receive timeout is set to the time left in the window. It is at
                        // least 1 ms because a ReceiveTimeout of 0 means wait forever. With a 3 s
                        // scan and a first reply at 1.2 s, the next wait is about 1800 ms.
                        udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                        IPEndPoint from = null;
                        object data = ObjectByteArrayConverter.ByteArrayToObject(udp.Receive(ref from), typeof(NIW_DATAPACKET_IPINSTALLER));
                        // Each reply raises its own event with group and server IDs of 0, since it
                        // belongs to no session.
                        Raise(Event, 0, 0, new DeviceEventArgs { EventCode = EventCode.IPINSTALLER, Data = data });
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        #endregion
    }
}
