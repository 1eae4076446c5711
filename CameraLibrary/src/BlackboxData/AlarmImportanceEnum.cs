/*
 * Alarm importance levels; declaration order fixes their byte values 0, 1, 2.
 */
namespace CameraLibrary.BlackboxData {
    public enum AlarmImportanceEnum { IMPORTANT, GENERAL, URGENT };
}
