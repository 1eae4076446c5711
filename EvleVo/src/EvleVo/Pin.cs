/*
 * An immutable mark of a moment, kept in UTC, with a description and the channels that have
 * footage then. Its local time is computed on each read from the page's selected time zone, so
 * changing that zone changes how existing pins display.
 */
using System;
using System.Collections.Generic;

namespace EvleVo
{
    /// <summary>
    /// A moment the user marked, with the channels that have footage then.
    /// </summary>
    public class Pin
    {
        public Pin(DateTime time, string description, List<DisplayChannel> channels)
        {
            PinTimeInUTC = time;
            Description = description;
            // The list is kept by reference, so later changes by the caller show here.
            ChannelList = channels;
        }

        public DateTime PinTimeInUTC { get; }
        public DateTime PinTimeInLocalTZ => Utils.ToSpecificTimeZone(PinTimeInUTC, VideoProcessingPage.selTZ);
        public string Description { get; }
        public List<DisplayChannel> ChannelList { get; }

        public override string ToString()
        {
            return PinTimeInLocalTZ.ToString("G") + " " + Description;
        }
    }
}
