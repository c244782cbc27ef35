/*
 * Drives DataManInterop against a local Nvr through the Harness and checks the text of each
 * response or event for device features: alarm output, camera rule and image reads, external
 * control, auto scan, talk and setup authority. Most tests log in first. Each request carries a
 * group and a sequence number, and the test then waits for the callback line with that group and
 * sequence. Wait only moves forward, so the checks follow the order of the requests.
 */
using System;
using System.Threading;
using DataMan.Enumerations;
using DataMan.Structs;
using DataMan.Utility;
using Xunit;

namespace DataManInterop.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void Alarm_out_control_answers_and_the_stored_status_follows()
        {
            using (Harness h = new Harness())
            {
                byte[] buf;
                // LoginWithObjects is used so that the object list has been requested and answered
                // before GetObject reads unit 201 below.
                h.LoginWithObjects();
                h.Interop.RequestAlarmOutControl(1, 201, true, 1);
                Assert.Contains("uid=201 value=1", h.Wait("RESPONSE_ALARM_OUT_READ group=1 seq=1"));
                // The stored unit is read only after the alarm response has been waited for, so
                // the status asserted below is taken after the control request has been answered.
                h.Interop.GetObject(1, 201, out buf);
                // The raw bytes are converted to VNP_BASE_UNIT to reach its status field, which
                // the control request above set to on.
                Assert.Equal(1, ((VNP_BASE_UNIT)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_BASE_UNIT))).status);
            }
        }

        [Fact]
        public void Camera_reads_answer_the_rule_the_panorama_and_ptz_images_until_stopped()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Interop.RequestGetIVRule(1, 101, 1);
                Assert.Contains("uid=101 rule_count=1 name=line crossing 101", h.Wait("RESPONSE_IV_RULE_INFO_READ group=1 seq=1"));
                h.Interop.RequestGetPanorama(1, 101, 0, 2);
                Assert.Contains("uid=101 width=64 height=16 size=1024", h.Wait("RESPONSE_PANORAMA_IMAGE group=1 seq=2"));
                h.Interop.RequestGetPtzImage(1, 101, 0, 3);
                // Waiting twice for the same group and sequence needs two separate lines, because
                // Wait resumes after the last match; this shows the PTZ image keeps coming rather
                // than arriving once.
                h.Wait("RESPONSE_PTZ_IMAGE group=1 seq=3");
                h.Wait("RESPONSE_PTZ_IMAGE group=1 seq=3");
                h.Interop.RequestGetPtzImageStop(1, 101, 0, 4);
                // After the stop request, Quiet lets images already under way arrive and then
                // asserts that no more PTZ images follow.
                h.Quiet("RESPONSE_PTZ_IMAGE");
            }
        }

        [Fact]
        public void External_control_answers_by_type_and_reports_every_value()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Interop.RequestExternalControl(1, 101, (ushort)VNPE_EXTERNAL_CONTROL.IRIS, 7, 0, 0, null, 1);
                Assert.Contains("uid=101 value=7", h.Wait("RESPONSE_EXTERNAL_CONTROL_VALUE_IRIS group=1 seq=1"));
                // The MODE control carries a four-character text payload, with 4 given as its
                // length.
                h.Interop.RequestExternalControl(1, 101, (ushort)VNPE_EXTERNAL_CONTROL.MODE, 2, 0, 4, "auto".ToCharArray(), 2);
                Assert.Contains("uid=101 value=2", h.Wait("RESPONSE_EXTERNAL_CONTROL_MODE group=1 seq=2"));
                h.Interop.RequestGetExternalControlInfo(1, 101, 3);
                // The status info reports the 7 sent for IRIS and the 2 sent for MODE in its list
                // of values, with the other entries 0.
                Assert.Contains("uid=101 value=0,0,0,7,0,2", h.Wait("RESPONSE_EXTERNAL_CONTROL_STATUS_INFO group=1 seq=3"));
            }
        }

        [Fact]
        public void Auto_scan_raises_the_answering_device()
        {
            using (Harness h = new Harness())
            {
                Environment.SetEnvironmentVariable("DATAMAN_SCAN_ADDRESS", "127.0.0.1");
                h.Interop.RequestAutoScan(1);
                // The Nvr port is chosen at run time, so the expected text is built from
                // h.Nvr.Port.
                Assert.Contains("model_name=NVR-STANDIN ip_addr=127.0.0.1 mac_addr=00:00:00:00:00:00 port=" + h.Nvr.Port, h.Wait("event IPINSTALLER"));
            }
        }

        [Fact]
        public void Talk_is_one_camera_at_a_time_and_audio_reaches_the_device()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                h.Interop.Talk(1, 101, true, 1);
                h.Wait("RESPONSE_TALK group=1 seq=1");
                h.Interop.Talk(1, 102, true, 2);
                // While camera 101 is talking, a talk request for 102 is refused, and the response
                // names 101 as the camera running.
                Assert.Contains("uid=102 value=101", h.Wait("RESPONSE_ANOTHER_CAMERA_RUNNING group=1 seq=2"));
                // Three 4-byte audio frames are sent; the count is checked only after the
                // talk-stop response has been waited for.
                for (int i = 0; i < 3; i++) h.Interop.SendAudioFrame(1, 101, 4, new byte[4]);
                h.Interop.Talk(1, 101, false, 3);
                h.Wait("RESPONSE_TALK group=1 seq=3");
                Assert.Equal(3, h.Nvr.AudioFrames);
                // Once 101 has stopped, 102 can start talking.
                h.Interop.Talk(1, 102, true, 4);
                h.Wait("RESPONSE_TALK group=1 seq=4");
            }
        }

        [Fact]
        public void Setup_authority_is_granted_held_taken_over_and_returned()
        {
            using (Harness h = new Harness())
            {
                h.Login(1);
                h.Login(2);
                // Group 1 asks first and is granted; group 2 then finds the authority held, takes
                // it over with the ABS request and finally returns it.
                h.Interop.RequestGetSetupAuth(1);
                // The enum is cast to int because the line shows the value as a number.
                Assert.EndsWith("uid=1 value=" + (int)VNPE_SETUP_AUTH.GRANTED, h.Wait("SETUP_AUTH_STATE group=1"));
                h.Interop.RequestGetSetupAuth(2);
                Assert.EndsWith("value=" + (int)VNPE_SETUP_AUTH.HELD, h.Wait("SETUP_AUTH_STATE group=2"));
                h.Interop.RequestGetABSSetupAuth(2);
                Assert.EndsWith("value=" + (int)VNPE_SETUP_AUTH.TAKEN_OVER, h.Wait("SETUP_AUTH_STATE group=2"));
                h.Interop.RequestRetSetupAuth(2);
                Assert.EndsWith("value=" + (int)VNPE_SETUP_AUTH.RETURNED, h.Wait("SETUP_AUTH_STATE group=2"));
            }
        }
    }
}
