/*
 * Parses one alarm record from a fixed-layout byte array, reading type and importance from single
 * bytes, the name from sixteen UTF-8 bytes, and the start and end times from two twelve-byte
 * slices handed to DateInfo.
 */
using System;
using System.Linq;
using System.Text;

namespace CameraLibrary.BlackboxData {
    public class AlarmInfo {
        int alarmType;
        AlarmImportanceEnum alarmImportance;
        String alarmName;
        DateInfo alarmStart;
        DateInfo alarmEnd;

        /// <summary>
        /// The offsets run up to byte 178, so a full record is 179 bytes; fewer than 26 bytes
        /// throws at the name read.
        /// </summary>
        public AlarmInfo(byte[] dataInfoPart) {
            AlarmType = dataInfoPart[7];
            // A byte above 2 still casts, giving an importance value with no enum name.
            AlarmImportance = (AlarmImportanceEnum)dataInfoPart[8];
            // Exactly 16 bytes are decoded from offset 10, and any zero bytes in that span stay in
            // the string as characters.
            alarmName = Encoding.UTF8.GetString(dataInfoPart, 10, 16);
            AlarmStart = new DateInfo(dataInfoPart.Skip(155).Take(12).ToArray());
            AlarmEnd = new DateInfo(dataInfoPart.Skip(167).Take(12).ToArray());
        }

        public int AlarmType { get => alarmType; set => alarmType = value; }
        public AlarmImportanceEnum AlarmImportance { get => alarmImportance; set => alarmImportance = value; }
        public string AlarmName { get => alarmName; set => alarmName = value; }
        public DateInfo AlarmStart { get => alarmStart; set => alarmStart = value; }
        public DateInfo AlarmEnd { get => alarmEnd; set => alarmEnd = value; }
    }
}
