using System;
using System.Globalization;
using System.Text;

namespace CameraLibrary.BlackboxData {
    /// <summary>
    /// A 12-byte date block of a recorder packet: the date as ASCII digits yyMMddHHmmss.
    /// </summary>
    public class DateInfo {
        DateTime date;

        public DateInfo(byte[] dateBlock) {
            Date = DateTime.ParseExact(Encoding.ASCII.GetString(dateBlock, 0, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public DateTime Date { get => date; set => date = value; }
    }
}
