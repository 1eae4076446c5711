namespace CameraLibrary
{
    public static class LogTypeExtensions
    {
        /// <summary>
        /// The log type as readable text, for example MDVR_MESSAGE gives "Mdvr message".
        /// </summary>
        public static string ToFriendlyString(this LogType logType)
        {
            string text = logType.ToString().Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
