/*
 * Tests the timeline control through a subclass that exposes its protected click and paint
 * handlers. The tests cover a click that picks a time and recentres a linked timeline, painting of
 * only the timeline's own channel, and Deduplicate dropping near-duplicate segments. The numbers
 * assume the default window spans a day.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using StreamaxClient;
using Xunit;

namespace EvleVo.Tests
{
    public class TimelineTests
    {
        private class ClickableTimeline : FileTimeline
        {
            public void ClickAt(int x) => OnClick(new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0));
            public void Repaint(Graphics graphics, Rectangle part) => OnPaint(new PaintEventArgs(graphics, part));
        }

        private static readonly DateTime Day = new DateTime(2024, 7, 1);

        [Fact]
        public void AClickSelectsTheTimeUnderThePointerAndCentresTheLinkedWindow()
        {
            var day = new ClickableTimeline { Width = 1000, Height = 40 };
            var hour = new FileTimeline { Width = 1000, Height = 40, WindowLength = TimeSpan.FromHours(1) };
            // The linked timeline gets a handle, and DoEvents below pumps pending messages before
            // the asserts.
            hour.CreateControl();
            day.LinkedTo = hour;
            day.WindowStart = Day;
            DateTime? selected = null;
            day.TimeSelect += (sender, time) => selected = time;

            // 250 of 1000 pixels is a quarter of the day, 06:00. The hour view is centred on it,
            // so it starts half an hour earlier at 05:30.
            day.ClickAt(250);
            Application.DoEvents();

            Assert.Equal(Day.AddHours(6), selected);
            Assert.Equal(Day.AddHours(5.5), hour.WindowStart);
        }

        [Fact]
        public void OnlyTheChannelsSegmentsAreDrawn()
        {
            var timeline = new ClickableTimeline { Width = 240, Height = 20, WindowStart = Day, Channel = 1 };
            timeline.FileSegments = new[]
            {
                new FileSegment(0, Day.AddHours(2), Day.AddHours(4), "a"),
                new FileSegment(1, Day.AddHours(12), Day.AddHours(14), "b"),
            };
            using (var bitmap = new Bitmap(240, 20))
            {
                timeline.DrawToBitmap(bitmap, new Rectangle(0, 0, 240, 20));

                // At 240 pixels, a day is 10 pixels per hour. The channel 1 segment covers x 120
                // to 140 and is drawn, while the channel 0 segment at 20 to 40 is not.
                Assert.Equal(ColorTranslator.FromHtml("#c4c4c4").ToArgb(), bitmap.GetPixel(130, 10).ToArgb());
                Assert.NotEqual(ColorTranslator.FromHtml("#c4c4c4").ToArgb(), bitmap.GetPixel(30, 10).ToArgb());
            }
            // Repainting the right half draws the segment where it was.
            using (var bitmap = new Bitmap(240, 20))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                timeline.Repaint(graphics, new Rectangle(120, 0, 120, 20));

                Assert.Equal(ColorTranslator.FromHtml("#c4c4c4").ToArgb(), bitmap.GetPixel(130, 10).ToArgb());
            }
        }

        [Fact]
        public void DeduplicateMergesSegmentsWithinFiveSecondsOnTheSameChannel()
        {
            var first = new FileSegment(0, Day, Day.AddMinutes(10), "a");
            var segments = new[]
            {
                first,
                new FileSegment(0, Day.AddSeconds(3), Day.AddMinutes(10).AddSeconds(-2), "b"),
                new FileSegment(0, Day.AddSeconds(6), Day.AddMinutes(10), "c"),
                new FileSegment(1, Day, Day.AddMinutes(10), "d"),
            };

            // b starts 3 s and ends 2 s from a on the same channel, so only a survives. c starts 6
            // s after a, beyond five seconds, and d is on channel 1.
            Assert.Equal(new[] { "a", "c", "d" }, Array.ConvertAll(IPlayer.Deduplicate(segments), segment => segment.fileName));
        }
    }
}
