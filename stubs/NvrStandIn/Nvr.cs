// Stand-in for the network video recorder (a device): a plain program that answers DataMan's frames
// on 127.0.0.1 so that the bridge can run. One NVR with four PTZ cameras, two alarm outputs and a disk;
// its recordings are a table computed from its start time; frames and images are blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DataMan;
using DataMan.Enumerations;
using DataMan.Structs;
using DataMan.Utility;

namespace NvrStandIn
{
    public class Nvr : IDisposable
    {
        public const uint NVR_UID = 1;
        public const int RECORD_NORMAL = 1;
        public const int RECORD_EVENT = 2;
        public const int MAX_MEMORIES = 8;
        public static readonly uint[] CAMERAS = { 101, 102, 103, 104 };
        public static readonly uint[] ALARM_OUTS = { 201, 202 };
        public const uint DISK_UID = 301;

        private static readonly ResponseCode[] ExternalCodes =
        {
            ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_W_B, ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_A_F,
            ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_ZOOM, ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_IRIS,
            ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_SHUTTER, ResponseCode.RESPONSE_EXTERNAL_CONTROL_MODE
        };

        private class Client
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public bool Logged;
            public readonly Dictionary<int, Playback> Tiles = new Dictionary<int, Playback>();
            public readonly HashSet<uint> PtzImages = new HashSet<uint>();
        }

        private class Playback
        {
            public int TileID;
            public bool Live;
            public bool Listen;
            public double Position;
            public int End;
            public int Speed;
            public volatile bool Closed;
        }

        private class Memory
        {
            public VNP_HPTZ Entry;
            public int[] Position;
        }

        private readonly TcpListener _listener;
        private readonly UdpClient _scan;
        private readonly string _user;
        private readonly string _password;
        private readonly int _timezone;
        private readonly List<VNP_TIMELINE> _recordings = new List<VNP_TIMELINE>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly Dictionary<uint, int[]> _ptz = new Dictionary<uint, int[]>();
        private readonly Dictionary<uint, int[]> _external = new Dictionary<uint, int[]>();
        private readonly Dictionary<string, List<Memory>> _memories = new Dictionary<string, List<Memory>>();
        private readonly HashSet<uint> _recording = new HashSet<uint>();
        private readonly Dictionary<uint, int> _alarmOuts = new Dictionary<uint, int>();
        private Client _talkClient;
        private uint _talkCamera;
        private Client _setupHolder;
        private Client _searchHolder;
        private int _audioFrames;

        public int Port { get; private set; }
        public int AudioFrames { get { return _audioFrames; } }

