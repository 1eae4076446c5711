/*
 * Writes SubRip subtitle files whose cues show a wall-clock timestamp for each second of a video,
 * and derives daylight-aware time zone abbreviations. GenerateTimeSubtitle takes its abbreviation
 * from EvleVo.Utils.GetTzAbbreviation; the two static helpers stand on their own.
 */
using System;
using System.IO;
using System.Linq;

namespace VideoAPI.Converter
{
    public class SubtitleSrtGenerator
    {
        public bool GenerateTimeSubtitle(string directory, string tempFilename, DateTime startTime, DateTime endTime, int time_offset, TimeZoneInfo selectedTimezone)
        {
            try
            {
                // Padding the end by 15 seconds makes the cues run past endTime. For example,
                // start 10:00:00 and end 10:00:05 give 20 cues, labelled 10:00:00 to 10:00:19.
                endTime += TimeSpan.FromSeconds(15);
                var curLocalTime = new DateTime();
                int subtitleNumber = 1;
                // Starts at DateTime's zero value, so the HH:mm:ss,fff cue times count from
                // 00:00:00,000 at the video's start.
                DateTime curPlayTime = new DateTime();
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Removing an old file first matters because every cue is appended.
                if (File.Exists(directory + "\\" + tempFilename + ".srt"))
                {
                    File.Delete(directory + "\\" + tempFilename + ".srt");
                }
                string timezone = EvleVo.Utils.GetTzAbbreviation(selectedTimezone, startTime);
                do
                {
                    using (FileStream fs = new FileStream(directory + "\\" + tempFilename + ".srt", FileMode.Append, FileAccess.Write))
                    {
                        using (var sw = new StreamWriter(fs))
                        {
                            string subtitlePart = subtitleNumber.ToString() + Environment.NewLine;
                            subtitlePart += curPlayTime.ToString("HH:mm:ss,fff") + " --> " + curPlayTime.AddSeconds(1).ToString("HH:mm:ss,fff") + Environment.NewLine;
                            // The label is the running startTime, with the abbreviation computed
                            // once before the loop.
                            subtitlePart += startTime.ToString("yyyy-MM-dd HH:mm:ss") +" "+ timezone + Environment.NewLine+ Environment.NewLine;

                            sw.Write(subtitlePart);
                        }
                    }
                    subtitleNumber++;
                    curPlayTime = curPlayTime.AddSeconds(1);
                    curLocalTime = startTime.AddSeconds(1);
                    startTime = curLocalTime;
                }
                while (curLocalTime < endTime);
                return true;
            }
            catch (Exception)
            {
                // Any failure returns false and may leave a partly written file.
                return false;
            }
        }
        /// <summary>
        /// Takes the first letter of each space-separated word of the zone Id; for example,
        /// "Pacific Standard Time" gives "PST", then "PDT" if daylight time is in effect now. Any
        /// exception falls back to a label such as "GMT+3" or "GMT-5" built from offset.
        /// </summary>
        public static string GetTimezoneAbbrevation(TimeZoneInfo selectedTimezone,int offset)
        {
            try
            {
                var result = string.Empty;
                var wordList = selectedTimezone.Id.Split(' ').ToList();
                wordList.ForEach(i => result += i[0]);
                // Daylight time is checked for the current moment in the selected zone, not for
                // the recording time.
                if (selectedTimezone.IsDaylightSavingTime(DateTime.Now)) { 
                    switch (result)
                    {
                        case "EST":
                            result = "EDT";
                            break;
                        case "CST":
                            result = "CDT";
                            break;
                        case "MST":
                            result = "MDT";
                            break;
                        case "PST":
                            result = "PDT";
                            break;
                        case "AST":
                            result = "ADT";
                            break;
                        case "HST":
                            result = "HDT";
                            break;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return "GMT"+ (offset >= 0 ? "+" : "") + offset;
            }
            
        }
        public static bool IsDaylightTime(DateTime timeToCheck)
        {
            // Always tests the Eastern zone. ConvertTime reads timeToCheck by its Kind, treating
            // Unspecified as local, before the daylight check.
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime convertedTime = TimeZoneInfo.ConvertTime(timeToCheck, tz);
            return tz.IsDaylightSavingTime(convertedTime);
        }
    }
}
