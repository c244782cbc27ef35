/*
 * Turns messages into bytes and back for a stream link. The constructor packs its arguments into
 * Payload, ToArray and Write put a 4-byte length prefix and an 11-byte header before it, and Read
 * takes one frame off a stream. A receiver walks the payload through the reader from Args, using
 * Struct or Structs for records, in the order the sender packed them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DataMan.Enumerations;
using DataMan.Utility;

namespace DataMan
{
    /// <summary>
    /// One message between DataMan and a device: a length-prefixed frame with its kind, code, seq,
    /// object id and payload. A payload holds arguments in order: numbers and strings as BinaryWriter
    /// writes them, uint[] with its count, byte[] and VNP_* structs as their bytes.
    /// </summary>
    public class Frame
    {
        public FrameKind Kind;
        public int Code;
        public ushort Seq;
        public uint ObjectID;
        public byte[] Payload;

        public Frame(FrameKind kind, int code, ushort seq, uint objectID, params object[] args)
        {
            Kind = kind;
            Code = code;
            Seq = seq;
            ObjectID = objectID;
            Payload = Pack(args);
        }

        public static byte[] Pack(params object[] args)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            foreach (object arg in args)
            {
                // A null argument is packed as an empty string, which BinaryWriter writes as a
                // single zero length byte.
                switch (arg ?? "")
                {
                    case int i: w.Write(i); break;
                    case uint u: w.Write(u); break;
                    case ushort us: w.Write(us); break;
                    case byte b: w.Write(b); break;
                    case sbyte sb: w.Write(sb); break;
                    case bool flag: w.Write(flag); break;
                    // Strings get a 7-bit encoded length prefix before their UTF-8 bytes, so the
                    // receiver must read them back with ReadString.
                    case string s: w.Write(s); break;
                    // Raw byte arrays get no length prefix, so the receiver must know their
                    // length.
                    case byte[] bytes: w.Write(bytes); break;
                    // The count goes first as an int, then each id, so {7, 9} packs to 12 bytes.
                    case uint[] ids:
                        w.Write(ids.Length);
                        foreach (uint id in ids) w.Write(id);
                        break;
                    // Anything else, such as a VNP_* record, is marshalled to exactly
                    // Marshal.SizeOf bytes.
                    default:
                        byte[] buf = null;
                        ObjectByteArrayConverter.ObjectToByteArray(arg, ref buf);
                        w.Write(buf);
                        break;
                }
            }
            return m.ToArray();
        }

        public BinaryReader Args()
        {
            return new BinaryReader(new MemoryStream(Payload));
        }

        public static T Struct<T>(BinaryReader r)
        {
            // If fewer bytes remain than the record needs, ReadBytes returns what is left and the
            // converter zero-fills the missing fields.
            return (T)ObjectByteArrayConverter.ByteArrayToObject(r.ReadBytes(Marshal.SizeOf(typeof(T))), typeof(T));
        }

        public static List<object> Structs(BinaryReader r, Type type)
        {
            List<object> list = new List<object>();
            int size = Marshal.SizeOf(type);
            // Reads whole records only: with 8-byte VNP_RESULT records and 20 bytes left, two come
            // back and the last 4 bytes stay unread.
            while (r.BaseStream.Length - r.BaseStream.Position >= size)
            {
                list.Add(ObjectByteArrayConverter.ByteArrayToObject(r.ReadBytes(size), type));
            }
            return list;
        }

        public byte[] ToArray()
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // The prefix counts what follows it: 1 kind byte, 4 code, 2 seq and 4 object id make
            // 11, so a 5-byte payload gives 16 here and a 20-byte frame.
            w.Write(11 + Payload.Length);
            w.Write((byte)Kind);
            w.Write(Code);
            w.Write(Seq);
            w.Write(ObjectID);
            w.Write(Payload);
            return m.ToArray();
        }

        public void Write(Stream stream)
        {
            byte[] buf = ToArray();
            // The frame is built in full first and written under the stream's lock, so concurrent
            // Write calls on one stream can't interleave their bytes.
            lock (stream)
            {
                stream.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>Reads the next frame; throws EndOfStreamException when the peer closed.</summary>
        public static Frame Read(Stream stream)
        {
            byte[] head = new byte[4];
            // Each ReadExactly blocks until that many bytes arrive, so a frame is never returned
            // half-read.
            stream.ReadExactly(head);
            byte[] body = new byte[BitConverter.ToInt32(head, 0)];
            stream.ReadExactly(body);
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            // The four-argument constructor leaves Payload empty, and the next line replaces it
            // with the bytes after the 11-byte header.
            Frame f = new Frame((FrameKind)r.ReadByte(), r.ReadInt32(), r.ReadUInt16(), r.ReadUInt32());
            f.Payload = r.ReadBytes(body.Length - 11);
            return f;
        }
    }
}
