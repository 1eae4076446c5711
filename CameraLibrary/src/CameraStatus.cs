/*
 * Declares the enums shared across the camera library: blip kinds, camera connection states, live
 * versus remote cameras, and log categories.
 */
namespace CameraLibrary
{
    public enum BlipType { ANOTHER, TIME, DISTANCE, ANGLE };
    public enum CameraStatus { NOT_CONNECTED, CONNECTED, AWAIT, BUFFERING, STREAMING, ERROR };
    public enum CameraType { LIVE, REMOTE };
    public enum LogType { FTP, UNSPECIFIED, DATABASE, MDVR_MESSAGE, DIAGNOSTIC, STREAM, RTMP, VIDEO, AUDIO, V_ALIVE, V_REMOTE, V_DOWNLOAD};

    public enum CsvLogType { CONNECT, DISCONNECT, IGNITIION_ON, IGNITION_OFF, BLIP };
}
