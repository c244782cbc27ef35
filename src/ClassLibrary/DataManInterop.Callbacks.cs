/*
 * Turns DataMan device events and responses into unmanaged memory and raises them through the
 * Event and Response delegates as a single pointer. OnEvent and OnResponse are the handlers that
 * the constructor in the other partial attaches to DataMan. Each one picks a branch by event or
 * response code and serializes the managed payload with ObjectByteArrayConverter or Marshal. It
 * copies the payload into HGlobal memory and points the _data field of an EventParams or
 * ResponseParams at it. That parameter struct is marshaled into a second block, and the address of
 * that block is what the subscriber receives. Every block allocated here is freed in a finally
 * right after the delegate returns, so a receiver must copy whatever it needs before returning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DataMan.EventArgs;
using DataMan.Structs;
using DataMan.InterfaceParams;
using DataMan.Enumerations;

using DataMan.Diagnostics;
using DataMan.Utility;

using DataMan;

namespace DataManInterop
{
    public partial class DataManInterop : IDataManInterop
    {

        /// <summary>
        /// Handles one DataMan event for a server group and forwards it to the Event subscribers as
        /// a pointer to a marshaled EventParams. serverID is not used in any branch. Branches that
        /// carry a payload build a data block first, then the EventParams block that points to it,
        /// and call Event with the second pointer. Exceptions from marshaling or from the
        /// subscriber are logged and swallowed, so DataMan never sees a failure from this handler.
        /// </summary>
        public void OnEvent(int serverGroupID, uint serverID, DeviceEventArgs e)
        {
            // With no subscriber attached, nothing is marshaled or allocated.
            if (Event == null) return;

            // Keepalive events are dropped here and never reach the unmanaged side.
            if (e.EventCode == EventCode.Keepalive)
            {
                return;
            }

            // An auto-scan discovery result arrives as NIW_DATAPACKET_IPINSTALLER and is repacked
            // field by field into the VNP_DEVICE_AUTOSCAN_EVENT layout that the receiver expects.
            if (e.EventCode == EventCode.IPINSTALLER)
            {
                NIW_DATAPACKET_IPINSTALLER d = e.Data as NIW_DATAPACKET_IPINSTALLER;
                VNP_DEVICE_AUTOSCAN_EVENT scanEvent = new VNP_DEVICE_AUTOSCAN_EVENT();

                // Each character array is copied only up to the shorter of the two lengths, so a
                // longer source is truncated instead of overrunning the destination. For example,
                // a 40-byte name copied into a 32-byte field keeps its first 32 bytes. A shorter
                // source leaves the remaining destination bytes as the new struct initialized
                // them.
                int sz = d.chName.Length > scanEvent.device_name.Length ? scanEvent.device_name.Length : d.chName.Length;
                Array.Copy(d.chName, scanEvent.device_name, sz);

                sz = d.chModel.Length > scanEvent.model_name.Length ? scanEvent.model_name.Length : d.chModel.Length;
                Array.Copy(d.chModel, scanEvent.model_name, sz);

                sz = d.chIPAddress.Length > scanEvent.ip_addr.Length ? scanEvent.ip_addr.Length : d.chIPAddress.Length;
                Array.Copy(d.chIPAddress, scanEvent.ip_addr, sz);

                sz = d.chMacAddress.Length > scanEvent.mac_addr.Length ? scanEvent.mac_addr.Length : d.chMacAddress.Length;
                Array.Copy(d.chMacAddress, scanEvent.mac_addr, sz);

                scanEvent.port = d.ushDevicePort;
                scanEvent.http_port = d.ushHttpPort;

                // The byte buffer is sized from the marshaled layout of the target struct, so
                // ObjectToByteArray fills exactly one struct image.
                byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_DEVICE_AUTOSCAN_EVENT))];
                ObjectByteArrayConverter.ObjectToByteArray(scanEvent, ref buf);

                // Two separate blocks are needed: ip holds the payload, and i2 holds the
                // EventParams whose _data field stores ip.
                IntPtr ip = Marshal.AllocHGlobal(buf.Length);
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventParams)));
                try
                {
                    Marshal.Copy(buf, 0, ip, buf.Length);

                    // The timezone and daylight values travel with this event so the receiver can
                    // interpret any times in the payload.
                    EventParams _e = new EventParams
                    {
                        _serverGroupID	= serverGroupID,
                        _eventCode		= e.EventCode,
                        _desc			= e.Description,
                        _tzone			= e.Timezone,
                        _dst			= e.Daylight,
                        _data			= ip
                    };

                    // The struct is written into fresh memory, so the third argument is false and
                    // no old contents are released first.
                    Marshal.StructureToPtr(_e, i2, false);

                    // The subscriber runs synchronously on this thread and sees valid memory only
                    // until it returns, because the finally below frees both blocks.
                    Event(i2);
                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnEvent]");
                }
                finally
                {
                    // i2 is released before ip, and neither is freed while the callback is still
                    // running.
                    Marshal.FreeHGlobal(i2);
                    Marshal.FreeHGlobal(ip);
                }
            }
            else if (e.EventCode == EventCode.CONNECT_TRY)
            {
                // Connection attempts are not reported, the same as keepalives.
                return;
            }
            else if (e.EventCode == EventCode.DISCONNECT ||
                e.EventCode == EventCode.CONNECTED ||
                e.EventCode == EventCode.LOGGED ||
                e.EventCode == EventCode.LOGOUT ||
                e.EventCode == EventCode.NOTICE_REMOVED ||
                e.EventCode == EventCode.MEDIA_OPEN_FAIL)
            {
                // These connection-state codes carry a single marshalable object. Its size is
                // taken from the runtime object itself, so different event codes may deliver
                // structs of different sizes.
                object en = e.Data;

                byte[] buf = new byte[Marshal.SizeOf(en)];
                ObjectByteArrayConverter.ObjectToByteArray(en, ref buf);

                IntPtr ip = Marshal.AllocHGlobal(buf.Length);
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventParams)));
                try
                {
                    Marshal.Copy(buf, 0, ip, buf.Length);

                    EventParams _e = new EventParams
                    {
                        _serverGroupID = serverGroupID,
                        _eventCode = e.EventCode,
                        _desc = e.Description,
                        _tzone = e.Timezone,
                        _dst = e.Daylight,
                        _data = ip
                    };

                    Marshal.StructureToPtr(_e, i2, false);

                    Event(i2);

                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnEvent]");

                }
                finally
                {
                    Marshal.FreeHGlobal(i2);
                    Marshal.FreeHGlobal(ip);
                }
            }
            else if (e.EventCode == EventCode.MASTER_SERVER_INFO)
            {
                // The master server list is a list of VNP_BASE_UNIT. It is packed as an
                // ObjectList: a count plus a pointer to a contiguous array of fixed-size slots.
                List<VNP_BASE_UNIT> d = e.Data as List<VNP_BASE_UNIT>;
                ObjectList mem = new ObjectList();
                mem._count = d.Count;


                // No array is allocated for an empty list, so _objs keeps its default zero value
                // and _count is 0.
                if (d.Count > 0)
                {
                    mem._objs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_BASE_UNIT)) * d.Count);
                }

                IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectList)));
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventParams)));
                try
                {
                    // The scratch buffer starts at the base size and grows when an entry's runtime
                    // type marshals larger than the base struct.
                    byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_BASE_UNIT))];
                    int count = 0;
                    foreach (VNP_BASE_UNIT en in d)
                    {
                        int size = Marshal.SizeOf(en);
                        if (size > buf.Length) buf = new byte[size];

                        ObjectByteArrayConverter.ObjectToByteArray(en, ref buf);

                        // Only the first SizeOf(VNP_BASE_UNIT) bytes of each entry are copied, so
                        // every slot holds the base portion at stride B. With B = 64, for example,
                        // the third entry (count 2) starts at _objs + 128.
                        Marshal.Copy(buf, 0, mem._objs + Marshal.SizeOf(typeof(VNP_BASE_UNIT)) * (count++), Marshal.SizeOf(typeof(VNP_BASE_UNIT)));
                    }
                    // The ObjectList is written only after the array is filled, so the pointer and
                    // count it carries describe completed data.
                    Marshal.StructureToPtr(mem, ip, false);

                    // Unlike the connection events, this parameter struct carries no timezone or
                    // daylight value.
                    EventParams _e = new EventParams
                    {
                        _serverGroupID = serverGroupID,
                        _eventCode = e.EventCode,
                        _desc = e.Description,
                        _data = ip
                    };

                    Marshal.StructureToPtr(_e, i2, false);

                    Event(i2);
                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnEvent]");
                }
                finally
                {
                    Marshal.FreeHGlobal(i2);
                    Marshal.FreeHGlobal(ip);
                    // The array block is freed last. For an empty list this frees a zero pointer,
                    // which FreeHGlobal ignores.
                    Marshal.FreeHGlobal(mem._objs);
                }
            }
            else if (e.EventCode == EventCode.EVENT_LOG_HTTP ||
                    e.EventCode == EventCode.ALARM_LOG_HTTP ||
                    e.EventCode == EventCode.IV_LOG_HTTP ||
                    e.EventCode == EventCode.CLIENT_CONNECT_LOG_HTTP)
            {
                // The HTTP log codes use the same count-plus-array packing as the master server
                // list, with VNP_LOG_ITEM slots.
                List<VNP_LOG_ITEM> d = e.Data as List<VNP_LOG_ITEM>;
                LogList mem = new LogList();
                mem._count = d.Count;


                if (d.Count > 0)
                {
                    mem._logs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_LOG_ITEM)) * d.Count);
                }

                IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LogList)));
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventParams)));
                try
                {
                    byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_LOG_ITEM))];
                    int count = 0;
                    foreach (VNP_LOG_ITEM en in d)
                    {

                        // Log items are treated as fixed size, so the buffer is never resized and
                        // each item fills exactly one slot.
                        ObjectByteArrayConverter.ObjectToByteArray(en, ref buf);

                        Marshal.Copy(buf, 0, mem._logs + Marshal.SizeOf(typeof(VNP_LOG_ITEM)) * (count++), Marshal.SizeOf(typeof(VNP_LOG_ITEM)));
                    }
                    Marshal.StructureToPtr(mem, ip, false);

                    EventParams _e = new EventParams
                    {
                        _serverGroupID = serverGroupID,
                        _eventCode = e.EventCode,
                        _desc = e.Description,
                        _data = ip
                    };

                    Marshal.StructureToPtr(_e, i2, false);

                    Event(i2);
                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnEvent]");
                }
                finally
                {
                    Marshal.FreeHGlobal(i2);
                    Marshal.FreeHGlobal(ip);
                    Marshal.FreeHGlobal(mem._logs);
                }
            }
            else if (e.EventCode == EventCode.SETUP_AUTH_STATE)
            {
                // The setup authorization state is marshaled directly from the data object with
                // StructureToPtr, without going through a byte buffer.
                IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(e.Data));
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                try
                {                    
                    Marshal.StructureToPtr(e.Data, ip, false);
                    EventParams _e = new EventParams
                    {
                        _serverGroupID              = serverGroupID,
                        _eventCode                   = e.EventCode,
                        _desc                       = e.Description,
                        _data                       = ip
                    };
                    Marshal.StructureToPtr(_e, i2, false);

                    Event(i2);

                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                }
                finally
                {
                    Marshal.FreeHGlobal(i2);
                    Marshal.FreeHGlobal(ip);
                }
            }
            else
            {
                // Any other event code is forwarded with only the group, code and description.
                // _data stays at its default, so the receiver gets no payload pointer.
                IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventParams)));
                try
                {
                    EventParams _e = new EventParams
                    {
                        _serverGroupID = serverGroupID,
                        _eventCode = e.EventCode,
                        _desc = e.Description
                    };

                    Marshal.StructureToPtr(_e, i2, false);

                    Event(i2);
                }
                catch (Exception ex)
                {
                    NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnEvent]");
                }
                finally
                {
                    Marshal.FreeHGlobal(i2);
                }
            }
        }

        /// <summary>
        /// Handles one DataMan response and forwards it to the Response subscribers as a pointer to
        /// a marshaled ResponseParams. _seq carries the request's sequence number so the caller can
        /// match the response to its request. Each case packs its payload the way the receiver
        /// expects for that response code. Every allocated block is freed once Response returns.
        /// </summary>
        public void OnResponse(int serverGroupID, uint serverID, DeviceEventArgs e)
        {
            // Nothing is built when no Response subscriber is attached.
            if (Response == null) return;

            switch (e.ResponseCode)
            {
                // The disk list comes in as VNP_BASE_UNIT items, but the array is sized and
                // strided in VNP_DISK_INFO units, because each slot holds a full disk record.
                case ResponseCode.RESPONSE_DISK_INFO:
                    {
                        List<VNP_BASE_UNIT> d = e.Data as List<VNP_BASE_UNIT>;
                        ObjectList mem = new ObjectList();
                        mem._count = d.Count;
                        

                        if (d.Count > 0)
                        {
                            mem._objs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_DISK_INFO)) * d.Count);
                        }

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectList)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_DISK_INFO))];
                            int count = 0;
                            foreach (VNP_BASE_UNIT en in d)
                            {
                                // Entries that are not VNP_DISK_INFO are skipped and do not
                                // advance count, so the disk records stay packed with no gaps
                                // between them.
                                VNP_DISK_INFO disk = en as VNP_DISK_INFO;

                                if (disk != null)
                                {
                                    ObjectByteArrayConverter.ObjectToByteArray(disk, ref buf);

                                    Marshal.Copy(buf, 0, mem._objs + Marshal.SizeOf(typeof(VNP_DISK_INFO)) * (count++), Marshal.SizeOf(typeof(VNP_DISK_INFO)));
                                }
                            }
                            Marshal.StructureToPtr(mem, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                            Marshal.FreeHGlobal(mem._objs);
                        }

                    }
                    break;
                // These playback and decode responses carry one MediaItem, which is marshaled
                // directly into its own block.
                case ResponseCode.RESPONSE_AUDIO_VIDEO_DECODE:
                case ResponseCode.RESPONSE_PLAY_EVENT:
                case ResponseCode.RESPONSE_AUDIOONLY_DECODE:
                case ResponseCode.RESPONSE_AUDIOSYNC_DECODE:
                    {
                        MediaItem d = e.Data as MediaItem;

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MediaItem)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            Marshal.StructureToPtr(d, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                // File and image responses carry one VNP_RECORD, marshaled the same way as a
                // MediaItem.
                case ResponseCode.RESPONSE_COMMON_FILE:
                case ResponseCode.RESPONSE_IMAGE_JPG:
                case ResponseCode.RESPONSE_IMAGE_PNG:
                case ResponseCode.RESPONSE_IMAGE_BMP:
                    {
                        VNP_RECORD d = e.Data as VNP_RECORD;

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_RECORD)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            Marshal.StructureToPtr(d, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_RESULT_TIME:
                case ResponseCode.RESPONSE_RESULT_TIME_FOR_INVERSE:
                case ResponseCode.RESPONSE_RESULT_EVENT:
                case ResponseCode.RESPONSE_RESULT_EVENT_FOR_INVERSE:
                    {
                        // Only the first VNP_RESULT_TIME in the list is forwarded. Its timeline
                        // entries are flattened into one buffer: an EX_VNP_RESULT_TIME header
                        // followed immediately by the VNP_TIMELINE records.
                        var d = e.Data as List<VNP_RESULT_TIME>;

                        VNP_RESULT_TIME resultTime = d[0];
                        Int32 numTimeline = resultTime.timeline.Count;
                        // Buffer size is header plus one timeline size per entry. With a header of
                        // H bytes, timelines of T bytes and 3 entries, the buffer is H + 3T bytes,
                        // and the entries start at H, H + T and H + 2T.
                        byte[] buf = new byte[Marshal.SizeOf(typeof(EX_VNP_RESULT_TIME)) + Marshal.SizeOf(typeof(VNP_TIMELINE)) * numTimeline];

                        byte[] headerBuf = new byte[Marshal.SizeOf(typeof(EX_VNP_RESULT_TIME))];

                        EX_VNP_RESULT_TIME header = new EX_VNP_RESULT_TIME();
                        // header.count tells the receiver how many timeline records follow the
                        // header.
                        header.count = (uint)numTimeline;

                        // The object name is copied into the fixed header field and truncated to
                        // the field's length when it is longer.
                        byte[] nameBytes = ObjectByteArrayConverter.StringToByte(resultTime.Object_name);
                        if (nameBytes.Length < header.Object_name.Length) Array.Copy(nameBytes, header.Object_name, nameBytes.Length);
                        else Array.Copy(nameBytes, header.Object_name, header.Object_name.Length);

                        // The camera's oid is read from DataMan's object store using the result's
                        // uid and copied into the header's Object_ID.
                        VNP_CAMERA camera = (VNP_CAMERA)_dataMan.GetObject(serverGroupID, resultTime.uid);
                        Array.Copy(camera.oid, header.Object_ID, camera.oid.Length);

                        ObjectByteArrayConverter.ObjectToByteArray(header, ref headerBuf);
                        Array.Copy(headerBuf, buf, Marshal.SizeOf(typeof(EX_VNP_RESULT_TIME)));

                        int pos = Marshal.SizeOf(typeof(EX_VNP_RESULT_TIME));

                        // Each timeline entry is copied into a new VNP_TIMELINE one field at a
                        // time, serialized, and placed at the running offset pos, which advances
                        // by one record size per entry.
                        for (int index = 0; index < numTimeline; index++)
                        {
                            VNP_TIMELINE tl = new VNP_TIMELINE();
                            tl.rec_id = resultTime.timeline[index].rec_id;
                            tl.recodr_id = resultTime.timeline[index].recodr_id;
                            tl.recodr_iv_type = resultTime.timeline[index].recodr_iv_type;
                            tl.record_type = resultTime.timeline[index].record_type;
                            tl.time_end = resultTime.timeline[index].time_end;
                            tl.time_start = resultTime.timeline[index].time_start;

                            byte[] timelineBuf = new byte[Marshal.SizeOf(typeof(VNP_TIMELINE))];
                            ObjectByteArrayConverter.ObjectToByteArray(tl, ref timelineBuf);
                            Array.Copy(timelineBuf, 0, buf, pos, timelineBuf.Length);

                            pos += Marshal.SizeOf(typeof(VNP_TIMELINE));
                        }

                        // The flattened buffer is copied into unmanaged memory in a single block,
                        // so the header and records arrive contiguous.
                        IntPtr ip = Marshal.AllocHGlobal(buf.Length);
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            Marshal.Copy(buf, 0, ip, buf.Length);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _tzone = e.Timezone,
                                _dst = e.Daylight,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_FILE_COPY:
                case ResponseCode.RESPONSE_PROGRESS_BAR:
                case ResponseCode.RESPONSE_SNAPSHOP:
                case ResponseCode.RESPONSE_IV_AREA_PROGRESS:
                    {
                        // These progress-style responses carry a bool. It is passed as the pointer
                        // value itself, 1 for true and 0 for false, not as the address of
                        // allocated memory.
                        IntPtr ip = (bool)e.Data ? (IntPtr)1 : (IntPtr)0;
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);
                            
                           Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            // Only the parameter block is freed, because the bool value above was
                            // never allocated.
                            Marshal.FreeHGlobal(i2);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_COMMON_FILE_TRANSFER:
                case ResponseCode.RESPONSE_IMAGE_JPG_TRANSFER:
                case ResponseCode.RESPONSE_IMAGE_PNG_TRANSFER:
                case ResponseCode.RESPONSE_IMAGE_BMP_TRANSFER:
                case ResponseCode.RESPONSE_PROGRESS_BAR_FILE_TRANSFER:
                case ResponseCode.RESPONSE_SNAPSHOP_TRANSFER:
                case ResponseCode.RESPONSE_BACKUP_MOVIE_BACKUP:
                case ResponseCode.RESPONSE_BACKUP_JPG_BACKUP:
                case ResponseCode.RESPONSE_BACKUP_FILE_BACKUP:
                    {
                        // Transfer and backup responses carry a FileTransfer struct, which is
                        // marshaled directly.
                        FileTransfer d = e.Data as FileTransfer;

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileTransfer)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            Marshal.StructureToPtr(d, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_EVENT_LOG:
                case ResponseCode.RESPONSE_ALARM_LOG:
                    {
                        // Event and alarm log responses use the same count-plus-array LogList
                        // packing as the HTTP log events.
                        List<VNP_LOG_ITEM> d = e.Data as List<VNP_LOG_ITEM>;
                        LogList mem = new LogList();
                        mem._count = d.Count;
                        

                        if (d.Count > 0)
                        {
                            mem._logs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_LOG_ITEM)) * d.Count);
                        }

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LogList)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_LOG_ITEM))];
                            int count = 0;
                            foreach (VNP_LOG_ITEM en in d)
                            {
                                ObjectByteArrayConverter.ObjectToByteArray(en, ref buf);

                                Marshal.Copy(buf, 0, mem._logs + Marshal.SizeOf(typeof(VNP_LOG_ITEM)) * (count++), Marshal.SizeOf(typeof(VNP_LOG_ITEM)));
                            }
                            Marshal.StructureToPtr(mem, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);
                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                            Marshal.FreeHGlobal(mem._logs);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_IV_RULE_INFO_READ:
                    {
                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_IV_RULE_INFO)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            // The IV rule arrives as raw bytes. It is first rebuilt as a
                            // VNP_IV_RULE_INFO and then marshaled, so the receiver gets the
                            // struct's marshaled layout.
                            VNP_IV_RULE_INFO d = (VNP_IV_RULE_INFO)ObjectByteArrayConverter.ByteArrayToObject(e.Data as byte[], typeof(VNP_IV_RULE_INFO));
                            Marshal.StructureToPtr(d, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_SEARCH_CAMERA_COMPLETE:
                    {
                        // The camera search result is packed into an ObjectList with slots sized
                        // for VNP_CAMERA, so each slot holds a full camera record.
                        List<VNP_BASE_UNIT> d = e.Data as List<VNP_BASE_UNIT>;
                        ObjectList mem = new ObjectList();
                        mem._count = d.Count;
                        

                        if (d.Count > 0)
                        {
                            mem._objs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_CAMERA)) * d.Count);
                        }

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectList)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_CAMERA))];
                            int count = 0;
                            foreach (VNP_BASE_UNIT en in d)
                            {
                                // Non-camera entries are skipped without consuming a slot.
                                VNP_CAMERA camera = en as VNP_CAMERA;

                                if (camera != null)
                                {
                                    ObjectByteArrayConverter.ObjectToByteArray(camera, ref buf);

                                    Marshal.Copy(buf, 0, mem._objs + Marshal.SizeOf(typeof(VNP_CAMERA)) * (count++), Marshal.SizeOf(typeof(VNP_CAMERA)));
                                }
                            }
                            Marshal.StructureToPtr(mem, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                            Marshal.FreeHGlobal(mem._objs);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_PRESS:
                case ResponseCode.RESPONSE_FAIL:
                case ResponseCode.RESPONSE_NODATA:
                case ResponseCode.RESPONSE_PRESET_MOVE_NODATA:
                case ResponseCode.RESPONSE_PTZ_MAX:
                case ResponseCode.RESPONSE_ANOTHER_CAMERA_RUNNING:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_W_B:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_A_F:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_ZOOM:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_IRIS:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_VALUE_SHUTTER:
                    {
                        // These status responses carry an optional marshalable object. When it is
                        // null, nothing is allocated and Response is not raised for this code.
                        object resp = e.Data;
                        if (resp != null)
                        {
                            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(resp));
                            IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                            try
                            {
                                Marshal.StructureToPtr(resp, ip, false);

                                ResponseParams _e = new ResponseParams
                                {
                                    _serverGroupID = serverGroupID,
                                    _seq = e.Seq,
                                    _responseCode = e.ResponseCode,
                                    _desc = e.Description,
                                    _data = ip
                                };

                                Marshal.StructureToPtr(_e, i2, false);

                                Response(i2);
                            }
                            catch (Exception ex)
                            {
                                NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                            }
                            finally
                            {
                                Marshal.FreeHGlobal(i2);
                                Marshal.FreeHGlobal(ip);
                            }
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_LOGIN:
                    {
                        // The login response is raised only when the data is an object array
                        // holding the login result at index 0 and the timezone info at index 1.
                        if (e.Data is object[])
                        {
                            byte[] buf_login = new byte[Marshal.SizeOf(typeof(VNP_RES_LOGIN))];
                            object d_login = ((object[])e.Data)[0] as VNP_RES_LOGIN;
                            ObjectByteArrayConverter.ObjectToByteArray(d_login, ref buf_login);

                            byte[] buf_tzone = new byte[Marshal.SizeOf(typeof(VNP_RES_TIMEZONE_INFO))];
                            object d_tzone = ((object[])e.Data)[1] as VNP_RES_TIMEZONE_INFO;
                            ObjectByteArrayConverter.ObjectToByteArray(d_tzone, ref buf_tzone);

                            // The two structs are placed back to back. With a login struct of L
                            // bytes, the timezone struct begins at offset L, and the whole block
                            // is L plus the timezone size.
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_RES_LOGIN)) + Marshal.SizeOf(typeof(VNP_RES_TIMEZONE_INFO))];

                            Buffer.BlockCopy(buf_login, 0, buf, 0, Marshal.SizeOf(typeof(VNP_RES_LOGIN)));
                            Buffer.BlockCopy(buf_tzone, 0, buf, Marshal.SizeOf(typeof(VNP_RES_LOGIN)), Marshal.SizeOf(typeof(VNP_RES_TIMEZONE_INFO)));

                            IntPtr ip = Marshal.AllocHGlobal(buf.Length);
                            IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                            try
                            {
                                Marshal.Copy(buf, 0, ip, buf.Length);

                                ResponseParams _e = new ResponseParams
                                {
                                    _serverGroupID = serverGroupID,
                                    _seq = e.Seq,
                                    _responseCode = e.ResponseCode,
                                    _desc = e.Description,
                                    _data = ip,
                                    _tzone = e.Timezone,
                                    _dst = e.Daylight
                                };

                                Marshal.StructureToPtr(_e, i2, false);

                                Response(i2);
                            }
                            catch (Exception ex)
                            {
                                NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                            }
                            finally
                            {
                                Marshal.FreeHGlobal(i2);
                                Marshal.FreeHGlobal(ip);
                            }
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_XEL_COMPLETE:
                case ResponseCode.RESPONSE_ALARM_IN_READ:
                case ResponseCode.RESPONSE_ALARM_OUT_READ:
                case ResponseCode.RESPONSE_SCHEDULE_READ:
                case ResponseCode.RESPONSE_MEDIA_OPEN:
                case ResponseCode.RESPONSE_INFO_READ:
                case ResponseCode.RESPONSE_VERSION_INFO_READ:
                case ResponseCode.RESPONSE_DRO_READ:
                case ResponseCode.RESPONSE_BUZZER_READ:
                case ResponseCode.RESPONSE_IP_READ:
                case ResponseCode.RESPONSE_HTTP_READ:
                case ResponseCode.RESPONSE_MAIL_READ:
                case ResponseCode.RESPONSE_MPTZ_PARAM_READ:
                case ResponseCode.RESPONSE_PANORAMA_IMAGE:
                case ResponseCode.RESPONSE_PTZ_IMAGE:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_MODE:
                case ResponseCode.RESPONSE_EXTERNAL_CONTROL_STATUS_INFO:
                case ResponseCode.RESPONSE_START_RECORDING:
                case ResponseCode.RESPONSE_STOP_RECORDING:
                case ResponseCode.RESPONSE_SET_PTZ_POS:

                case ResponseCode.RESPONSE_GET_PTZ_POS:
                    {
                        // These responses already come as raw bytes. The bytes are copied into
                        // unmanaged memory unchanged, along with the timezone and daylight values.
                        byte[] d = e.Data as byte[];

                        IntPtr ip = Marshal.AllocHGlobal(d.Length);
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            Marshal.Copy(d, 0, ip, d.Length);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip,
                                _tzone = e.Timezone,
                                _dst = e.Daylight
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }

                    }
                    break;
                case ResponseCode.RESPONSE_CAMERA_OPEN:
                    {
                        List<VNP_BASE_UNIT> d = e.Data as List<VNP_BASE_UNIT>;
                        ObjectList mem = new ObjectList();
                        mem._count = d.Count;


                        if (d.Count > 0)
                        {
                            // The block is made at least as large as one VNP_NVR, so the NVR
                            // record fits even when the list has only one entry and VNP_NVR is
                            // larger than the base slot.
                            mem._objs = Marshal.AllocHGlobal(Math.Max(Marshal.SizeOf(typeof(VNP_BASE_UNIT)) * d.Count, Marshal.SizeOf(typeof(VNP_NVR))));
                        }

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectList)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_BASE_UNIT))];
                            foreach (VNP_BASE_UNIT en in d)
                            {
                                // Only the first entry whose type is VNPE_NVR is forwarded. It
                                // goes into slot 0, _count is reset to 1, and the loop stops.
                                if (en.type == (Int32)VNPE_OBJECT_TYPE.VNPE_NVR)
                                {

                                    VNP_NVR nvr = en as VNP_NVR;

                                    int sz = Marshal.SizeOf(nvr);
                                    if (sz > buf.Length) buf = new byte[sz];

                                    ObjectByteArrayConverter.ObjectToByteArray(nvr, ref buf);

                                    Marshal.Copy(buf, 0, mem._objs, Marshal.SizeOf(typeof(VNP_NVR)));
                                    mem._count = 1;
                                    break;
                                }
                            }
                            Marshal.StructureToPtr(mem, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                            Marshal.FreeHGlobal(mem._objs);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_NVR_INFO:
                case ResponseCode.RESPONSE_CAMERA_INFO:
                case ResponseCode.RESPONSE_ALARM_IN_INFO:
                case ResponseCode.RESPONSE_ALARM_OUT_INFO:
                case ResponseCode.RESPONSE_SCHEDULE_INFO:
                case ResponseCode.RESPONSE_DISK_MANAGE_INFO:
                case ResponseCode.RESPONSE_PTZ_INFO:
                case ResponseCode.RESPONSE_FOCUS_INFO:
                case ResponseCode.RESPONSE_SCHEDULE_CONTROL_INFO:
                case ResponseCode.RESPONSE_SEQUENCE_INFO:
                    {
                        List<VNP_BASE_UNIT> d = e.Data as List<VNP_BASE_UNIT>;
                        ObjectList mem = new ObjectList();
                        mem._count = d.Count;


                        if (d.Count > 0)
                        {
                            mem._objs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_BASE_UNIT)) * d.Count);
                        }

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectList)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_BASE_UNIT))];
                            int count = 0;
                            foreach (VNP_BASE_UNIT en in d)
                            {

                                int sz = Marshal.SizeOf(en);
                                if (sz > buf.Length) buf = new byte[sz];

                                ObjectByteArrayConverter.ObjectToByteArray(en, ref buf);

                                Marshal.Copy(buf, 0, mem._objs + Marshal.SizeOf(typeof(VNP_BASE_UNIT)) * (count++), Marshal.SizeOf(typeof(VNP_BASE_UNIT)));

                            }
                            Marshal.StructureToPtr(mem, ip, false);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                            Marshal.FreeHGlobal(mem._objs);
                        }
                    }
                    break;
                case ResponseCode.RESPONSE_OVERLAP_TRACK:
                    {
                        // The overlap track result is serialized with ObjectByteArrayConverter and
                        // copied into its own block.
                        VNP_OVERLAP_TRACK overlapTrack = e.Data as VNP_OVERLAP_TRACK;

                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VNP_OVERLAP_TRACK)));
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            byte[] buf = new byte[Marshal.SizeOf(typeof(VNP_OVERLAP_TRACK))];
                            ObjectByteArrayConverter.ObjectToByteArray(overlapTrack, ref buf);
                            Marshal.Copy(buf, 0, ip, buf.Length);

                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description,
                                _data = ip
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                            Marshal.FreeHGlobal(ip);
                        }
                    }
                    break;
                default:
                    {
                        // Unlisted response codes are forwarded with sequence, code and
                        // description only, and no data pointer.
                        IntPtr i2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ResponseParams)));
                        try
                        {
                            ResponseParams _e = new ResponseParams
                            {
                                _serverGroupID = serverGroupID,
                                _seq = e.Seq,
                                _responseCode = e.ResponseCode,
                                _desc = e.Description
                            };

                            Marshal.StructureToPtr(_e, i2, false);

                            Response(i2);

                        }
                        catch (Exception ex)
                        {
                            NiwDebug.WriteLine(ex.ToString(), "[IDataManAccessImpl.OnResponse]");

                        }
                        finally
                        {
                            Marshal.FreeHGlobal(i2);
                        }
                    }
                    break;
            }

        }

    }
}
