/*
 * Checks search and recording features through DataManInterop against the Nvr: search authority
 * held by one group at a time; time, event and day searches over recent hours; manual recording
 * and overlap track counts; and a reconnect after a power restart. Times are Unix seconds aligned
 * to the current hour, so the expected ranges are built from Hour.
 */
using System;
using System.Linq;
using DataMan;
using DataMan.Structs;
using DataManInterface;
using NvrStandIn;
using Xunit;

namespace DataManInterop.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// The current Unix time is rounded down to the whole hour by integer division, e.g. 10:37
        /// becomes 10:00; as a static field it is set once for the class.
        /// </summary>
        private static readonly int Hour = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 * 3600);

        [Fact]
        public void Search_authority_is_held_by_one_client_at_a_time()
        {
            using (Harness h = new Harness())
            {
                h.Login(1);
                h.Login(2);
                h.Interop.RequestSearchAuthority(1, 1, true, 1);
                Assert.Contains("group=1 seq=1", h.Wait("RESPONSE_SEARCH_AUTHORITY"));
                // While group 1 holds the authority, group 2's request fails with RESPONSE_FAIL
                // naming uid 1.
                h.Interop.RequestSearchAuthority(2, 1, true, 2);
                Assert.Contains("group=2 seq=2 desc= tz=0 dst=0 : uid=1 value=", h.Wait("RESPONSE_FAIL"));
                h.Interop.RequestSearchAuthority(1, 1, false, 3);
                h.Wait("RESPONSE_SEARCH_AUTHORITY group=1 seq=3");
                // Once group 1 has released it, group 2 gets it.
                h.Interop.RequestSearchAuthority(2, 1, true, 4);
                h.Wait("RESPONSE_SEARCH_AUTHORITY group=2 seq=4");
            }
        }

        [Fact]
        public void Searches_return_each_camera_timeline_filtered_by_track_type_and_day()
        {
            using (Harness h = new Harness())
            {
                h.LoginWithObjects();
                // Camera 999 gets a NODATA answer while 101 returns results, so one search covers
                // both outcomes.
                uint[] cameras = { 101, 999 };
                // A three-hour window ending at Hour; camera 101 reports 7 entries, among them the
                // hour from Hour-2h to Hour-1h.
                h.Interop.RequestTimeSearch(1, 2, cameras, 0, Hour - 3 * 3600, Hour, 0, null, 1);
                string time = h.Wait("RESPONSE_RESULT_TIME group=1 seq=1");
                Assert.Contains("tz=540 dst=0 : Object_ID=CAM-101 Object_name=Camera 1 count=7", time);
                Assert.Contains("time_start=" + (Hour - 2 * 3600) + " time_end=" + (Hour - 3600), time);
                Assert.Contains("uid=999 value=", h.Wait("RESPONSE_NODATA group=1 seq=1"));

                // The second form of time search answers with a single record that carries a
                // rec_id.
                h.Interop.RequestTimeSearch2(1, 1, cameras, 0, Hour - 3 * 3600, Hour, 0, null, 2, 2);
                Assert.Contains("count=1 | rec_id=", h.Wait("RESPONSE_RESULT_TIME group=1 seq=2"));

                // Filtering by Nvr.RECORD_EVENT leaves 3 entries and none of the normal record
                // type.
                h.Interop.RequestEventSearch(1, 1, cameras, 0, Nvr.RECORD_EVENT, Hour - 3 * 3600, Hour, 0, null, 3);
                string events = h.Wait("RESPONSE_RESULT_EVENT group=1 seq=3");
                Assert.Contains("count=3", events);
                Assert.DoesNotContain("record_type=" + Nvr.RECORD_NORMAL, events);

                h.Interop.RequestDaySearch(1, 1, cameras, 0, Hour - 48 * 3600, Hour, 0, null, 4);
                // Counts the distinct days among the 48 preceding hour starts, each shifted by
                // 540*60 seconds before dividing by 86400: 2 days when the shifted Hour falls on a
                // day boundary, 3 otherwise.
                int days = Enumerable.Range(1, 48).Select(hour => (Hour - hour * 3600 + 540 * 60) / 86400).Distinct().Count();
                Assert.Contains("count=" + days + " |", h.Wait("RESPONSE_RESULT_TIME group=1 seq=4"));

                // A window after Hour, in the future, finds nothing for camera 101.
                h.Interop.RequestTimeSearch(1, 1, cameras, 0, Hour + 3600, Hour + 7200, 0, null, 5);
                h.Wait("RESPONSE_NODATA group=1 seq=5 desc= tz=0 dst=0 : uid=101");
            }
        }

        [Fact]
        public void Manual_recording_toggles_and_overlap_counts_the_tracks()
        {
            using (Harness h = new Harness())
            {
                h.LoginWithObjects();
                // The same manual control is sent twice and toggles: first a start with status 1,
                // then a stop with status 0.
                byte[] camera = Frame.Pack(new VNP_MANUAL_REC_CONTROL { uid = 101 });
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_MANUAL_REC_CONTROL, camera.Length, camera, 1);
                Assert.Contains("uid=101 status=1", h.Wait("RESPONSE_START_RECORDING group=1 seq=1"));
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_MANUAL_REC_CONTROL, camera.Length, camera, 2);
                Assert.Contains("uid=101 status=0", h.Wait("RESPONSE_STOP_RECORDING group=1 seq=2"));

                // The hour from Hour-2h to Hour-1h is expected to hold two tracks, and an hour
                // from earlier only one.
                byte[] range = Frame.Pack(new VNP_OVERLAP_TRACK { m_tStart = Hour - 2 * 3600, m_tEnd = Hour - 3600 });
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_GET_OVERLAP_TRACK_NUM, range.Length, range, 3);
                Assert.Contains("m_nTrackNum=2", h.Wait("RESPONSE_OVERLAP_TRACK group=1 seq=3"));
                range = Frame.Pack(new VNP_OVERLAP_TRACK { m_tStart = Hour - 5 * 3600, m_tEnd = Hour - 4 * 3600 });
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_GET_OVERLAP_TRACK_NUM, range.Length, range, 4);
                Assert.Contains("m_nTrackNum=1", h.Wait("RESPONSE_OVERLAP_TRACK group=1 seq=4"));
            }
        }

        [Fact]
        public void Power_restart_drops_the_connection_and_reconnect_logs_in_again()
        {
            using (Harness h = new Harness())
            {
                // Reconnect is allowed on group 1 here, unlike in the other tests.
                h.Login(1, 1);
                h.Interop.RequestObjectList(1, 1);
                h.Wait("RESPONSE_DISK_INFO");
                // The power restart drops the link. The LOGGED wait starts after the DISCONNECT
                // line, so the first login cannot match it, and it gets 8 s instead of the default
                // 5.
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_POWER_RESTART, 0, null, 2);
                h.Wait("event DISCONNECT group=1");
                h.Wait("event LOGGED group=1", 8000);
            }
        }
    }
}
