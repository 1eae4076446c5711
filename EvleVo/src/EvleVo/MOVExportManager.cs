using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StreamaxClient;
using StreamaxClient.VideoConverter;
using VideoAPI.Converter;

namespace EvleVo
{
    /// <summary>
    /// Exports one piece (at most ten minutes) of a channel: the player backs it up into a fresh
    /// temp folder, from which it becomes an MP4, with or without the time burnt in, or raw
    /// video and audio streams.
    /// </summary>
    public class MOVExportManager
    {
        /// <summary>
        /// The temp root; the page empties it at start and after each export.
        /// </summary>
        public static readonly string folder = Path.Combine(Path.GetTempPath(), "EvleVoExport");
        private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);

        private readonly IPlayer player;
        private readonly string basedir;

        public event Action<string, bool> OnStateChanged;
        public event Action<double> PercentageUpdate;

        public FileSegment Segment { get; }
        public string FinalPath { get; }
        public string FinalFileName { get; set; }
        public string TempPath { get; }

        public MOVExportManager(IPlayer player, FileSegment segment, string directory, string filename, string basedir)
        {
            this.player = player;
            this.basedir = basedir;
            Segment = segment;
            FinalPath = directory;
            FinalFileName = filename;
            TempPath = Path.Combine(folder, Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(TempPath);
        }

        public void UpdateProgressPercentage(double percentage)
        {
            PercentageUpdate?.Invoke(percentage);
        }

        private void Log(string message)
        {
            Logger.Instance.LogMessage(message);
        }

        private static async Task WaitUntil(Func<bool> finished, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!finished())
            {
                if (watch.Elapsed > MaxWait)
                {
                    throw new TimeoutException(what + " did not finish");
                }
                await Task.Delay(200);
            }
        }

        private async Task BackUp(DateTime start, DateTime end)
        {
            OnStateChanged?.Invoke("Backing up", true);
            // The backup reads the day that the player's handle last searched.
            player.GetSegmentsForDate(start.Date);
            player.exportToFile(new FileSegment(Segment.channelNumber, start, end, Segment.fileName), TempPath);
            await WaitUntil(player.GetIsFinishedExport, "Backup");
            UpdateProgressPercentage(0.5);
            OnStateChanged?.Invoke("Backed up", false);
        }

        public async Task StartExport(DateTime start, DateTime end, int offset, string path, TimeZoneInfo zone)
        {
            Log("Export channel " + (Segment.channelNumber + 1) + " " + start + " - " + end + " (" + zone.Id + ", offset " + offset + ") to " + path);
            await BackUp(start, end);
        }

        /// <summary>
        /// Burns the wall-clock time of [start, end], shown in the zone, into the video that the
        /// player converted into TempPath, writing the result to video.
        /// </summary>
        public async Task AddSubtitlesToVideo(FileInfo video, DateTime start, DateTime end, int offset, TimeZoneInfo zone)
        {
            OnStateChanged?.Invoke("Converting", true);
            await WaitUntil(player.GetIsFinishedMp4Conversion, "Conversion");
            const string subtitles = "subtitles";
            if (!new SubtitleSrtGenerator().GenerateTimeSubtitle(TempPath, subtitles, Utils.ToSpecificTimeZone(start, zone), Utils.ToSpecificTimeZone(end, zone), offset, zone))
            {
                throw new IOException("Writing the subtitles failed");
            }
            string ffmpeg = Path.Combine(basedir, "ffmpeg.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = File.Exists(ffmpeg) ? ffmpeg : "ffmpeg",
                Arguments = "-y -i \"" + FinalFileName + "\" -vf subtitles=" + subtitles + ".srt -f mp4 \"" + video.FullName + "\"",
                WorkingDirectory = TempPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                string errors = await process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Log("ffmpeg failed: " + errors);
                    throw new InvalidOperationException("ffmpeg exited with " + process.ExitCode + ": " + errors.Split('\n').LastOrDefault(line => line.Trim().Length > 0));
                }
            }
            OnStateChanged?.Invoke("Converted", false);
        }

        /// <summary>
        /// Splits each backed-up recording into the video and audio streams
        /// (FinalFileName less .mp4, then "v.h264" and "a.h264") in path.
        /// </summary>
        public async Task StartExportRaw(string path)
        {
            Log("Export raw channel " + (Segment.channelNumber + 1) + " " + Segment.start + " - " + Segment.end + " to " + path);
            await BackUp(Segment.start, Segment.end);
            string name = Path.Combine(path, FinalFileName.EndsWith(".mp4") ? FinalFileName.Substring(0, FinalFileName.Length - 4) : FinalFileName);
            var recordings = Directory.GetFiles(TempPath, "*", SearchOption.AllDirectories).OrderBy(file => file).ToArray();
            var analyzer = new MessageAnalyzer(name);
            for (int i = 0; i < recordings.Length; i++)
            {
                int done = i;
                await Task.Run(() => analyzer.AnalyzeBytePack(File.ReadAllBytes(recordings[done]), percentage => UpdateProgressPercentage((done + percentage) / recordings.Length)));
            }
            UpdateProgressPercentage(1);
        }
    }
}
