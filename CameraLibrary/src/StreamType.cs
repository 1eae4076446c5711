/*
 * Holds four string constants, each value spelled exactly like its name.
 */
namespace CameraLibrary
{
    public class StreamType
    {
        public const string ALARM = "ALARM";
        public const string REMOTE = "REMOTE";
        public const string LIVE = "LIVE";
        public const string BLACKBOX = "BLACKBOX";
    }
}
