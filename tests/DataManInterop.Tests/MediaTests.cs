/*
 * Checks media streams through DataManInterop against the Nvr: a live stream whose frames are
 * queued per tile and read with GetNext calls, a paused playback that a seek starts, and opens
 * that fail. Each test matches response text by group, sequence and tile.
 */
using System;
using Xunit;

namespace DataManInterop.Tests
{
    public class MediaTests
    {
        [Fact]
        public void Live_frames_are_queued_for_the_tile_until_it_closes()
        {
            using (Harness h = new Harness())
            {
                int timezone, size;
                byte daylight;
                byte[] frame;
                h.Login();
                // The open returns 0 here, and its outcome arrives later as a RESPONSE_MEDIA_OPEN
                // callback with seq 3.
                Assert.Equal(0, h.Interop.RequestMediaOpen(1, 1, 101, 0, 0, 0, 0, false, 3));
                Assert.Contains("seq=3 desc= tz=540 dst=0 : uid=101 value=1", h.Wait("RESPONSE_MEDIA_OPEN"));
                // The decode notice for tile 1 is waited for before reading, and the next read
                // then gets a 256-byte video frame.
                h.Wait("RESPONSE_AUDIO_VIDEO_DECODE group=1 seq=0 desc= tz=0 dst=0 : tileID=1 audio=0 timestamp=");
                h.Interop.GetNextVideoFrame(1, out timezone, out daylight, out size, out frame);
                Assert.Equal(256, size);
                // The 540 given to the Nvr comes back as the frame's timezone.
                Assert.Equal(540, timezone);
                h.Interop.GetNextAudioFrame(1, out timezone, out daylight, out size, out frame);
                // This stream queues no audio, so the audio read gives a null frame.
                Assert.Null(frame);

                Assert.Equal(0, h.Interop.RequestMediaClose(1, 4));
                // After the close, decode notices stop, the tile's queue is empty and a second
                // close returns -1.
                h.Quiet("RESPONSE_AUDIO_VIDEO_DECODE");
                h.Interop.GetNextVideoFrame(1, out timezone, out daylight, out size, out frame);
                Assert.Null(frame);
                Assert.Equal(-1, h.Interop.RequestMediaClose(1, 5));
            }
        }

        [Fact]
        public void Playback_opens_paused_seeks_and_ends_with_play_event()
        {
            using (Harness h = new Harness())
            {
                // Playback starts two hours back, and the range passed below ends at start + 101.
                int start = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7200;
                h.Login();
                Assert.Equal(0, h.Interop.RequestMediaOpen4(2, 1, 102, 1, 0, start, start + 101, 0, -1, true, 1, 6));
                h.Wait("RESPONSE_MEDIA_OPEN");
                // The playback opens paused, so no frames are decoded until a control request
                // comes.
                h.Quiet("RESPONSE_AUDIO_VIDEO_DECODE");

                // The seek to start + 100 yields a video and an audio frame at that time, and then
                // the play event at start + 101, the end of the range.
                h.Interop.RequestMediaControl(2, 0, start + 100, 0, 1, 0);
                h.Wait("tileID=2 audio=0 timestamp=" + (start + 100));
                h.Wait("tileID=2 audio=1 timestamp=" + (start + 100));
                h.Wait("RESPONSE_PLAY_EVENT group=1 seq=6 desc= tz=0 dst=0 : tileID=2 audio=0 timestamp=" + (start + 101));
            }
        }

        [Fact]
        public void Media_open_fails_for_an_unknown_camera_or_a_group_not_logged_in()
        {
            using (Harness h = new Harness())
            {
                // Before login, the open fails at once with a negative return value.
                Assert.True(h.Interop.RequestMediaOpen(1, 1, 101, 0, 0, 0, 0, false, 1) < 0);
                h.Login();
                // After login, the open of unknown camera 999 on tile 5 returns 0 and fails later
                // as a MEDIA_OPEN_FAIL event that names tile 5.
                Assert.Equal(0, h.Interop.RequestMediaOpen(5, 1, 999, 0, 0, 0, 0, false, 1));
                Assert.EndsWith(": 5", h.Wait("event MEDIA_OPEN_FAIL"));
            }
        }
    }
}
