// Stand-in for the Wowza Streaming Engine REST API: serves WowzaServer on 127.0.0.1:8087 until
// Enter is pressed or the process is stopped.
using WowzaStandIn;

using var server = new WowzaServer();
server.Start();
Console.WriteLine("Wowza REST API stand-in listening on " + WowzaServer.Prefix);
if (Console.ReadLine() == null)
{
    Thread.Sleep(Timeout.Infinite);
}
