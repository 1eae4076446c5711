/*
 * Checks ReportingHB's UDP reports against a loopback socket. The first report carries the packet
 * count and START. After addVersionNumber, a later report carries the version with the count of
 * the new interval.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace CameraLibrary.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void ReportsStartThenTheVersionWithEachIntervalsCount()
        {
            // Port 0 lets the system pick a free port, which is read back on the next lines.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // A five-second timeout makes Receive throw instead of hanging when no report comes.
            listener.Client.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // The expected text embeds the address NetworkOperation reports. A null address
            // concatenates as an empty string.
            string ip = NetworkOperation.LocalIPAddress()?.ToString();

            var heartbeat = new ReportingHB("name", 1, "127.0.0.1", port);
            heartbeat.addPacket();
            heartbeat.addPacket();
            heartbeat.addPacket();
            var from = new IPEndPoint(IPAddress.Any, 0);
            // Three addPacket calls before the first report give the count 3.
            Assert.Equal("MSv3,name," + ip + ",3,START", Encoding.ASCII.GetString(listener.Receive(ref from)));

            // The tick resets the count, so the next interval is counted after it.
            System.Threading.Thread.Sleep(300);
            heartbeat.addVersionNumber("1.2.3");
            heartbeat.addPacket();
            string report;
            do
            {
                // A late timer can still send the earlier interval's report first.
                report = Encoding.ASCII.GetString(listener.Receive(ref from));
            } while (report.EndsWith(",0.0.0.0"));
            // The count 1 is the single addPacket made after the sleep.
            Assert.Equal("MSv3,name," + ip + ",1,1.2.3", report);
        }
    }
}
