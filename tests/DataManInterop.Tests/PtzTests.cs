/*
 * Checks PTZ control through DataManInterop against the Nvr. Moves and zooms change a stored
 * position that get requests read back, and presets save a position and return to it. HPTZ
 * memories are added up to a limit, then listed, stopped and deleted. Raw requests are built by
 * packing structs with Frame.Pack and sent through Request with an _XNS_COMMAND code.
 */
using DataMan;
using DataMan.Enumerations;
using DataMan.Structs;
using DataManInterface;
using NvrStandIn;
using Xunit;

namespace DataManInterop.Tests
{
    public class PtzTests
    {
        /// <summary>
        /// Builds an HPTZ payload of the given type and index and names it with one letter offset
        /// from 'a' by the index, so index 1 gets "b"; the names expected in the list checks come
        /// from this.
        /// </summary>
        private static byte[] Hptz(_XNS_HPTZ_TYPE type, uint index)
        {
            VNP_HPTZ hptz = new VNP_HPTZ { m_nType = (int)type, m_nIndex = index };
            hptz.m_sName[0] = (byte)('a' + index);
            return Frame.Pack(hptz);
        }

        [Fact]
        public void Moves_change_the_position_and_area_zoom_is_scaled_to_the_frame()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                // A RIGHT move at speed 5 followed by PowerPTZ is expected to read back as pan 5,
                // tilt 3, zoom 2 and speed 5.
                h.Interop.PTZControl(1, 101, (byte)VNPE_PTZ_DIRECTION.RIGHT, 5);
                h.Interop.PowerPTZ(1, 101, 0, 3, 2);
                h.Interop.RequestGetPTZPos(1, 101, 1);
                Assert.Contains("uid=101 pan=5 tilt=3 zoom=2 speed=5", h.Wait("RESPONSE_GET_PTZ_POS group=1 seq=1"));

                // The absolute area zoom sets a known position before the relative area zoom
                // below.
                h.Interop.PowerPTZ_AreaZoomABS(1, 101, 0, 0, 1, 0);
                // The test expects pan 200, tilt -100 and zoom 5 once the box inside the 100 by
                // 100 frame is scaled to the 1000 by 1000 frame.
                h.Interop.PowerPTZ_AreaZoom(1, 101, 60, 50, 80, 70, 100, 100, 1000, 1000);
                h.Interop.RequestGetPTZPos(1, 101, 2);
                Assert.Contains("pan=200 tilt=-100 zoom=5", h.Wait("RESPONSE_GET_PTZ_POS group=1 seq=2"));
                // Zoom1x resets only the zoom to 1; pan and tilt stay as they were.
                h.Interop.PowerPTZ_Zoom1x(1, 101);
                h.Interop.RequestGetPTZPos(1, 101, 3);
                Assert.Contains("pan=200 tilt=-100 zoom=1", h.Wait("RESPONSE_GET_PTZ_POS group=1 seq=3"));

