/*
 * Gathers 36 string constants in a single region, each value spelled exactly like its name, such
 * as CONNECT holding "CONNECT". The class has no instance members, so the values are read as
 * OperationName.CONNECT and the like.
 */
namespace CameraLibrary
{
    public class OperationName
    {
        #region VehicleMonServer
        /// <summary>
        /// Because these are const, their values are copied into every compiled caller, so changing
        /// one means rebuilding those callers as well.
        /// </summary>
        public const string CONNECT = "CONNECT";
        public const string KEEPALIVE = "KEEPALIVE";
        public const string REQUESTALIVEVIDEO = "REQUESTALIVEVIDEO";
        public const string GETIFRAME = "GETIFRAME";
        public const string CREATESTREAM = "CREATESTREAM";
        public const string SETAUTOENCODE = "SETAUTOENCODE";
        public const string CONTROLSTREAM = "CONTROLSTREAM";
        public const string CONTROLREMOTEPLAYBACK = "CONTROLREMOTEPLAYBACK";
        public const string CLIENTREQUESTFORSTREAM = "CLIENTREQUESTFORSTREAM";
        public const string VIEWERSCOUNT = "VIEWERSCOUNT";
        public const string ENDSTREAM = "ENDSTREAM";
        public const string STOPSTREAM = "STOPSTREAM";
        public const string SENDALARMINFO = "SENDALARMINFO";
        public const string MEDIATASKSTART = "MEDIATASKSTART";
        public const string MEDIATASKSTOP = "MEDIATASKSTOP";
        public const string REQUESTREMOTEPLAYBACK = "REQUESTREMOTEPLAYBACK";
        public const string GETSTORAGEINFO = "GETSTORAGEINFO";
        /// <summary>
        /// All values are distinct, but some begin with another, such as REQUESTREMOTEPLAYBACK here
        /// and GETCTR below GETCTRLUTC, so only a whole-string comparison tells them apart.
        /// </summary>
        public const string REQUESTREMOTEPLAYBACKFROMUSER = "REQUESTREMOTEPLAYBACKFROMUSER";
        public const string REMOTEPLAYBACKSTART = "REMOTEPLAYBACKSTART";
        public const string SPI = "SPI";
        public const string MDVRNOTCONNECTED = "MDVRNOTCONNECTED";
        public const string REQUESTDOWNLOADVIDEO = "REQUESTDOWNLOADVIDEO";
        public const string REQUESTDOWNLOADVIDEOFROMUSER = "REQUESTDOWNLOADVIDEOFROMUSER";
        public const string GETVERSINFOBYSW = "GETVERSINFOBYSW";

        
        /// <summary>
        /// The constants below the blank lines belong to the same region and class as those above;
        /// the spacing has no effect in code.
        /// </summary>
        public const string GETYUNWEIINFO = "GETYUNWEIINFO";
        public const string GETPOS = "GETPOS";
        public const string GETPOSCLIENTREQUEST = "GETPOSCLIENTREQUEST";
        public const string QUERYFILELIST = "QUERYFILELIST";
        public const string DOWNDATASTART = "DOWNDATASTART";
        public const string GETDEVINFOSTATUS = "GETDEVINFOSTATUS";
        public const string GETCTRLUTC = "GETCTRLUTC";
        public const string GETCTR = "GETCTR";

        public const string UPMSTATISTICS = "UPMSTATISTICS";

        public const string UPDATEIOSTATUS = "UPDATEIOSTATUS";

        public const string GETCALENDAR = "GETCALENDAR";
        public const string RESTARTSERVER = "RESTARTSERVER";
        #endregion
    }
}
