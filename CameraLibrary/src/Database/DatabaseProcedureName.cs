/*
 * Collects the names of database stored procedures as string constants so that callers share one
 * spelling of each. Every value is a schema-qualified name, with the schema and the procedure
 * separated by a dot, and the casing varies from name to name.
 */
namespace CameraLibrary.Database
{
    public class DatabaseProcedureName
    {
        /// <summary>
        /// Each constant is compile-time text, so a changed value only takes effect after dependent
        /// code is rebuilt.
        /// </summary>
        public const string CHECK_CLIENTREQUESTS = "GPS.FLEETCAM_REVIEWLIVESTREAM";
        public const string SAVE_STREAMURL = "GPS.FLEETCAM_INSERTSTREAMURL";
        public const string SAVE_IMAGEURL = "GPS.FLEETCAM_INSERTIMAGELOG2";
        public const string GET_LAST_LOG = "GPS.fleetcam_reviewlastlog";
        public const string SAVE_ALARMINFO = "GPS.FLEETCAM_INSERTEVENTHEADER";
        public const string SAVE_VIDEOURL = "GPS.FLEETCAM_INSERTEVENTCAM";
        public const string SAVE_BREADCRUMB = "GPS.FLEETCAM_INSERTLOG";
        public const string GET_ALARMS_WITHOUT_VIDEO = "GPS.FLEETCAM_REVIEWEVENTSNOPATH";
        public const string SAVE_HISTORICAL_BREADCRUMB = "GPS.FLEETCAM_INSERTEVENTLOG";
        public const string SAVE_STORAGE_INFO = "GPS.fleetcam_insertdvrstorage";
        public const string INSERT_VIDEO_TIME_PERIOD = "GPS.fleetcam_inserttimeframe";
        public const string SET_STORAGE_TYPE_TO_TIME_PERIOD = "gps.fleetcam_insertdvrstoragetype";
        public const string GET_LAST_VIDEO_END_TIME = "gps.fleetcam_getlastvideoendtime";
        public const string INSERT_FIRST_AVAILABLE_VIDEO = "gps.fleetcam_insertvideoavailable";
        public const string CHECK_HISTCLIENTREQUESTS = "GPS.FLEETCAM_HISREVIEWLIVESTREAM";
        public const string SAVE_HISTSTREAMURL = "GPS.FLEETCAM_HISINSERTSTREAMURL";
        public const string MARK_HISTORICAL_REQUEST = "gps.fleetcam_markhiscam";
        public const string CHECK_SAVE = "GPS.FLEETCAM_CHECKSAVE";
        public const string CLEANUP = "GPS.FLEETCAM_CLEANUP";
        /// <summary>
        /// The two TEST_ constants hold ordinary procedure names; nothing in this class treats them
        /// differently from the others.
        /// </summary>
        public const string TEST_INSERT_HISTORICAL_REQUEST = "GPS.web_insert_camhis_request";
        public const string TEST_SAVE_VIDEO = "GPS.FLEETCAM_SAVEVIDEO";
    }
}
