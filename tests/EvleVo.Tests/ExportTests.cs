/*
 * Drives the export paths against a generated recorder disk: MP4 with and without burned-in time,
 * raw streams, a truncated recording and the metadata listing. xUnit builds a new instance per
 * test, so each test has its own player and output folder, and the constructor browses the day
 * before any export runs. Results are checked with ffprobe frame counts, byte comparisons and
 * subtitle text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StreamaxClient;
using Xunit;
using static StreamaxClient.N9MDisk;

namespace EvleVo.Tests
{
    public class ExportTests
    {
        private static readonly DateTime Day = new DateTime(2024, 7, 1);
        private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        private static readonly DateTime Start = Day.AddHours(9).AddMinutes(1), End = Day.AddHours(9).AddMinutes(2);
        /// <summary>
        /// The name carries the window in the user's zone, which is 09:01 and 09:02 less the 4
        /// hours of the offset passed to the exports, followed by the start in GMT.
        /// </summary>
        private const string Name = "trip_channel1_050100EDT_050200EDT_20240701090100GMT.mp4";

        private readonly IPlayer player;
        private readonly string output = RecorderDisk.Folder();

        public ExportTests()
        {
            // As MainWindow does for ffmpeg's subtitle fonts.
            Environment.SetEnvironmentVariable("FONTCONFIG_FILE", AppDomain.CurrentDomain.BaseDirectory + "fonts.config");
            // Both channels hold the same 30 frames, so every complete video export must yield
            // exactly FramesPerRecording frames.
            player = new N9MDisk(RecorderDisk.Make((0, Day.AddHours(9), Day.AddHours(9).AddMinutes(10)), (1, Day.AddHours(9), Day.AddHours(9).AddMinutes(10))), DiskTypeEnum.FS4).GetPlayer();
            // The page has browsed the day before it exports.
            player.GetSegmentsForDate(Day);
        }

        private MOVExportManager Manager(IPlayer from = null) => new MOVExportManager(from ?? player, new FileSegment(0, Start, End, ""), output, Name, AppDomain.CurrentDomain.BaseDirectory);

        private static string Probe(string file)
        {
            // Prints one CSV line such as video,30. Stdout is read to the end before waiting,
            // because waiting first can block on a full pipe.
            var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -count_frames -show_entries stream=codec_type,nb_read_frames -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string result = ffprobe.StandardOutput.ReadToEnd().Trim();
            ffprobe.WaitForExit();
            return result;
        }

        [Fact]
        public async Task Mp4WithoutEmbeddedTime()
        {
            var manager = Manager();
            await manager.StartExport(Start, End, -4, Path.Combine(manager.FinalPath, manager.FinalFileName), NewYork);
            player.convertToMP4(manager.TempPath, manager.FinalPath, manager.FinalFileName);

            Assert.Equal("video," + RecorderDisk.FramesPerRecording, Probe(Path.Combine(output, Name)));
        }

        [Fact]
        public async Task Mp4WithEmbeddedTime()
        {
            var manager = Manager();
            await manager.StartExport(Start, End, -4, "log", NewYork);
            // Converting into TempPath leaves the subtitle step to write the final file. Its cues
            // run from 05:01:00 to 05:02:14 EDT, which is the minute plus 15 seconds.
            player.convertToMP4(manager.TempPath, manager.TempPath, manager.FinalFileName);
            await manager.AddSubtitlesToVideo(new FileInfo(Path.Combine(manager.FinalPath, manager.FinalFileName)), Start, End, -4, NewYork);

            Assert.Equal("video," + RecorderDisk.FramesPerRecording, Probe(Path.Combine(output, Name)));
            string subtitles = File.ReadAllText(Path.Combine(manager.TempPath, "subtitles.srt"));
            Assert.Contains("2024-07-01 05:01:00 EDT", subtitles);
            Assert.Contains("2024-07-01 05:02:14 EDT", subtitles);
        }

        [Fact]
        public async Task AFailedFfmpegRunFailsThePiece()
        {
            var manager = Manager();
            // Nothing was backed up, so the converter has nothing to convert and says so.
            Assert.Throws<ApplicationException>(() => player.convertToMP4(manager.TempPath, manager.TempPath, manager.FinalFileName));
            // The suffixed name points the subtitle step at a file that nothing produced, and its
            // failed ffmpeg run must surface as InvalidOperationException.
            manager.FinalFileName += "_sub";

            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddSubtitlesToVideo(new FileInfo(Path.Combine(manager.FinalPath, manager.FinalFileName)), Start, End, -4, NewYork));
        }

        [Fact]
        public async Task RawStreams()
        {
            var manager = Manager();
            var percentages = new List<double>();
            manager.PercentageUpdate += percentages.Add;

            await manager.StartExportRaw(manager.FinalPath);

            // The video file must equal the frame payloads byte for byte, with headers, extensions
            // and audio left out.
            Assert.Equal(RecorderDisk.VideoPayloads, File.ReadAllBytes(Path.Combine(output, Name.Replace(".mp4", "v.h264"))));
            Assert.True(File.Exists(Path.Combine(output, Name.Replace(".mp4", "a.h264"))));
            Assert.Equal(1, percentages.Last());
        }

        [Fact]
        public async Task ARawExportOfARecordingCutShortKeepsItsFramesAndFails()
        {
            string disk = RecorderDisk.Make((0, Day.AddHours(9), Day.AddHours(9).AddMinutes(10)));
            string recording = Directory.GetFiles(disk).Single();
            // The recorder stopped in the middle of the next message's header.
            File.WriteAllBytes(recording, File.ReadAllBytes(recording).Concat(new byte[] { 0, (byte)'3', (byte)'d', (byte)'c', 5, 0 }).ToArray());
            var cutPlayer = new N9MDisk(disk, DiskTypeEnum.FS4).GetPlayer();
            cutPlayer.GetSegmentsForDate(Day);
            var manager = Manager(cutPlayer);

            // The complete frames before the cut must still reach the video file even though the
            // export throws.
            await Assert.ThrowsAsync<IndexOutOfRangeException>(() => manager.StartExportRaw(manager.FinalPath));

            Assert.Equal(RecorderDisk.VideoPayloads, File.ReadAllBytes(Path.Combine(output, Name.Replace(".mp4", "v.h264"))));
        }

        [Fact]
        public void Metadata()
        {
            player.ExportBlackboxData(output);

            string listing = File.ReadAllText(Directory.GetFiles(output).Single());
            Assert.Contains("0,20240701090000,20240701091000,", listing);
            Assert.Contains("1,20240701090000,20240701091000,", listing);
        }
    }
}
