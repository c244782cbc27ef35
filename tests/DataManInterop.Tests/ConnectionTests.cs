using System;
using DataMan.Enumerations;
using DataMan.Structs;
using DataMan.Utility;
using NvrStandIn;
using Xunit;

namespace DataManInterop.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Version_is_the_DataMan_assembly_version_and_each_sequence_is_new()
        {
            DataManInterop interop = new DataManInterop();
            Assert.Equal(typeof(DataMan.DataMan).Assembly.GetName().Version.ToString(), interop.Version);
            // Reading Sequence twice must give two different values, because each read hands out a
            // new sequence.
            Assert.NotEqual(interop.Sequence, interop.Sequence);
        }

        [Fact]
        public void Connect_logs_in_with_the_device_timezone_and_disconnect_logs_out()
        {
            using (Harness h = new Harness())
            {
                h.Interop.Connect(1, "127.0.0.1", h.Nvr.Port, Harness.USER, Harness.PASSWORD, 0, 0);
                h.Wait("event CONNECTED group=1");
                string login = h.Wait("RESPONSE_LOGIN");
                // The 540 is the timezone the Nvr was built with, sent by its TimezoneInfo. The
                // mode=0 is the mode byte the Nvr reads from the login request and echoes back.
                Assert.Contains("tz=540 dst=0 : uid=1 mode=0 timezone=540 daylight=0", login);
                Assert.EndsWith(": 1", h.Wait("event LOGGED"));
                h.Interop.Disconnect(1);
                Assert.EndsWith(": 1", h.Wait("event LOGOUT"));
            }
        }

        [Fact]
        public void Wrong_password_fails_then_disconnects()
        {
            using (Harness h = new Harness())
            {
                h.Interop.Connect(1, "127.0.0.1", h.Nvr.Port, Harness.USER, "wrong", 0, 0);
                // On a bad password the Nvr answers RESPONSE_FAIL with value set to the LOGIN
                // request code, then closes the socket, which raises the DISCONNECT awaited next.
                Assert.Contains("uid=1 value=" + (int)RequestCode.LOGIN, h.Wait("RESPONSE_FAIL"));
                h.Wait("event DISCONNECT");
            }
        }

        [Fact]
        public void Reconnect_retries_until_the_device_listens()
        {
            using (Harness h = new Harness())
            {
                int port = h.Nvr.Port;
                // Disposing stops the listener, so the first attempt fails. A new Nvr on the same
                // port then lets a later attempt log in within the longer 8000 wait.
                h.Nvr.Dispose();
                h.Interop.Connect(1, "127.0.0.1", port, Harness.USER, Harness.PASSWORD, 0, 1);
                h.Wait("event DISCONNECT");
                h.Nvr = new Nvr(port, Harness.USER, Harness.PASSWORD, 540);
                h.Wait("event LOGGED", 8000);
            }
        }

        [Fact]
        public void Object_list_is_raised_per_kind_and_stored()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Interop.RequestObjectList(1, 9);
                // seq=9 is the sequence passed to RequestObjectList, which Reply copies back from
                // the request frame.
                Assert.Contains("seq=9 desc= tz=0 dst=0 : count=1 | uid=1 name=NVR", h.Wait("RESPONSE_NVR_INFO"));
                // Four cameras and two alarm outputs match the CAMERAS and ALARM_OUTS arrays of
                // Nvr.
                Assert.Contains("count=4 | uid=101 name=Camera 1 | uid=102", h.Wait("RESPONSE_CAMERA_INFO"));
                Assert.Contains("count=2 | uid=201 name=Alarm out 1", h.Wait("RESPONSE_ALARM_OUT_INFO"));
                Assert.Contains("count=4 | uid=101 name=PTZ 1", h.Wait("RESPONSE_PTZ_INFO"));
                Assert.Contains("count=1 | uid=301 name=Disk 1", h.Wait("RESPONSE_DISK_INFO"));

                byte[] buf;
                h.Interop.GetObject(1, 101, out buf);
                VNP_CAMERA camera = (VNP_CAMERA)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_CAMERA));
                Assert.Equal("Camera 1", ObjectByteArrayConverter.ByteArrayToString(camera.name));
                // "CAM-101" is the oid the Nvr builds as "CAM-" plus the camera uid.
                Assert.Equal("CAM-101", ObjectByteArrayConverter.ByteArrayToString(camera.oid));
                h.Interop.GetObjectSubInfo(1, 101, (byte)VNPE_OBJECT_TYPE.VNPE_PTZ, 0, out buf);
                Assert.Equal("PTZ 1", ObjectByteArrayConverter.ByteArrayToString(((VNP_BASE_UNIT)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_BASE_UNIT))).name));
                h.Interop.GetObject(1, 999, out buf);
                // Uid 999 was never listed by the device, so no stored object is found and buf
                // comes back null.
                Assert.Null(buf);
            }
        }

        [Fact]
        public void Timezone_and_server_time_come_from_the_device()
        {
            using (Harness h = new Harness())
            {
                int timezone;
                byte daylight;
                uint time;
                h.Login();
                h.Interop.GetTimezoneInfo(1, 101u, out timezone, out daylight);
                Assert.Equal(540, timezone);
                h.Interop.GetServerTime(1, out time);
                // Server time is the device's current Unix time, so it must fall within the two
                // seconds before now.
                Assert.InRange((long)time, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Assert.Equal(0, h.Interop.RequestMediaOpen(7, 1, 101, 0, 0, 0, 0, false, 1));
                h.Interop.GetTimezoneInfo(7, out timezone, out daylight);
                Assert.Equal(540, timezone);
                h.Interop.RequestGetTimeZoneInformation(1);
                // RESPONSE_INFO_READ is the Nvr's answer to GET_TIMEZONE_INFO, and it carries the
                // same timezone.
                Assert.Contains(": timezone=540 daylight=0 time=", h.Wait("RESPONSE_INFO_READ"));
            }
        }
    }
}
