/*
 * Builds one-line descriptions of the OS, processor, drives and video card for the log. It mixes
 * Environment and DriveInfo values with WMI results from QueryWmi. QueryWmi never throws: a failed
 * query yields a short note naming the exception type, so the rest of the line is still written.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace EvleVo
{
    /// <summary>
    /// One line each about the machine, for the log; WMI where Windows has it.
    /// </summary>
    public static class SystemAndHardwareInformation
    {
        private static string QueryWmi(string wmiClass, params string[] properties)
        {
            try
            {
                // The query is built from the names given. For example, ("Win32_Processor",
                // "Name", "NumberOfCores") becomes "SELECT Name,NumberOfCores FROM
                // Win32_Processor".
                using (var searcher = new ManagementObjectSearcher("SELECT " + string.Join(",", properties) + " FROM " + wmiClass))
                {
                    // Each returned instance becomes "Name: x, NumberOfCores: y", and instances
                    // are joined by "; ". Two video cards give two groups, and no instances give
                    // an empty string.
                    return string.Join("; ", searcher.Get().Cast<ManagementObject>().Select(item => string.Join(", ", properties.Select(property => property + ": " + item[property]))));
                }
            }
            catch (Exception e)
            {
                // Catches every exception type, since WMI can fail in many ways on machines
                // without the service or rights.
                return "WMI unavailable (" + e.GetType().Name + ")";
            }
        }

        public static string GetSystemInformation()
        {
            return "System: " + Environment.OSVersion + ", 64-bit OS: " + Environment.Is64BitOperatingSystem + ", 64-bit process: " + Environment.Is64BitProcess + ", CLR " + Environment.Version + ", " + QueryWmi("Win32_OperatingSystem", "Caption", "TotalVisibleMemorySize", "FreePhysicalMemory");
        }

        public static string GetProcesorInformation()
        {
            return "Processor: " + Environment.ProcessorCount + " logical processors, " + QueryWmi("Win32_Processor", "Name", "NumberOfCores", "MaxClockSpeed");
        }

        public static string GetDriveInfo()
        {
            // Skips drives that are not ready, because reading their format or sizes would throw.
            // Sizes use whole-MB integer division: 1,610,612,736 bytes gives 1536 MB.
            return "Drives: " + string.Join("; ", DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.Name + " " + drive.DriveFormat + " " + drive.AvailableFreeSpace / (1024 * 1024) + " MB free of " + drive.TotalSize / (1024 * 1024) + " MB"));
        }

        public static string GetVideoCardInformation()
        {
            return "Video card: " + QueryWmi("Win32_VideoController", "Name", "DriverVersion", "AdapterRAM");
        }
    }
}
