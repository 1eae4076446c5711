/*
 * Formats diagnostic lines as local time, module, log type and text. ConsoleLog prints them, in
 * red for errors, and LogWrite appends them to the current day's file under Logs in the base
 * directory. Both methods share FormatLine, so console and file lines look the same, and one lock
 * serializes the file appends.
 */
using System;
using System.IO;

namespace CameraLibrary
{
    /// <summary>
    /// Writes the library's diagnostic lines to the console and to a daily log file in the Logs
    /// folder of the program's base directory.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Shared by every thread that calls LogWrite. It orders only this process's own appends.
        /// </summary>
        private static readonly object fileLock = new object();

        private static string FormatLine(Module module, LogType logType, string text)
        {
            // The module and log type print through their ToString, giving lines such as "...
            // [CAMERA_LIBRARY] [DATABASE] text".
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + module + "] [" + logType + "] " + text;
        }

        public static void ConsoleLog(Module module, LogType logType, string text, TypeOfText typeOfText)
        {
            if (typeOfText == TypeOfText.ERROR)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            Console.WriteLine(FormatLine(module, logType, text));
            // Restores the colour after an error line so later lines print normally.
            Console.ResetColor();
        }

        public static void LogWrite(Module module, LogType logType, string text)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // Runs on every call, so a Logs folder deleted while running is created again.
                Directory.CreateDirectory(folder);
                lock (fileLock)
                {
                    // The file name is taken at write time, so writes after midnight go to a new
                    // day's file.
                    File.AppendAllText(Path.Combine(folder, "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), FormatLine(module, logType, text) + Environment.NewLine);
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught here; other exceptions reach the caller.
                Console.WriteLine("Failed to write the log file: " + e.Message);
            }
        }
    }
}
