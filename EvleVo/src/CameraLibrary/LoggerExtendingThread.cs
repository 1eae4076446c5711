/*
 * Writes log messages to a per-day text file in the user profile folder. ThreadedLogger.LogMessage
 * queues AsyncLogMessage on the BaseLogger worker thread. AsyncLogMessage opens that day's file
 * for append and hands it to Log, which writes one timestamped entry.
 */
using System;
using System.IO;

using System.Net;
using System.Diagnostics;

namespace CameraLibrary
{
    public class LoggerExtendingThread : ThreadedLogger
    {
        public enum DiagnosticType
        {
            IGNITION,
            HEARTHBEAT,
            CONFIG_CHANGE,
            ALARM,
            CONNECTION,
            ERROR,
            UNSPECIFIED,
            DOWNLOADING_THUMBNAIL,
            LIVESTREAM,
            DOWNLOAD
        }


        private String serverUrl;
        private String savingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static String exePath = string.Empty;
        private Loggers.QueuedActionLogger databaseInserter = new Loggers.QueuedActionLogger();

        public LoggerExtendingThread() : base()
        {
            String localHost = Dns.GetHostName();
            // Keeps the first address the DNS lookup returns for the local host name; an empty
            // address list throws here, in the constructor.
            serverUrl = Dns.GetHostByName(localHost).AddressList[0].ToString();
        }

        /// <summary>
        /// Each entry starts with a newline, then the time, date and the type's friendly text.
        /// AsyncLogMessage passes no type, so its entries use UNSPECIFIED. Write errors are
        /// swallowed.
        /// </summary>
        private void Log(String logMessage, TextWriter txtWriter, LogType logType = LogType.UNSPECIFIED)
        {
            try
            {
                txtWriter.Write("\n[{0} {1}]", DateTime.Now.ToLongTimeString(),
                           DateTime.Now.ToLongDateString());
                txtWriter.Write(" [{0}]", logType.ToFriendlyString());
                txtWriter.Write(" {0}", logMessage);
                txtWriter.Close();
            }
            catch (Exception)
            {
            }
        }

        public override void AsyncLogMessage(string message)
        {
            exePath = savingFilePath;
            try
            {
                String curDate = DateTime.Now.ToString("yyyy-MM-dd");
                using (StreamWriter w = File.AppendText(exePath + "\\Jalvavex Offline Reader_log_" + curDate + ".txt"))
                {
                    Log(message, w);
                }
            }
            catch (IOException ioe)
            {
                // Other exception types reach ProcessQueue in BaseLogger, which catches them.
                Debug.WriteLine("Exception in logger" + Environment.NewLine + ioe.ToString());
            }
        }
    }
}
