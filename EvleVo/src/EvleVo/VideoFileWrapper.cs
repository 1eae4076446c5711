using System;
using StreamaxClient;

namespace EvleVo
{
    /// <summary>
    /// A recording in the videos list of the selected day.
    /// </summary>
    public class VideoFileWrapper
    {
        private readonly FileSegment segment;

        public VideoFileWrapper(FileSegment segment, DateTime dayStart, DateTime dayEnd)
        {
            this.segment = segment;
            StartRange = segment.start > dayStart ? segment.start : dayStart;
        }

        public DateTime Start => segment.start;
        public DateTime End => segment.end;
        public uint Channel => segment.channelNumber;

        /// <summary>
        /// The segment's first moment inside the selected day.
        /// </summary>
        public DateTime StartRange { get; }

        public bool contains(DateTime time) => segment.contains(time);

        public bool DoesNotInclude(DateTime time) => !contains(time);

        public override string ToString()
        {
            return Utils.ToSpecificTimeZone(Start, VideoProcessingPage.selTZ).ToString("T") + " - " + Utils.ToSpecificTimeZone(End, VideoProcessingPage.selTZ).ToString("T");
        }
    }
}