                h.Interop.RequestSetPTZPos(1, 101, 0, 10, 20, 3, 0, 0, 4);
                Assert.Contains("pan=10 tilt=20 zoom=3", h.Wait("RESPONSE_SET_PTZ_POS group=1 seq=4"));
                byte[] pos = Frame.Pack(new VNP_PTZ_POS { pan = 7, tilt = 8, zoom = 9, speed = 4 });
                // The same set can be sent as a raw command with a packed VNP_PTZ_POS, and the
                // speed field comes back in the answer.
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_SET_PTZ_POS_SPEED, pos.Length, pos, 5);
                Assert.Contains("uid=101 pan=7 tilt=8 zoom=9 speed=4", h.Wait("RESPONSE_SET_PTZ_POS"));
                // The raw get is sent with the same payload, and its answer holds the position
                // just set.
                h.Interop.Request(1, 101, (uint)_XNS_COMMAND.XNS_CMD_GET_PTZ_POS_SPEED, pos.Length, pos, 6);
                Assert.Contains("pan=7 tilt=8 zoom=9 speed=4", h.Wait("RESPONSE_GET_PTZ_POS"));
            }
        }

        [Fact]
        public void Preset_keeps_the_position_and_use_moves_back()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                // Position 10, 20, 3 is set first so that SAVE stores it in preset 1, named
                // "door".
                h.Interop.RequestSetPTZPos(1, 102, 0, 10, 20, 3, 0, 0, 1);
                h.Interop.Preset(1, 102, (byte)ACT.SAVE, 1, "door", 2);
                Assert.Contains("count=1 | m_nType=0 m_nIndex=1 m_sName=door", h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=2"));
                // The camera is moved away before USE, so reading 10, 20, 3 afterwards shows that
                // the preset moved it back.
                h.Interop.PowerPTZ_AreaZoomABS(1, 102, 90, 0, 1, 0);
                h.Interop.Preset(1, 102, (byte)ACT.USE, 1, null, 3);
                h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=3");
                h.Interop.RequestGetPTZPos(1, 102, 4);
                Assert.Contains("pan=10 tilt=20 zoom=3", h.Wait("RESPONSE_GET_PTZ_POS group=1 seq=4"));
                // Preset 9 was never saved, so USE answers PRESET_MOVE_NODATA and names 9.
                h.Interop.Preset(1, 102, (byte)ACT.USE, 9, null, 5);
                Assert.Contains("uid=102 value=9", h.Wait("RESPONSE_PRESET_MOVE_NODATA group=1 seq=5"));
            }
        }

        [Fact]
        public void Hptz_requests_add_until_full_list_run_and_delete()
        {
            using (Harness h = new Harness())
            {
                h.Login();
                // Fills camera 103's HPTZ memory with one swing per index up to Nvr.MAX_MEMORIES;
                // each request's sequence number equals its index.
                for (uint index = 1; index <= Nvr.MAX_MEMORIES; index++)
                {
                    byte[] add = Hptz(_XNS_HPTZ_TYPE.XNSE_PTZ_SWING, index);
                    h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_ADD, add.Length, add, (ushort)index);
                }
                // The last add's answer lists all entries; the first has type 1 and name "b", as
                // Hptz builds them.
                Assert.Contains("count=" + Nvr.MAX_MEMORIES + " | m_nType=1 m_nIndex=1 m_sName=b", h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=" + Nvr.MAX_MEMORIES));
                byte[] full = Hptz(_XNS_HPTZ_TYPE.XNSE_PTZ_SWING, 20);
                // One more add beyond the limit is refused with PTZ_MAX, which reports the limit.
                h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_ADD, full.Length, full, 20);
                Assert.Contains("value=" + Nvr.MAX_MEMORIES, h.Wait("RESPONSE_PTZ_MAX group=1 seq=20"));

                // An index-0 payload is sent below with MOVE, DELETE_ALL and, for the tour type,
                // LIST.
                byte[] stop = Hptz(_XNS_HPTZ_TYPE.XNSE_PTZ_SWING, 0);
                h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_MOVE, stop.Length, stop, 21);
                h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=21");
                byte[] delete = Hptz(_XNS_HPTZ_TYPE.XNSE_PTZ_SWING, 2);
                h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_DELETE, delete.Length, delete, 22);
                // Deleting index 2 leaves one entry fewer, with index 1 followed directly by index
                // 3.
                Assert.Contains("count=" + (Nvr.MAX_MEMORIES - 1) + " | m_nType=1 m_nIndex=1 m_sName=b | m_nType=1 m_nIndex=3", h.Wait("seq=22"));
                h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_DELETE_ALL, stop.Length, stop, 23);
                Assert.EndsWith("count=0", h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=23"));
                byte[] tour = Hptz(_XNS_HPTZ_TYPE.XNSE_PTZ_TOUR, 0);
                // After the delete-all, a TOUR list is also empty.
                h.Interop.Request(1, 103, (uint)_XNS_COMMAND.XNS_CMD_HPTZ_LIST, tour.Length, tour, 24);
                Assert.EndsWith("count=0", h.Wait("RESPONSE_MPTZ_PARAM_READ group=1 seq=24"));
            }
        }
    }
}
