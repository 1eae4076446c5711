// The library's example: with the Wowza stand-in running and WOWZA_HOST=127.0.0.1, adds an
// application and a stream file, prints the stream list and one device response.
using System;
using CameraLibrary;
using static CameraLibrary.WowzaControler;

var wowza = new WowzaControler();
wowza.SendRequestToWowza(Operation.ADD_APPLICATION, "fleet");
wowza.SendRequestToWowza(Operation.ADD_STREAM, "fleet", "cam1", wowza.generateRtspUrl("cam1"));
string streams = wowza.SendRequestToWowza(Operation.GET_STREAM_LIST, "fleet");
Console.WriteLine("Stream list: " + streams);
Console.WriteLine("cam1 exists: " + wowza.CheckIfStreamExists(streams, "cam1"));
Console.WriteLine(NetworkOperation.GenerateDeviceResponse("session1", "CERTIFICATE", OperationName.CONNECT, new { ERRORCODE = 0 }));
