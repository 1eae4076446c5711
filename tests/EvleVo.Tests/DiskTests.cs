/*
 * Tests N9MDisk and its IPlayer on recorder folders built by RecorderDisk.Make. It covers listing
 * recording days and rejecting a folder without recordings. It covers finding segments by day,
 * time range and channel, playback failing after the folder is deleted, and starting and pausing
 * playback.
 */
using System;
using System.IO;
using System.Linq;
using StreamaxClient;
using Xunit;
using static StreamaxClient.N9MDisk;

namespace EvleVo.Tests
{
    public class DiskTests
    {
        private static readonly DateTime Day = new DateTime(2024, 7, 1);

        /// <summary>
        /// Every test opens the folder as an FS4 disk and works through its player.
        /// </summary>
        private static IPlayer Open(string folder) => new N9MDisk(folder, DiskTypeEnum.FS4).GetPlayer();

        [Fact]
        public void OpeningGivesTheRecordingDays()
        {
            // Tuples are channel, start and end. Only days with recordings are listed, so the
            // empty day between the two is left out.
            var player = Open(RecorderDisk.Make((0, Day.AddHours(9), Day.AddHours(9.1)), (1, Day.AddDays(2).AddHours(1), Day.AddDays(2).AddHours(1.1))));

            Assert.Equal(new[] { Day, Day.AddDays(2) }, player.GetDates());
        }

        [Fact]
        public void AFolderWithoutRecordingsDoesNotOpen()
        {
            // A text file alone is not a recording, so the constructor rejects the folder.
            string folder = RecorderDisk.Folder();
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no recordings");

            Assert.Throws<ArgumentException>(() => new N9MDisk(folder, DiskTypeEnum.FS4));
        }

        [Fact]
        public void DaysChannelsAndVideosAreBrowsed()
        {
            // Recordings are given out of order, and one pair crosses midnight, to test sorting
            // and range overlap.
            var player = Open(RecorderDisk.Make(
                (2, Day.AddHours(23.5), Day.AddHours(23.75)),
                (0, Day.AddHours(23.5), Day.AddHours(23.75)),
                (0, Day.AddHours(10), Day.AddHours(10.5)),
                (1, Day.AddDays(1).AddHours(0.25), Day.AddDays(1).AddHours(0.5)),
                (1, Day.AddDays(1).AddHours(5), Day.AddDays(1).AddHours(6))));

            var day = player.GetSegmentsForDate(Day);
            // The first day has channel 0 at 10:00 and channels 0 and 2 at 23:30. The earliest
            // one, at 10:00, comes first.
            Assert.Equal(3, day.Length);
            // The file name is taken from the result itself, so only channel and times are really
            // compared.
            Assert.Equal(new FileSegment(0, Day.AddHours(10), Day.AddHours(10.5), day[0].fileName), day[0]);
            // Names follow channel_start_end.264, with both times as yyyyMMddHHmmss.
            Assert.EndsWith("0_20240701100000_20240701103000.264", day[0].fileName);

            // 23:36 to 00:18 overlaps channels 0 and 2, at 23:30 to 23:45, and channel 1's segment
            // at 00:15 to 00:30. The result is sorted because its order is not asserted.
            var overMidnight = player.GetSegmentsForTimeRange(Day.AddHours(23.6), Day.AddDays(1).AddHours(0.3));
            Assert.Equal(new[] { 0u, 1u, 2u }, overMidnight.Select(segment => segment.channelNumber).OrderBy(channel => channel));

            Assert.Equal(new[] { 0u, 1u, 2u }, player.getAvailableChannelsForTimeRange(Day.AddHours(9), Day.AddDays(1).AddHours(1)));
            // 23:00 to 23:54 ends before channel 1's first segment after midnight.
            Assert.Equal(new[] { 0u, 2u }, player.getAvailableChannelsForTimeRange(Day.AddHours(23), Day.AddHours(23.9)));
            Assert.Empty(player.GetSegmentsForDate(Day.AddDays(-1)));
        }

        [Fact]
        public void ACardTakenOutGivesNoChannels()
        {
            string folder = RecorderDisk.Make((0, Day.AddHours(9), Day.AddHours(9.5)));
            var player = Open(folder);
            // The folder is deleted after opening, as when a card is taken out.
            Directory.Delete(folder, true);

            // Playback cannot open the card again, and its old handle is closed.
            Assert.Throws<ApplicationException>(() => player.PlayStart(new uint[] { 0 }, Day.AddHours(9.1), new IntPtr[] { IntPtr.Zero }));
            // After the failed playback, the player reports no channels at all.
            Assert.Empty(player.getAvailableChannelsForTimeRange(Day.AddHours(9), Day.AddHours(10)));
        }

        [Fact]
        public void PlaybackStartsAndPauses()
        {
            var player = Open(RecorderDisk.Make((0, Day.AddHours(9), Day.AddHours(9.5)), (1, Day.AddHours(9), Day.AddHours(9.5))));

            // The console is redirected to capture what PlayStart prints. The finally block
            // restores it even if PlayStart throws.
            var console = Console.Out;
            var reply = new StringWriter();
            Console.SetOut(reply);
            try
            {
                // One zero window handle for each requested channel.
                player.PlayStart(new uint[] { 0, 1 }, Day.AddHours(9.1), new IntPtr[] { IntPtr.Zero, IntPtr.Zero });
            }
            finally
            {
                Console.SetOut(console);
            }
            // PlayStart prints a JSON reply, and error code 0 means playback started.
            Assert.Contains("\"ERRORCODE\": 0", reply.ToString());
            player.SetPause(true);
            player.SetPause(false);
        }
    }
}
