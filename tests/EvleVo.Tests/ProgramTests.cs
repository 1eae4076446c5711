/*
 * Checks that the program logger writes to a daily file in the user profile, that TaskQueue runs
 * work strictly in sequence, and that SubtitleSrtGenerator produces per-second time cues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VideoAPI.Converter;
using Xunit;

namespace EvleVo.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void TheProgramLogIsWrittenToTheDailyFile()
        {
            // The GUID keeps the message unique, because the daily file gathers lines from every
            // run.
            string message = "log test " + Guid.NewGuid();
            Logger.Instance.LogMessage(message);
            Logger.Instance.Flush();

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Jalvavex Offline Reader_log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            // OpenOrCreate turns a missing file into empty text, so the assertion fails showing
            // the log contents rather than throwing.
            Func<string> read = () =>
            {
                // The logger thread may have the file open for appending.
                using (var reader = new StreamReader(new FileStream(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            };
            Assert.Contains("[Unspecified] " + message, read());
        }

        [Fact]
        public async Task TaskQueueRunsTasksOneAfterAnother()
        {
            var queue = new TaskQueue();
            var order = new List<string>();
            var first = queue.Enqueue(async () => { order.Add("first start"); await Task.Delay(200); order.Add("first end"); });
            // The second task is queued while the first is still delaying, so awaiting only the
            // second proves the queue held it until the first finished.
            var second = queue.Enqueue(() => { order.Add("second"); return Task.CompletedTask; });

            await second;

            Assert.True(first.IsCompleted);
            Assert.Equal(new[] { "first start", "first end", "second" }, order);
        }

        [Fact]
        public void SubtitlesShowTheWallClockTimeAndZoneEachSecond()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var zone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            var start = new DateTime(2024, 7, 1, 12, 30, 0);

            // The folder is never created here, so the generator must create it. The cue text
            // shows start itself with the zone's abbreviation.
            Assert.True(new SubtitleSrtGenerator().GenerateTimeSubtitle(folder, "time", start, start.AddMinutes(1), -4, zone));

            string[] cues = File.ReadAllText(Path.Combine(folder, "time.srt")).Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // A one-minute span gives 75 one-second cues, covering 0 through 74 seconds and
            // numbered from 1.
            Assert.Equal(75, cues.Length);
            Assert.Equal("1" + Environment.NewLine + "00:00:00,000 --> 00:00:01,000" + Environment.NewLine + "2024-07-01 12:30:00 EDT", cues[0]);
            Assert.EndsWith("00:01:14,000 --> 00:01:15,000" + Environment.NewLine + "2024-07-01 12:31:14 EDT", cues.Last());
            Directory.Delete(folder, true);
        }
    }
}
