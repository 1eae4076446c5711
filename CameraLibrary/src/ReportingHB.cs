/*
 * Sends a comma-separated heartbeat over UDP once per timer interval, carrying the server name, a
 * local IPv4 address, a packet count and either START or a version string. The constructor
 * resolves the address and starts a System.Timers.Timer whose Elapsed handler builds each report.
 * Callers feed the count through addPacket and may change the version or address between ticks.
 */
namespace CameraLibrary
{
    using System;
    using System.Net.Sockets;
    using System.Net;
    using System.Text;
    using System.Timers;

    public class ReportingHB
    {
        #region Member Variables
        string serverName;
        string ip;
        /// <summary>
        /// This value is reported until addVersionNumber is called, except on the first report,
        /// which shows START instead.
        /// </summary>
        string version = "0.0.0.0";
        Timer secondsTimer;

        string daemonServer = "";
        int daemonPort = 0;

        int counter = 0;

        bool firstReport = true;
        #endregion

        public ReportingHB(string incServerName, int timeSeconds = 1, string destIP = "192.168.100.72", int destPort = 22359)
        {
            #region Initialize Member Variables

            serverName = incServerName;

            daemonServer = destIP;
            daemonPort = destPort;

            // Takes the first IPv4 address of the host; when there is none, ip stays null and the
            // reports carry an empty field in its place, since string concatenation turns null
            // into "".
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress address in host.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = address.ToString();
                    break;
                }
            }

            // Seconds are turned into milliseconds, e.g. 5 gives a 5000 ms interval; zero or a
            // negative value makes the Timer constructor throw.
            secondsTimer = new Timer(timeSeconds * 1000);
            secondsTimer.Enabled = true;
            secondsTimer.Elapsed += new ElapsedEventHandler(secondsTimerTickHandler);
            #endregion
        }

        //Send a message over UDP.    
        private void UDPReport(string message)
        {
            // A new client is opened for every report and closed when the report is done,
            // whether the send succeeded or not.
            using UdpClient udpClient = new UdpClient();
            try
            {
                udpClient.Connect(daemonServer, daemonPort);
                // ASCII encoding turns any non-ASCII character in the server name or version into
                // '?'.
                var sendBytes = Encoding.ASCII.GetBytes(message);
                udpClient.Send(sendBytes, sendBytes.Length);
                udpClient.Close();
            }
            catch (Exception err)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DIAGNOSTIC, "Failed to send message via UDP " + Environment.NewLine + err.Message + Environment.NewLine + err.StackTrace, TypeOfText.ERROR);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DIAGNOSTIC, "Failed to send message via UDP " + Environment.NewLine + err.Message + Environment.NewLine + err.StackTrace);
            }
        }

        private void secondsTimerTickHandler(object sender, EventArgs e)
        {
            // The count is taken and reset in one step, so a packet added during a tick is
            // counted in the next report. Counter reset makes each report a per-interval count,
            // e.g. 40 addPacket calls in a 1-second interval report 40.
            int counter = System.Threading.Interlocked.Exchange(ref this.counter, 0);
            if (firstReport)
            {
                // Gives, for example, MSv3,<serverName>,<ip>,40,START; flipping the flag below
                // means only the first tick of an instance sends START.
                UDPReport("MSv3" + "," + serverName + "," + ip + "," + counter + "," + "START");
                firstReport = !firstReport;
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DIAGNOSTIC, "MSv3" + "," + serverName + "," + ip + "," + counter + "," + "START", TypeOfText.NORMAL);
            }
            else
            {
                UDPReport("MSv3" + "," + serverName + "," + ip + "," + counter + "," + version);
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DIAGNOSTIC, "MSv3" + "," + serverName + "," + ip + "," + counter + "," + version, TypeOfText.NORMAL);
            }
        }

        #region Timer Loop

        public void addPacket()
        {
            // Interlocked keeps increments from other threads from being lost when the tick
            // handler swaps the count to zero.
            System.Threading.Interlocked.Increment(ref counter);
        }

        public void addVersionNumber(string appVersion)
        {
            version = appVersion;
        }

        public void updateIP(string newip)
        {
            ip = newip;
        }
        #endregion
    }
}
