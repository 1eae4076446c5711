/*
 * Checks CameraLibrary message handling. Device requests and responses are serialized with MODULE,
 * OPERATION, the body and SESSION in that order, and a null body is dropped. Alarm settings
 * round-trip through JSON, keeping their fixed values and rejecting an unknown one. A fixed-size
 * alarm packet decodes into type, importance, name and times.
 */
using System;
using System.Linq;
using System.Text;
using CameraLibrary.BlackboxData;
using CameraLibrary.MdvrSettingsClasses;
using Xunit;

namespace CameraLibrary.Tests
{
    public class MessageTests
    {
        [Fact]
        public void DeviceMessagesKeepTheirOrderAndLeaveOutANullBody()
        {
            // A response body goes under RESPONSE and a request body under PARAMETER. Comparing
            // whole strings also checks the key order.
            Assert.Equal("{\"MODULE\":\"CERTIFICATE\",\"OPERATION\":\"CONNECT\",\"RESPONSE\":{\"ERRORCODE\":0},\"SESSION\":\"s1\"}",
                NetworkOperation.GenerateDeviceResponse("s1", "CERTIFICATE", OperationName.CONNECT, new { ERRORCODE = 0 }));
            Assert.Equal("{\"MODULE\":\"MEDIASTREAMMODEL\",\"OPERATION\":\"GETPOS\",\"PARAMETER\":{\"CH\":1},\"SESSION\":\"s2\"}",
                NetworkOperation.GenerateDeviceRequest("s2", "MEDIASTREAMMODEL", OperationName.GETPOS, new { CH = 1 }));
            // With no body argument, neither RESPONSE nor PARAMETER appears.
            Assert.Equal("{\"MODULE\":\"M\",\"OPERATION\":\"KEEPALIVE\",\"SESSION\":\"s3\"}",
                NetworkOperation.GenerateDeviceResponse("s3", "M", OperationName.KEEPALIVE));
            Assert.Equal("{\"MODULE\":\"M\",\"OPERATION\":\"KEEPALIVE\",\"SESSION\":\"s4\"}",
                NetworkOperation.GenerateDeviceRequest("s4", "M", OperationName.KEEPALIVE));
        }

        /// <summary>
        /// END is a marker that each test replaces with a seconds value before parsing.
        /// </summary>
        private const string Settings = "{\"MODULE\":\"CONFIGMODEL\",\"OPERATION\":\"SET\",\"PARAMETER\":{\"MDVR\":{\"IOP\":[{\"ACT\":\"1\",\"AP\":{\"I\":[[{\"E\":\"END\",\"S\":\"0\"}]]},\"APR\":{\"CH\":[\"255\"],\"ET\":\"2\"},\"EN\":\"1\",\"SDT\":\"2024-01-02T03:04:05Z\"}]}},\"SESSION\":\"abc\"}";

        [Fact]
        public void SettingsRoundTripKeepsTheFixedValues()
        {
            // 86399 is the last second of a day: 24 × 3600 − 1.
            var settings = AlarmSettingsSensors.FromJson(Settings.Replace("END", "86399"));
            var iop = settings.Parameter.Mdvr.IopEntries.Single();
            // That string value maps onto the MaxSecondsOfDay constant.
            Assert.Equal(TimeOfDayLimits.MaxSecondsOfDay, iop.AlarmPoints.Points[0][0].EndTime);
            Assert.Equal("2024-01-02T03:04:05Z", iop.StartDateTime);

            string json = settings.ToJson();

            // Serializing writes the value back as the same string, with E still before S.
            Assert.Contains("\"E\":\"86399\",\"S\":\"0\"", json);
            Assert.Contains("\"CH\":[\"255\"]", json);
            // The session survives a second parse of the produced JSON.
            Assert.Equal("abc", AlarmSettingsSensors.FromJson(json).Session);
        }

        [Fact]
        public void AnUnknownFixedValueThrows()
        {
            // 86398 is not one of the fixed values, and the exception text must name it.
            var e = Assert.ThrowsAny<Exception>(() => AlarmSettingsSensors.FromJson(Settings.Replace("END", "86398")));
            Assert.Contains("86398", e.ToString());
        }

        [Fact]
        public void AlarmPacketIsDecoded()
        {
            // The layout puts type at byte 7, importance at byte 8, the name from byte 10, and
            // start and end times as twelve ASCII digits at 155 and 167. 167 + 12 = 179 fills the
            // packet exactly.
            var packet = new byte[179];
            packet[7] = 12;
            packet[8] = 2;
            Encoding.UTF8.GetBytes("Overspeed").CopyTo(packet, 10);
            Encoding.ASCII.GetBytes("240315083000").CopyTo(packet, 155);
            Encoding.ASCII.GetBytes("240315083145").CopyTo(packet, 167);

            var alarm = new AlarmInfo(packet);

            Assert.Equal(12, alarm.AlarmType);
            Assert.Equal(AlarmImportanceEnum.URGENT, alarm.AlarmImportance);
            // The name field is padded with NUL bytes, so they are trimmed before comparing.
            Assert.Equal("Overspeed", alarm.AlarmName.TrimEnd('\0'));
            // The twelve digits are read as two-digit year, month, day, hour, minute and second.
            Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0), alarm.AlarmStart.Date);
            Assert.Equal(new DateTime(2024, 3, 15, 8, 31, 45), alarm.AlarmEnd.Date);
        }
    }
}