        public Nvr(int port, string user, string password, int timezone)
        {
            _user = user;
            _password = password;
            _timezone = timezone;
            foreach (uint camera in CAMERAS)
            {
                _ptz[camera] = new int[] { 0, 0, 1, 1 };
                _external[camera] = new int[6];
            }
            foreach (uint alarmOut in ALARM_OUTS) _alarmOuts[alarmOut] = 0;

            // Each hour of the last two days: 40 minutes normal, then 10 minutes of event; two hours ago also under track 2.
            int hour = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 * 3600);
            for (int h = 48; h >= 1; h--)
            {
                int t = hour - h * 3600;
                AddRecording(t, t + 2400, RECORD_NORMAL, 1);
                AddRecording(t + 2400, t + 3000, RECORD_EVENT, 1);
                if (h == 2) AddRecording(t, t + 3600, RECORD_NORMAL, 2);
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
            try
            {
                _scan = new UdpClient(new IPEndPoint(IPAddress.Loopback, DataMan.DataMan.SCAN_PORT));
                new Thread(AnswerScans) { IsBackground = true }.Start();
            }
            catch (SocketException ex)
            {
                Console.WriteLine("scan port " + DataMan.DataMan.SCAN_PORT + " not bound: " + ex.Message);
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4520;
            Nvr nvr = new Nvr(port, args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "4321", args.Length > 3 ? int.Parse(args[3]) : 540);
            Console.WriteLine("NVR stand-in listening on 127.0.0.1:" + nvr.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Stop();
            if (_scan != null) _scan.Close();
            DropClients();
        }

        private void AddRecording(int start, int end, int type, int track)
        {
            _recordings.Add(new VNP_TIMELINE { rec_id = (uint)_recordings.Count + 1, recodr_id = track, record_type = type, time_start = start, time_end = end });
        }

        private void DropClients()
        {
            lock (_clients)
            {
                foreach (Client c in _clients) c.Tcp.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    Client c = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                    lock (_clients) _clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
            }
        }

        private void AnswerScans()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    _scan.Receive(ref from);
                    Console.WriteLine("scan from " + from);
                    NIW_DATAPACKET_IPINSTALLER answer = new NIW_DATAPACKET_IPINSTALLER { ushDevicePort = (ushort)Port };
                    Copy("NvrStandIn", answer.chName);
                    Copy("NVR-STANDIN", answer.chModel);
                    Copy(((IPEndPoint)_listener.LocalEndpoint).Address.ToString(), answer.chIPAddress);
                    Copy("00:00:00:00:00:00", answer.chMacAddress);
                    byte[] buf = Frame.Pack(answer);
                    _scan.Send(buf, buf.Length, from);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        private static void Copy(string text, byte[] field)
        {
            byte[] bytes = ObjectByteArrayConverter.StringToByte(text);
            Array.Copy(bytes, field, Math.Min(bytes.Length, field.Length));
        }

        private void Serve(Client c)
        {
            try
            {
                while (true)
                {
                    Frame f = Frame.Read(c.Stream);
                    lock (this)
                    {
                        try
                        {
                            Handle(c, f);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            Console.WriteLine("error: " + (RequestCode)f.Code + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (this)
            {
                lock (_clients) _clients.Remove(c);
                foreach (Playback p in c.Tiles.Values) p.Closed = true;
                c.PtzImages.Clear();
                if (_setupHolder == c) _setupHolder = null;
                if (_searchHolder == c) _searchHolder = null;
                if (_talkClient == c) _talkClient = null;
            }
            c.Tcp.Close();
        }

        private static void Send(Client c, FrameKind kind, object code, ushort seq, uint objectID, params object[] args)
        {
            try
            {
                new Frame(kind, (int)code, seq, objectID, args).Write(c.Stream);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        private static void Reply(Client c, Frame f, ResponseCode code, params object[] args)
        {
            Send(c, FrameKind.RESPONSE, code, f.Seq, f.ObjectID, args);
        }

        private static void Result(Client c, Frame f, ResponseCode code, int value)
        {
            Reply(c, f, code, new VNP_RESULT { uid = f.ObjectID, value = value });
        }

        private static T Unit<T>(uint uid, VNPE_OBJECT_TYPE type, string name, int status) where T : VNP_BASE_UNIT, new()
        {
            T unit = new T { uid = uid, type = (int)type, parent_p_uid = type == VNPE_OBJECT_TYPE.VNPE_NVR ? 0 : NVR_UID, status = status };
            Copy(name, unit.name);
            return unit;
        }

        private VNP_RES_TIMEZONE_INFO TimezoneInfo()
        {
            return new VNP_RES_TIMEZONE_INFO { timezone = _timezone, time = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        }

        private VNP_PTZ_POS Position(uint camera)
        {
            int[] p = _ptz[camera];
            return new VNP_PTZ_POS { uid = camera, pan = p[0], tilt = p[1], zoom = p[2], speed = p[3] };
        }

        private void Handle(Client c, Frame f)
        {
            RequestCode code = (RequestCode)f.Code;
            BinaryReader r = f.Args();
            Console.WriteLine(code + " object " + f.ObjectID + " seq " + f.Seq);
            if (!c.Logged && code != RequestCode.LOGIN) return;

            int[] ptz;
            _ptz.TryGetValue(f.ObjectID, out ptz);
            switch (code)
            {
                case RequestCode.LOGIN:
                    if (r.ReadString() != _user || r.ReadString() != _password)
                    {
                        Send(c, FrameKind.RESPONSE, ResponseCode.RESPONSE_FAIL, f.Seq, NVR_UID, new VNP_RESULT { uid = NVR_UID, value = (int)code });
                        c.Tcp.Close();
                        return;
                    }
                    c.Logged = true;
                    Reply(c, f, ResponseCode.RESPONSE_LOGIN, new VNP_RES_LOGIN { uid = NVR_UID, mode = r.ReadByte() }, TimezoneInfo());
                    break;
                case RequestCode.OBJECT_LIST:
                    Reply(c, f, ResponseCode.RESPONSE_NVR_INFO, Unit<VNP_NVR>(NVR_UID, VNPE_OBJECT_TYPE.VNPE_NVR, "NVR", 0));
                    Reply(c, f, ResponseCode.RESPONSE_CAMERA_INFO, CAMERAS.Select((uid, i) =>
                    {
                        VNP_CAMERA camera = Unit<VNP_CAMERA>(uid, VNPE_OBJECT_TYPE.VNPE_CAMERA, "Camera " + (i + 1), _recording.Contains(uid) ? (int)REC_CTRL_STATUS.RUN : 0);
                        Copy("CAM-" + uid, camera.oid);
                        return camera;
                    }).ToArray());
                    Reply(c, f, ResponseCode.RESPONSE_ALARM_OUT_INFO, ALARM_OUTS.Select((uid, i) => Unit<VNP_BASE_UNIT>(uid, VNPE_OBJECT_TYPE.VNPE_ALARM_OUT, "Alarm out " + (i + 1), _alarmOuts[uid])).ToArray());
                    Reply(c, f, ResponseCode.RESPONSE_PTZ_INFO, CAMERAS.Select((uid, i) => Unit<VNP_BASE_UNIT>(uid, VNPE_OBJECT_TYPE.VNPE_PTZ, "PTZ " + (i + 1), 0)).ToArray());
                    Reply(c, f, ResponseCode.RESPONSE_DISK_INFO, Unit<VNP_DISK_INFO>(DISK_UID, VNPE_OBJECT_TYPE.VNPE_DISK, "Disk 1", 0));
                    break;
                case RequestCode.GET_TIMEZONE_INFO:
                    Reply(c, f, ResponseCode.RESPONSE_INFO_READ, TimezoneInfo());
                    break;
                case RequestCode.MEDIA_OPEN:
                    OpenMedia(c, f, r);
                    break;
                case RequestCode.MEDIA_CLOSE:
                    {
                        Playback p;
                        if (c.Tiles.Remove(r.ReadInt32(), out p)) p.Closed = true;
                    }
                    break;
                case RequestCode.MEDIA_CONTROL:
                    {
                        Playback p = c.Tiles[r.ReadInt32()];
                        r.ReadByte();
                        int seekTime = r.ReadInt32();
                        r.ReadInt32();
                        if (seekTime > 0) p.Position = seekTime;
                        p.Speed = r.ReadSByte();
                    }
                    break;
                case RequestCode.SEARCH_AUTHORITY:
                    if (r.ReadBoolean())
                    {
                        if (_searchHolder != null && _searchHolder != c)
                        {
                            Result(c, f, ResponseCode.RESPONSE_FAIL, (int)code);
                            break;
                        }
                        _searchHolder = c;
                        Result(c, f, ResponseCode.RESPONSE_SEARCH_AUTHORITY, 1);
                    }
                    else
                    {
                        if (_searchHolder == c) _searchHolder = null;
                        Result(c, f, ResponseCode.RESPONSE_SEARCH_AUTHORITY, 0);
                    }
                    break;
                case RequestCode.DAY_SEARCH:
                case RequestCode.TIME_SEARCH:
                case RequestCode.EVENT_SEARCH:
                    Search(c, f, r, code);
                    break;
                case RequestCode.OVERLAP_TRACK_NUM:
                    {
                        int start = r.ReadInt32();
                        int end = r.ReadInt32();
                        int tracks = _recordings.Where(t => t.time_start < end && t.time_end > start).Select(t => t.recodr_id).Distinct().Count();
                        Reply(c, f, ResponseCode.RESPONSE_OVERLAP_TRACK, new VNP_OVERLAP_TRACK { m_tStart = start, m_tEnd = end, m_nTrackNum = tracks });
                    }
                    break;
                case RequestCode.START_RECORDING:
                case RequestCode.STOP_RECORDING:
                    {
                        bool start = code == RequestCode.START_RECORDING;
                        if (!CAMERAS.Contains(f.ObjectID))
                        {
                            Result(c, f, ResponseCode.RESPONSE_FAIL, (int)code);
                            break;
                        }
                        if (start) _recording.Add(f.ObjectID);
                        else _recording.Remove(f.ObjectID);
                        Reply(c, f, start ? ResponseCode.RESPONSE_START_RECORDING : ResponseCode.RESPONSE_STOP_RECORDING, new VNP_MANUAL_REC_CONTROL { uid = f.ObjectID, status = start ? 1 : 0 });
                    }
                    break;
                case RequestCode.POWER_RESET:
                    Console.WriteLine("restarting: dropping every connection");
                    DropClients();
                    break;
                case RequestCode.PTZ_MENU_CONTROL:
                    Console.WriteLine("menu direction " + r.ReadByte());
                    break;
                case RequestCode.PTZ_CONTROL:
                    {
                        VNPE_PTZ_DIRECTION direction = (VNPE_PTZ_DIRECTION)r.ReadByte();
                        int speed = r.ReadInt32();
                        ptz[3] = speed;
                        if (direction == VNPE_PTZ_DIRECTION.RIGHT || direction == VNPE_PTZ_DIRECTION.LEFT) ptz[0] += direction == VNPE_PTZ_DIRECTION.RIGHT ? speed : -speed;
                        if (direction == VNPE_PTZ_DIRECTION.UP || direction == VNPE_PTZ_DIRECTION.DOWN) ptz[1] += direction == VNPE_PTZ_DIRECTION.UP ? speed : -speed;
                        if (direction == VNPE_PTZ_DIRECTION.ZOOM_IN || direction == VNPE_PTZ_DIRECTION.ZOOM_OUT) ptz[2] = Math.Max(1, ptz[2] + (direction == VNPE_PTZ_DIRECTION.ZOOM_IN ? speed : -speed));
                    }
                    break;
                case RequestCode.POWER_PTZ:
                    {
                        ptz[0] += r.ReadInt32();
                        ptz[1] += r.ReadInt32();
                        uint zoom = r.ReadUInt32();
                        if (zoom > 0) ptz[2] = (int)zoom;
                    }
                    break;
                case RequestCode.POWER_PTZ_ZOOM1X:
                    ptz[2] = 1;
                    break;
                case RequestCode.POWER_PTZ_AREA_ZOOM:
                    {
                        int x1 = r.ReadInt32(), y1 = r.ReadInt32(), x2 = r.ReadInt32(), y2 = r.ReadInt32(), fw = r.ReadInt32(), fh = r.ReadInt32();
                        ptz[0] += (x1 + x2 - fw) / 2;
                        ptz[1] += (fh - y1 - y2) / 2;
                        ptz[2] = Math.Max(1, ptz[2] * fw / Math.Max(1, Math.Abs(x2 - x1)));
                    }
                    break;
                case RequestCode.POWER_PTZ_AREA_ZOOM_ABS:
                    ptz[0] = r.ReadInt32();
                    ptz[1] = r.ReadInt32();
                    ptz[2] = r.ReadInt32();
                    break;
                case RequestCode.SET_PTZ_POS:
                    r.ReadInt32();
                    ptz[0] = r.ReadInt32();
                    ptz[1] = r.ReadInt32();
                    ptz[2] = r.ReadInt32();
                    Reply(c, f, ResponseCode.RESPONSE_SET_PTZ_POS, Position(f.ObjectID));
                    break;
                case RequestCode.SET_PTZ_POS_SPEED:
                    {
                        VNP_PTZ_POS pos = Frame.Struct<VNP_PTZ_POS>(r);
                        _ptz[f.ObjectID] = new int[] { pos.pan, pos.tilt, pos.zoom, pos.speed };
                        Reply(c, f, ResponseCode.RESPONSE_SET_PTZ_POS, Position(f.ObjectID));
                    }
                    break;
                case RequestCode.GET_PTZ_POS:
                    Reply(c, f, ResponseCode.RESPONSE_GET_PTZ_POS, Position(f.ObjectID));
                    break;
                case RequestCode.PTZ_MEMORY:
                    PtzMemory(c, f, r, ptz);
                    break;
                case RequestCode.ALARM_OUT_CONTROL:
                    if (!_alarmOuts.ContainsKey(f.ObjectID))
                    {
                        Result(c, f, ResponseCode.RESPONSE_FAIL, (int)code);
                        break;
                    }
                    _alarmOuts[f.ObjectID] = r.ReadBoolean() ? 1 : 0;
                    Result(c, f, ResponseCode.RESPONSE_ALARM_OUT_READ, _alarmOuts[f.ObjectID]);
                    break;
                case RequestCode.GET_IV_RULE:
                    {
                        VNP_IV_RULE_INFO rule = new VNP_IV_RULE_INFO { uid = f.ObjectID, rule_count = ptz == null ? 0 : 1 };
                        Copy("line crossing " + f.ObjectID, rule.name);
                        Reply(c, f, ResponseCode.RESPONSE_IV_RULE_INFO_READ, rule);
                    }
                    break;
                case RequestCode.GET_PANORAMA:
                    Reply(c, f, ResponseCode.RESPONSE_PANORAMA_IMAGE, new VNP_IMAGE { uid = f.ObjectID, width = 64, height = 16, size = 1024 }, new byte[1024]);
                    break;
                case RequestCode.GET_PTZ_IMAGE:
                    if (c.PtzImages.Add(f.ObjectID)) new Thread(() => SendPtzImages(c, f)) { IsBackground = true }.Start();
                    break;
                case RequestCode.GET_PTZ_IMAGE_STOP:
                    c.PtzImages.Remove(f.ObjectID);
                    break;
                case RequestCode.EXTERNAL_CONTROL:
                    {
                        ushort type = r.ReadUInt16();
                        ushort status = r.ReadUInt16();
                        _external[f.ObjectID][type] = status;
                        Result(c, f, ExternalCodes[type], status);
                    }
                    break;
                case RequestCode.GET_EXTERNAL_CONTROL_INFO:
                    Reply(c, f, ResponseCode.RESPONSE_EXTERNAL_CONTROL_STATUS_INFO, new VNP_EXTERNAL_CONTROL_INFO { uid = f.ObjectID, value = (int[])_external[f.ObjectID].Clone() });
                    break;
                case RequestCode.TALK:
                    {
                        bool state = r.ReadBoolean();
                        if (state && _talkClient != null && (_talkClient != c || _talkCamera != f.ObjectID))
                        {
                            Result(c, f, ResponseCode.RESPONSE_ANOTHER_CAMERA_RUNNING, (int)_talkCamera);
                            break;
                        }
                        if (state || (_talkClient == c && _talkCamera == f.ObjectID)) _talkClient = state ? c : null;
                        _talkCamera = f.ObjectID;
                        Result(c, f, ResponseCode.RESPONSE_TALK, state ? 1 : 0);
                    }
                    break;
                case RequestCode.AUDIO_FRAME:
                    Console.WriteLine("audio frame " + Interlocked.Increment(ref _audioFrames) + " for camera " + f.ObjectID + ": " + f.Payload.Length + " bytes");
                    break;
                case RequestCode.GET_SETUP_AUTH:
                    if (_setupHolder == null) _setupHolder = c;
                    SetupAuth(c, _setupHolder == c ? VNPE_SETUP_AUTH.GRANTED : VNPE_SETUP_AUTH.HELD);
                    break;
                case RequestCode.GET_ABS_SETUP_AUTH:
                    {
                        Client previous = _setupHolder;
                        _setupHolder = c;
                        if (previous != null && previous != c) SetupAuth(previous, VNPE_SETUP_AUTH.TAKEN_OVER);
                        SetupAuth(c, previous != null && previous != c ? VNPE_SETUP_AUTH.TAKEN_OVER : VNPE_SETUP_AUTH.GRANTED);
                    }
                    break;
                case RequestCode.RET_SETUP_AUTH:
                    if (_setupHolder == c) _setupHolder = null;
                    SetupAuth(c, _setupHolder == null ? VNPE_SETUP_AUTH.RETURNED : VNPE_SETUP_AUTH.HELD);
                    break;
            }
        }

        private static void SetupAuth(Client c, VNPE_SETUP_AUTH state)
        {
            Send(c, FrameKind.EVENT, EventCode.SETUP_AUTH_STATE, 0, NVR_UID, new VNP_RESULT { uid = NVR_UID, value = (int)state });
        }

        private void OpenMedia(Client c, Frame f, BinaryReader r)
        {
            int tileID = r.ReadInt32();
            r.ReadUInt32();
            r.ReadInt32();
            int start = r.ReadInt32();
            int end = r.ReadInt32();
            r.ReadInt32();
            r.ReadInt32();
            bool listen = r.ReadBoolean();
            int pause = r.ReadInt32();
            if (!CAMERAS.Contains(f.ObjectID))
            {
                Send(c, FrameKind.EVENT, EventCode.MEDIA_OPEN_FAIL, f.Seq, f.ObjectID, tileID);
                return;
            }
            Playback p = new Playback { TileID = tileID, Live = start == 0, Listen = listen, Position = start, End = end, Speed = pause == 1 ? 0 : 1 };
            Playback old;
            if (c.Tiles.Remove(tileID, out old)) old.Closed = true;
            c.Tiles[tileID] = p;
            Result(c, f, ResponseCode.RESPONSE_MEDIA_OPEN, tileID);
            new Thread(() => Stream(c, f, p)) { IsBackground = true }.Start();
        }

        private void Stream(Client c, Frame f, Playback p)
        {
            while (!p.Closed && c.Tcp.Connected)
            {
                Thread.Sleep(100);
                uint timestamp;
                bool ended = false;
                lock (this)
                {
                    if (p.Closed || p.Speed == 0) continue;
                    timestamp = p.Live ? (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds() : (uint)p.Position;
                    if (!p.Live)
                    {
                        p.Position += 0.1 * p.Speed;
                        ended = p.End > 0 && p.Position > p.End;
                    }
                }
                Send(c, FrameKind.MEDIA, 0, 0, f.ObjectID, p.TileID, false, timestamp, new byte[256]);
                if (p.Listen) Send(c, FrameKind.MEDIA, 0, 0, f.ObjectID, p.TileID, true, timestamp, new byte[64]);
                if (ended)
                {
                    Send(c, FrameKind.RESPONSE, ResponseCode.RESPONSE_PLAY_EVENT, f.Seq, f.ObjectID, new MediaItem { tileID = p.TileID, timestamp = (uint)p.End });
                    return;
                }
            }
        }

        private void SendPtzImages(Client c, Frame f)
        {
            while (c.Tcp.Connected)
            {
                lock (this)
                {
                    if (!c.PtzImages.Contains(f.ObjectID)) return;
                }
                Reply(c, f, ResponseCode.RESPONSE_PTZ_IMAGE, new VNP_IMAGE { uid = f.ObjectID, width = 32, height = 8, size = 256 }, new byte[256]);
                Thread.Sleep(200);
            }
        }

        private void Search(Client c, Frame f, BinaryReader r, RequestCode code)
        {
            uint[] cameras = new uint[r.ReadInt32()];
            for (int i = 0; i < cameras.Length; i++) cameras[i] = r.ReadUInt32();
            r.ReadInt32();
            int eventType = r.ReadInt32();
            int start = r.ReadInt32();
            int end = r.ReadInt32();
            int track = r.ReadInt32();

            List<VNP_TIMELINE> found = _recordings.Where(t => t.time_start < end && t.time_end > start && (track == -1 || t.recodr_id == track)
                && (code != RequestCode.EVENT_SEARCH || t.record_type == eventType)).ToList();
            if (code == RequestCode.DAY_SEARCH)
            {
                found = found.GroupBy(t => (t.time_start + _timezone * 60) / 86400).Select(day => new VNP_TIMELINE
                {
                    rec_id = day.First().rec_id,
                    recodr_id = day.First().recodr_id,
                    record_type = day.First().record_type,
                    time_start = day.Min(t => t.time_start),
                    time_end = day.Max(t => t.time_end)
                }).ToList();
            }
            foreach (uint camera in cameras)
            {
                if (found.Count == 0 || !CAMERAS.Contains(camera))
                {
                    Send(c, FrameKind.RESPONSE, ResponseCode.RESPONSE_NODATA, f.Seq, camera, new VNP_RESULT { uid = camera, value = (int)code });
                    continue;
                }
                ResponseCode result = code == RequestCode.EVENT_SEARCH ? ResponseCode.RESPONSE_RESULT_EVENT : ResponseCode.RESPONSE_RESULT_TIME;
                Send(c, FrameKind.RESPONSE, result, f.Seq, camera, found.ToArray());
            }
        }

        private void PtzMemory(Client c, Frame f, BinaryReader r, int[] ptz)
        {
            int kind = r.ReadInt32();
            ACT action = (ACT)r.ReadByte();
            int index = r.ReadInt32();
            string name = r.ReadString();

            string key = f.ObjectID + "/" + kind;
            List<Memory> list;
            if (!_memories.TryGetValue(key, out list)) _memories[key] = list = new List<Memory>();
            Memory memory = list.Find(m => m.Entry.m_nIndex == index);
            switch (action)
            {
                case ACT.SAVE:
                    if (memory == null && list.Count >= MAX_MEMORIES)
                    {
                        Result(c, f, ResponseCode.RESPONSE_PTZ_MAX, MAX_MEMORIES);
                        return;
                    }
                    if (memory == null) list.Add(memory = new Memory { Entry = new VNP_HPTZ { m_nType = kind, m_nIndex = (uint)index } });
                    memory.Entry.m_sName = new byte[32];
                    Copy(name, memory.Entry.m_sName);
                    memory.Position = (int[])ptz.Clone();
                    break;
                case ACT.USE:
                    if (memory == null)
                    {
                        Result(c, f, ResponseCode.RESPONSE_PRESET_MOVE_NODATA, index);
                        return;
                    }
                    Array.Copy(memory.Position, ptz, ptz.Length);
                    break;
                case ACT.RUN:
                case ACT.STOP:
                    Console.WriteLine("camera " + f.ObjectID + " memory kind " + kind + " index " + index + ": " + action);
                    break;
                case ACT.DELETE:
                    list.Remove(memory);
                    break;
                case ACT.DELETE_ALL:
                    list.Clear();
                    break;
            }
            Reply(c, f, ResponseCode.RESPONSE_MPTZ_PARAM_READ, new object[] { list.Count }.Concat(list.Select(m => m.Entry)).ToArray());
        }
    }
}
