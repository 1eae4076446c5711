/*
 * Declares styles for diagnostic text and names the program's modules, such as the FTP reader and
 * the database.
 */
namespace CameraLibrary {

    public enum TypeOfText { NORMAL, ERROR, SPECIAL };
    public enum Module { FTP_READER, ORACLE_DATABASE, CAMERA_LIBRARY, MEDIA_SERVER, COMMUNICATION_SERVER, FFMPEG_OUTPUT, ALARM, BLIP_LOG, IGNITION};

}
