/*
 * Models a JSON alarm-settings message as a tree of classes: a root with module, operation,
 * parameter and session, then MDVR, then a list of IOP entries with alarm points and parameters.
 * FromJson and ToJson both use Converter.Settings, so reading and writing share one configuration.
 * Nearly every value is kept as a raw string. The exceptions are three enum-typed fields, whose
 * JSON strings the converter maps to enum cases through the helper classes. An unknown string in
 * one of those fields makes deserialization throw.
 */
namespace CameraLibrary.MdvrSettingsClasses
{
    using System;
    using System.Collections.Generic;

    using System.Globalization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// This is the root object of the message. The JsonProperty attributes bind the upper-case JSON
    /// keys to these properties.
    /// </summary>
    public class AlarmSettingsSensors
    {
        [JsonProperty("MODULE")]
        public string Module { get; set; }

        [JsonProperty("OPERATION")]
        public string Operation { get; set; }

        [JsonProperty("PARAMETER")]
        public Parameter Parameter { get; set; }

        [JsonProperty("SESSION")]
        public string Session { get; set; }

        /// <summary>
        /// Deserializes with the shared settings so the enum converter runs. Keys missing from the
        /// JSON leave their properties null.
        /// </summary>
        public static AlarmSettingsSensors FromJson(string json) => JsonConvert.DeserializeObject<AlarmSettingsSensors>(json, Converter.Settings);
    }

    public class Parameter
    {
        [JsonProperty("MDVR")]
        public Mdvr Mdvr { get; set; }
    }

    public class Mdvr
    {
        [JsonProperty("IOP")]
        public List<Iop> IopEntries { get; set; }
    }

    /// <summary>
    /// Every value here is a string, so numbers and flags arrive as the text sent and are not
    /// checked or converted.
    /// </summary>
    public class Iop
    {
        [JsonProperty("ACT")]
        public string Act { get; set; }

        [JsonProperty("AP")]
        public AlarmPoints AlarmPoints { get; set; }

        [JsonProperty("APR")]
        public AlarmParameters AlarmParameters { get; set; }

        [JsonProperty("AS")]
        public string AlarmSource { get; set; }

        [JsonProperty("EL")]
        public string ElementId { get; set; }

        [JsonProperty("EN")]
        public string EnableFlag { get; set; }

        [JsonProperty("N")]
        public string Number { get; set; }

        [JsonProperty("S")]
        public string Status { get; set; }

        [JsonProperty("SDT")]
        public string StartDateTime { get; set; }

        [JsonProperty("TM")]
        public string Time { get; set; }

        [JsonProperty("UT")]
        public string UpdateTime { get; set; }

        [JsonProperty("VT")]
        public string VideoTime { get; set; }
    }

    public class AlarmPoints
    {
        /// <summary>
        /// Maps a nested JSON array, for example [[{"E":"86399","S":"0"}]], to a list of lists.
        /// </summary>
        [JsonProperty("I")]
        public List<List<AlarmPointItem>> Points { get; set; }
    }

    public class AlarmPointItem
    {
        /// <summary>
        /// Only the string "86399" can be read into this field; any other value throws during
        /// deserialization.
        /// </summary>
        [JsonProperty("E")]
        public TimeOfDayLimits EndTime { get; set; }

        /// <summary>
        /// Only the string "0" can be read into this field; any other value throws.
        /// </summary>
        [JsonProperty("S")]
        public StartLimits State { get; set; }
    }

    public class AlarmParameters
    {
        [JsonProperty("AR")]
        public AlarmRecording Recording { get; set; }

        [JsonProperty("BZTI")]
        public string BuzzerInterval { get; set; }

        [JsonProperty("BZTY")]
        public string BuzzerType { get; set; }

        /// <summary>
        /// Every element of the CH array must be "255", because that is the only case the channel
        /// mapping knows. A single other value fails the whole message.
        /// </summary>
        [JsonProperty("CH")]
        public List<ChannelLimits> Channels { get; set; }

        [JsonProperty("DA")]
        public string Date { get; set; }

        [JsonProperty("ENBZ")]
        public string EnableBuzzer { get; set; }

        /// <summary>
        /// The key is kept as Ensp, unexpanded.
        /// </summary>
        [JsonProperty("ENSP")]
        public string Ensp { get; set; }

        [JsonProperty("ET")]
        public string EventType { get; set; }

        [JsonProperty("L")]
        public string Limit { get; set; }

        [JsonProperty("PS")]
        public PlaybackSource Playback { get; set; }

        [JsonProperty("SM")]
        public string SoundMode { get; set; }

        [JsonProperty("SS")]
        public SnapshotSettings Snapshot { get; set; }

        [JsonProperty("ST")]
        public string StartTime { get; set; }

        [JsonProperty("SU")]
        public string Suppress { get; set; }
    }

    public class AlarmRecording
    {
        [JsonProperty("CH")]
        public string Channel { get; set; }

        [JsonProperty("D")]
        public string Duration { get; set; }

        [JsonProperty("L")]
        public string Level { get; set; }

        [JsonProperty("P")]
        public string Priority { get; set; }

        [JsonProperty("ST")]
        public string StartTime { get; set; }
    }

    public class PlaybackSource
    {
        [JsonProperty("ID")]
        public string Id { get; set; }

        [JsonProperty("T")]
        public string Type { get; set; }
    }

    public class SnapshotSettings
    {
        [JsonProperty("EN")]
        public string Enabled { get; set; }
    }

    /// <summary>
    /// Pairs each enum case with the exact JSON string the message uses. ValueForString returns
    /// null for an unmatched string, and ReadJson turns that null into an exception.
    /// </summary>
    internal static class TimeOfDayLimitsExtensions
    {
        public static TimeOfDayLimits? ValueForString(string str)
        {
            switch (str)
            {
                case "86399": return TimeOfDayLimits.MaxSecondsOfDay;
                default: return null;
            }
        }

