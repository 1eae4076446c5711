/*
 * Starting window that shows the assembly version, points the FONTCONFIG_FILE environment variable
 * at a config file in the application folder, force-closes running ffmpeg processes and fills a
 * time zone list. The user then picks a folder. Only a drive root is accepted, and it is opened as
 * an N9M disk, trying FS4 before FS5. On success, the disk's player, the chosen time zone, the log
 * path and the base folder go to a new VideoProcessingPage, and this window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using Microsoft.WindowsAPICodePack.Dialogs;
using StreamaxClient;
using static StreamaxClient.N9MDisk;

namespace EvleVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starting folder for the picker when non-empty; otherwise the dialog opens at the
        /// computer view.
        /// </summary>
        public string DirectoryPath { get; private set; }
        /// <summary>
        /// Log file path inside the application folder, set by SetConfig and handed to the
        /// processing page.
        /// </summary>
        public string filepath;
        public string basedir;
        public string versionNumber = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public enum ErrorCase
        {
            Disk = -2147024809,
            Directory = -2146233086
        };

        public void SetConfig()
        {
            vNumber.Text = "ver. " + string.Join(".", versionNumber.Split('.').ToList().Take(3));
            basedir = AppDomain.CurrentDomain.BaseDirectory;
            String configFilePath = basedir + "fonts.config";
            String envVariableName = "FONTCONFIG_FILE";

            filepath = basedir + "Logs.txt";

            try
            {
                // Process scope only, so the setting reaches this process and any child processes
                // started after this call.
                Environment.SetEnvironmentVariable(envVariableName, configFilePath, EnvironmentVariableTarget.Process);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Runs taskkill to force-end every ffmpeg.exe by image name, whoever started it; the call
        /// does not wait for taskkill to finish.
        /// </summary>
        private static void KillAllFFMPEG() {
            Process process = new Process();
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = "/F /IM ffmpeg.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            process.StartInfo = psi;
            process.Start();
        }

        public MainWindow()
        {
            InitializeComponent();
            SetConfig();

            MainWindow.KillAllFFMPEG();


            List<TimeZoneInfo> timezones = new List<TimeZoneInfo>();

            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));
            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Mountain Standard Time"));
            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"));
            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"));
            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Hawaiian Standard Time"));
            timezones.Add(TimeZoneInfo.FindSystemTimeZoneById("Alaskan Standard Time"));
            // The local zone is appended only when it is not one of the six listed, so it never
            // appears twice.
            if (!timezones.Any(tz => tz.Id == TimeZoneInfo.Local.Id)) timezones.Add(TimeZoneInfo.Local);
            foreach(TimeZoneInfo tz in timezones)
            {
                // Keeps whole-hour base offsets from -12 to +12; a local zone at UTC+5:30 is
                // dropped, which leaves the combo with no selection.
                if (tz.BaseUtcOffset.Minutes == 0 && tz.BaseUtcOffset.Hours <= 12 && tz.BaseUtcOffset.Hours >= -12)
                {
                    timezoneCombo.Items.Add(tz);
                    if (tz.Id == TimeZoneInfo.Local.Id)
                    {
                        timezoneCombo.SelectedItem = tz;
                    }
                }
            }
        }

        private void SelectDirButton_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            if (String.IsNullOrEmpty(this.DirectoryPath))
                dialog.InitialDirectory = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"; // my computer
            else
                dialog.InitialDirectory = this.DirectoryPath;
            // Acts only when the user confirms a non-empty path.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok && !String.IsNullOrEmpty(dialog.FileName))
            {
                this.OpenWindow(dialog.FileName);
                this.CloseWindow();
            }
        }

        /// <summary>
        /// Turns any constructor failure into null so the caller can fall back to another disk type
        /// with ??.
        /// </summary>
        private N9MDisk CreateDisk(string diskLetter, DiskTypeEnum diskType)
        {
            try
            {
                return new N9MDisk(diskLetter, diskType);
            }
            catch (Exception e)
            {
                return null;
            }
        }
        private void OpenWindow(string path)
        {
            try
            {
                // Accepts only a drive root such as "E:\", yielding "E:"; "E:\Videos" or a
                // lowercase letter gives no match, so indexing [0] throws.
                string diskletter = Regex.Matches(path, @"^([A-Z]:)\\$")[0].Groups[1].Value;
                // Tries FS4 first, then FS5. When both fail, disk is null and the next line throws
                // NullReferenceException, handled below.
                var disk = CreateDisk(diskletter, DiskTypeEnum.FS4) ?? CreateDisk(diskletter, DiskTypeEnum.FS5);
                // The cast passes null when no zone was selected.
                VideoProcessingPage vpw = new VideoProcessingPage(disk.GetPlayer(),(TimeZoneInfo) timezoneCombo.SelectedItem, this.filepath, this.basedir);
                vpw.Show();
                // Closes the picker only after the processing page is shown.
                this.Close();
            }
            catch(Exception e)
            {
                // The not-a-drive-root case is recognized by the exception's ParamName "i".
                if (e is ArgumentOutOfRangeException outOfRange && outOfRange.ParamName == "i")
                {
                    MessageBox.Show("The folder you've selected is not an SD Card or Hard Drive");
                }
                else
                {
                    MessageBox.Show("The drive could not be opened: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs CloseWindow, the same step the folder button takes after OpenWindow returns.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CloseWindow();
        }

        private void CloseWindow()
        {
        }
    }
}
