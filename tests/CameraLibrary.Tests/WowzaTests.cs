using System;
using WowzaStandIn;
using Xunit;
using static CameraLibrary.WowzaControler;

namespace CameraLibrary.Tests
{
    public class WowzaTests
    {
        [Fact]
        public void StreamFilesAreAddedConnectedUpdatedAndRemoved()
        {
            // Set before the controller is created, so it is in place whichever of the two reads
            // it.
            Environment.SetEnvironmentVariable("WOWZA_HOST", "127.0.0.1");
            // Disposing at the end of the test closes the listener, which ends the server's loop.
            using var server = new WowzaServer();
            server.Start();
            var wowza = new WowzaControler();

            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.ADD_APPLICATION, "fleet"));
            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.ADD_STREAM, "fleet", "cam1", "rtsp://127.0.0.1/cam1"));
            Assert.True(wowza.CheckIfStreamExists(wowza.SendRequestToWowza(Operation.GET_STREAM_LIST, "fleet"), "cam1"));
            Assert.Contains("fleet", wowza.SendRequestToWowza(Operation.GET_APPLICATION_LIST));

            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.CONNECT_STREAM, "fleet", "cam1"));
            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.DISCONNECT_STREAM, "fleet", "cam1"));
            // The first disconnect removed the incoming stream, so the server answers 404 and the
            // controller returns "error".
            Assert.Equal("error", wowza.SendRequestToWowza(Operation.DISCONNECT_STREAM, "fleet", "cam1"));

            // The non-ASCII letter checks that the URI survives the round trip through UTF-8
            // request and reply bodies.
            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.UPDATE_STREAM, "fleet", "cam1", "rtsp://127.0.0.1/caméra2"));
            Assert.Contains("rtsp://127.0.0.1/caméra2", wowza.SendRequestToWowza(Operation.GET_STREAM, "fleet", "cam1"));
            Assert.NotEqual("error", wowza.SendRequestToWowza(Operation.REMOVE_STREAM, "fleet", "cam1"));
            Assert.False(wowza.CheckIfStreamExists(wowza.SendRequestToWowza(Operation.GET_STREAM_LIST, "fleet"), "cam1"));
            // After removal the server answers 404, which the controller reports as "error".
            Assert.Equal("error", wowza.SendRequestToWowza(Operation.GET_STREAM, "fleet", "cam1"));

            // Requests missing their application or stream name also give "error".
            Assert.Equal("error", wowza.SendRequestToWowza(Operation.ADD_STREAM));
            Assert.Equal("error", wowza.SendRequestToWowza(Operation.GET_STREAM, "fleet"));
        }
    }
}