        public static TimeOfDayLimits ReadJson(JsonReader reader, JsonSerializer serializer)
        {
            // The token is read as a string first. A JSON null gives a null string, which falls to
            // the default case and then throws.
            var str = serializer.Deserialize<string>(reader);
            var maybeValue = ValueForString(str);
            if (maybeValue == null) throw new Exception("Unknown enum case " + str);
            return (TimeOfDayLimits)maybeValue;
        }

        public static void WriteJson(this TimeOfDayLimits value, JsonWriter writer, JsonSerializer serializer)
        {
            switch (value)
            {
                case TimeOfDayLimits.MaxSecondsOfDay:
                    serializer.Serialize(writer, "86399");
                    break;
            }
        }
    }

    /// <summary>
    /// Uses the same pattern as the TimeOfDayLimits helper, with "0" as the only known string.
    /// </summary>
    internal static class StartLimitsExtensions
    {
        public static StartLimits? ValueForString(string str)
        {
            switch (str)
            {
                case "0": return StartLimits.Zero;
                default: return null;
            }
        }

        public static StartLimits ReadJson(JsonReader reader, JsonSerializer serializer)
        {
            var str = serializer.Deserialize<string>(reader);
            var maybeValue = ValueForString(str);
            if (maybeValue == null) throw new Exception("Unknown enum case " + str);
            return (StartLimits)maybeValue;
        }

        public static void WriteJson(this StartLimits value, JsonWriter writer, JsonSerializer serializer)
        {
            switch (value)
            {
                case StartLimits.Zero:
                    serializer.Serialize(writer, "0");
                    break;
            }
        }
    }

    /// <summary>
    /// Uses the same pattern again, with "255" as the only known string.
    /// </summary>
    internal static class ChannelLimitsExtensions
    {
        public static ChannelLimits? ValueForString(string str)
        {
            switch (str)
            {
                case "255": return ChannelLimits.MaxChannel;
                default: return null;
            }
        }

        public static ChannelLimits ReadJson(JsonReader reader, JsonSerializer serializer)
        {
            var str = serializer.Deserialize<string>(reader);
            var maybeValue = ValueForString(str);
            if (maybeValue == null) throw new Exception("Unknown enum case " + str);
            return (ChannelLimits)maybeValue;
        }

        public static void WriteJson(this ChannelLimits value, JsonWriter writer, JsonSerializer serializer)
        {
            switch (value)
            {
                case ChannelLimits.MaxChannel:
                    serializer.Serialize(writer, "255");
                    break;
            }
        }
    }

    /// <summary>
    /// Mirrors FromJson with the same settings, so enum fields are written back as the same strings
    /// they were read from.
    /// </summary>
    public static class Serialize
    {
        public static string ToJson(this AlarmSettingsSensors self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal class Converter : JsonConverter
    {
        /// <summary>
        /// Both the plain and the nullable forms are claimed, so that nullable enum properties also
        /// pass through this converter.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(TimeOfDayLimits) || t == typeof(StartLimits) || t == typeof(ChannelLimits) || t == typeof(TimeOfDayLimits?) || t == typeof(StartLimits?) || t == typeof(ChannelLimits?);

        /// <summary>
        /// The converter dispatches on the requested type to the matching helper. A null token is
        /// accepted only for the nullable types. For a plain TimeOfDayLimits, a null token reaches
        /// the helper, which reads it as a null string and throws "Unknown enum case ".
        /// </summary>
        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (t == typeof(TimeOfDayLimits))
                return TimeOfDayLimitsExtensions.ReadJson(reader, serializer);
            if (t == typeof(StartLimits))
                return StartLimitsExtensions.ReadJson(reader, serializer);
            if (t == typeof(ChannelLimits))
                return ChannelLimitsExtensions.ReadJson(reader, serializer);
            if (t == typeof(TimeOfDayLimits?))
            {
                // Returning null before the helper runs lets nullable fields accept an explicit
                // JSON null.
                if (reader.TokenType == JsonToken.Null) return null;
                return TimeOfDayLimitsExtensions.ReadJson(reader, serializer);
            }
            if (t == typeof(StartLimits?))
            {
                if (reader.TokenType == JsonToken.Null) return null;
                return StartLimitsExtensions.ReadJson(reader, serializer);
            }
            if (t == typeof(ChannelLimits?))
            {
                if (reader.TokenType == JsonToken.Null) return null;
                return ChannelLimitsExtensions.ReadJson(reader, serializer);
            }
            // Reached only if CanConvert admitted a type that has no branch here.
            throw new Exception("Unknown type");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Boxing a nullable enum that has a value yields the underlying enum type, so nullable
            // values are written through the same three branches.
            var t = value.GetType();
            if (t == typeof(TimeOfDayLimits))
            {
                ((TimeOfDayLimits)value).WriteJson(writer, serializer);
                return;
            }
            if (t == typeof(StartLimits))
            {
                ((StartLimits)value).WriteJson(writer, serializer);
                return;
            }
            if (t == typeof(ChannelLimits))
            {
                ((ChannelLimits)value).WriteJson(writer, serializer);
                return;
            }
            throw new Exception("Unknown type");
        }

        /// <summary>
        /// Shared by FromJson and ToJson. Ignoring metadata makes keys such as $id or $type
        /// ordinary properties instead of reference or type instructions. DateParseHandling.None
        /// keeps date-like strings as text, so string fields such as StartDateTime receive the raw
        /// text unchanged. The ISO converter with AssumeUniversal applies only to DateTime members,
        /// and every date or time field in these classes is a string.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Converter(),
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
