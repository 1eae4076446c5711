/*
 * Drives a video review window: the user picks a day on a calendar, sees the channels and recorded
 * segments for that day, plays one channel or up to six through an IPlayer into hosted panels, and
 * exports time ranges to files. Calendar times are converted with Utils.ToSpecificTimeZone and the
 * selected zone before any player query. The player's frame callbacks push the playing time into
 * FileTimeline, and a dispatcher timer reads it back to move the slider, switch currentVideo when
 * playback crosses a segment boundary, and refresh clocks and visible screens. Pins live only in
 * memory. Export cuts the range into pieces of at most ten minutes per channel and exports them in
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using StreamaxClient;
using StreamaxClient.VideoConverter;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;
using CameraLibrary;
using Notifications.Wpf;
using Point = System.Windows.Point;
using System.Windows.Forms.Integration;
using System.Runtime;
using Panel = System.Windows.Forms.Panel;
using MessageBox = System.Windows.MessageBox;
using System.Buffers;
using System.Diagnostics;
using Xceed.Wpf.Toolkit;

namespace EvleVo
{
    /// <summary>
    /// Interaction logic for VideoProcessingPage.xaml
    /// </summary>
    public partial class VideoProcessingPage : Window
    {   
        /// <summary>
        /// Shared zone flag. The constructor sets it to the zone it receives and
        /// TimeZoneToggle_Checked switches it to UTC. Export_ExtractStartEndStop reads it to decide
        /// how the spinner values are taken.
        /// </summary>
        public static TimeZoneInfo currentTimeZone = TimeZoneInfo.Utc;
        /// <summary>
        /// Static copy of the zone handed to the constructor, set once there.
        /// </summary>
        public static TimeZoneInfo selTZ = TimeZoneInfo.Utc;

        /// <summary>
        /// True in the split view, where playAtTime starts every displayed channel that has
        /// footage. False when one camera fills the screen.
        /// </summary>
        private bool allCamerasOnScreen;
        /// <summary>
        /// Set by Checkstate to the number of channels it lays out.
        /// </summary>
        private int number_of_fields;
        /// <summary>
        /// Layout input for single-camera mode. listView_Videos_PreviewMouseLeftButtonDown sets it
        /// to a one-element array, and only its length matters to Checkstate.
        /// </summary>
        private uint[] setting_state_array;
        /// <summary>
        /// Rebuilt on each Give_array_of_windows call and handed to the player as render targets.
        /// </summary>
        private IntPtr[] array_of_windows;
        private IPlayer player;
        private FileTimeline fileTimeline;
        private timerTick tick;
        /// <summary>
        /// Mirrors PinPopup.IsOpen. setPinPopup keeps the two in step and skips work when the
        /// requested state already matches.
        /// </summary>
        private bool pinButtonClicked;
        private bool isVideoPlaying;
        private List<Pin> pinList;
        /// <summary>
        /// Zero-based channel numbers shown in the split view, in screen order.
        /// SetNumberOfChannelsToDisplay caps the list at six, and selectedCam_Click never takes
        /// more than six.
        /// </summary>
        private uint[] channels_to_display;
        /// <summary>
        /// One-based screen numbers from Checkstate. Entry i is the screen that shows
        /// channels_to_display[i].
        /// </summary>
        private uint[] channelPlacing;
        /// <summary>
        /// Set once the multi-channel popup has been opened. From then on
        /// SetNumberOfChannelsToDisplay no longer replaces the user's channel choice with the day's
        /// available channels.
        /// </summary>
        private bool channelOverriten;
        public DateTime start_time;
        public DateTime end_time;
        /// <summary>
        /// Whole hours of the zone's base offset, passed to the export manager. A +5:30 zone gives
        /// 5, because TimeSpan.Hours drops the minutes, and daylight saving is not included.
        /// </summary>
        public int time_offset;
        public string logpathandfileloc;
        /// <summary>
        /// Every channel's segments for the selected day, loaded when a video is chosen.
        /// PrepareVideoWindows uses them to decide which channels have footage at the current
        /// moment.
        /// </summary>
        private List<FileSegment> currentlyPlayedSegments;
        private LoggerExtendingThread logger;
        private bool multiChannelPopupShown;
        /// <summary>
        /// Set when the user declines a retry after a read error. The shutdown that follows then
        /// skips the pin warning in Window_Closing.
        /// </summary>
        private bool skipPinWarning;
        private DateTime exportDate;
        /// <summary>
        /// Play state saved before a slider drag or before the pin popup opens, so the later resume
        /// or pause can restore it.
        /// </summary>
        private bool WasPlayingBeforeAction;
        /// <summary>
        /// Segment that the slider is measured against. The slider value is milliseconds from its
        /// Start, and it stays null until a video is chosen.
        /// </summary>
        private VideoFileWrapper currentVideo;
        private TimeZoneInfo selectedTimezone;
        private string basedirectory;
        /// <summary>
        /// Reset at the start of each export and incremented with Interlocked per finished piece.
        /// Export_FinishExportingProcess reads numExportSuccess to decide whether to show the
        /// success notice.
        /// </summary>
        private int numExportSuccess;
        private int numExportFail;

        /// <summary>
        /// Null until a video is chosen. Otherwise it is the segment start plus the slider offset,
        /// converted for display with the selected zone. Example: Start 10:00:00 and a slider value
        /// of 90500 ms give 10:01:30.5 before conversion.
        /// </summary>
        public DateTime? CurrentDisplayTime { get {
                if (currentVideo == null) return null;
                return Utils.ToSpecificTimeZone(currentVideo.Start.AddSeconds(GetCurrentVideoTime().TotalSeconds), selectedTimezone, false);
        } }

        public IPlayer Player { get => player; set => player = value; }
        public FileTimeline FileTimeline { get => fileTimeline; set => fileTimeline = value; }
        /// <summary>
        /// Drives ticks_Tick. The constructor sets its interval and starts it only when the player
        /// reports dates.
        /// </summary>
        private DispatcherTimer ticks = new DispatcherTimer();
        internal List<Pin> PinList { get => pinList; set => pinList = value; }
        /// <summary>
        /// Signature of the tick callback. The tick field holds ChangeSliderStatus.
        /// </summary>
        public delegate void timerTick();

        /// <summary>
        /// Full assembly version. The constructor shows only its first three parts.
        /// </summary>
        public static String versionNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private NotificationManager notificationManager = new NotificationManager();
        private static readonly TimeSpan MAX_EXPORT_RANGE = TimeSpan.FromHours(2) + TimeSpan.FromSeconds(1);
        private Boolean istimezoneChecked = true;
        public delegate RoutedEventHandler calendarEvent();

        public DateTime ExportDate { get => exportDate; set => exportDate = value; }
        /// <summary>
        /// Pins whose local date equals ExportDate's date. Subtracting TimeOfDay on both sides
        /// leaves midnight, so a pin at 14:05 matches an ExportDate at any time of that same day.
        /// </summary>
        internal List<Pin> PinListOnExportDate { get => PinList.Where((pin) => (pin.PinTimeInLocalTZ) - pin.PinTimeInLocalTZ.TimeOfDay == ExportDate - ExportDate.TimeOfDay).ToList(); }

        public enum FileTypeEnum
        {
            VIDEO,
            LOG
        }

        public enum ExportModeEnum
        {
            MP4,
            RAW
        }

        /// <summary>
        /// Expects a player that already has footage indexed. The timeline, the tick timer and the
        /// slider handlers are wired only when the player reports at least one date; with none,
        /// FileTimeline and the timer are never created.
        /// </summary>
        public VideoProcessingPage(IPlayer player, TimeZoneInfo info, string logpathandfilelocation, string basedir)
        {
            InitializeComponent();

            // Runs off the UI thread: it logs system information and removes the export temp
            // folder. Log marshals each message to the UI thread, and a failed delete is only
            // logged.
            Task.Run(() => {
                Log("App-ver - " + versionNumber);
                Log(SystemAndHardwareInformation.GetSystemInformation());
                Log(SystemAndHardwareInformation.GetProcesorInformation());
                Log(SystemAndHardwareInformation.GetDriveInfo());
                Log(SystemAndHardwareInformation.GetVideoCardInformation());

                try
                {
                    if (Directory.Exists(MOVExportManager.folder))
                    {
                        Directory.Delete(MOVExportManager.folder, true);
                        Log("Temp directory removed");
                    }
                }
                catch (Exception ex)
                {
                    Log("Removing temp directory exception: " + ex.Message);
                }
            });



            verNumber.Text = "ver. " + string.Join(".", versionNumber.Split('.').ToList().Take(3));
            logger = new LoggerExtendingThread();
            basedirectory = basedir;
            logpathandfileloc = logpathandfilelocation;
            selectedTimezone = info;
            selTZ = info;
            currentTimeZone = selectedTimezone;

            // Whole hours only, taken from the base offset, so daylight saving is ignored here.
            time_offset = info.BaseUtcOffset.Hours;
            Player = player;

            List<DateTime> availableDates = Player.GetDates().ToList();

            PinList = new List<Pin>();

            // The callback pushes the playing time into FileTimeline from the player's thread.
            Player.FrameInfo += UpdateControlsWithCallback;

            {
                // Creates six WinForms panels named windowPanel1 to windowPanel6 inside the hosts
                // videoWindow1 to videoWindow6. Their native handles are what
                // Give_array_of_windows passes to the player, and CamClick_MouseDown reads the
                // number back out of the panel name.
                for (int l = 0; l < 6; l++)
                {
                    String cam_name = "videoWindow" + (l + 1).ToString();
                    WindowsFormsHost host = (WindowsFormsHost)FindName(cam_name);
                    host.Child = new Panel();
                    host.Child.Name = "windowPanel" + (l + 1).ToString();
                    host.Child.MouseDown += CamClick_MouseDown;
                }
            }
            if (availableDates.Count() > 0)
            {

                // Rebuilds the date list in the selected zone. For each player date it queries the
                // previous day and the day itself, then collects the local dates of every
                // segment's start and end. A segment that crosses local midnight therefore marks
                // both days, and Contains keeps each date once.
                List<DateTime> toAdd = new List<DateTime>();

                availableDates.ForEach((date) =>
                {
                    var dateMinus1Day = Utils.ToSpecificTimeZone(date.AddDays(-1), selectedTimezone);
                    var startOfDay = Utils.ToSpecificTimeZone(date, selectedTimezone);
                    var endOfDay = Utils.ToSpecificTimeZone(date.AddDays(1).AddSeconds(-1), selectedTimezone);
                    var segments = Player.GetSegmentsForTimeRange(dateMinus1Day, startOfDay).ToList();
                    segments.AddRange(Player.GetSegmentsForTimeRange(startOfDay, endOfDay).ToList());
                    segments.ForEach((x) =>
                    {
                        var segmentStart = Utils.ToSpecificTimeZone(x.start, selectedTimezone);
                        var segmentEnd = Utils.ToSpecificTimeZone(x.end, selectedTimezone);
                        if (!toAdd.Contains(segmentStart.Date))
                            toAdd.Add(segmentStart.Date);

                        if (!toAdd.Contains(segmentEnd.Date))
                            toAdd.Add(segmentEnd.Date);
                    });
                });

                // From here on the list holds local dates, sorted so that First and Last bound the
                // calendar.
                availableDates = toAdd;

                availableDates.Sort();

                var minCalendarDate = availableDates.First();
                var maxCalendarDate = availableDates.Last();

                // Opens on the most recent day with footage.
                Calendar.CalendarContr.SelectedDate = availableDates.Last();
                Calendar.CalendarContr.DisplayDate = availableDates.Last();
                // These two ranges black out every day outside the first-to-last span. The loop
                // below handles the gaps inside it.
                Calendar.CalendarContr.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, minCalendarDate.AddDays(-1)));
                Calendar.CalendarContr.BlackoutDates.Add(new CalendarDateRange(maxCalendarDate.AddDays(1), DateTime.MaxValue));
                DateTime tmpDate = minCalendarDate;
                // Every date between the first and last date with footage that has no footage
                // itself is blacked out.
                while (tmpDate < maxCalendarDate)
                {
                    var exists = availableDates.Any((d) => d.Date == tmpDate.Date);
                    if (!exists)
                    {
                        Calendar.CalendarContr.BlackoutDates.Add(new CalendarDateRange(tmpDate, tmpDate));
                    }
                    tmpDate = tmpDate.AddDays(1);
                }

                // Fills the channel list for the preselected day, using the same path a user click
                // takes.
                CalendarDaySelected(Calendar, null);

                // Sets the initial channels_to_display for that day.
                SetNumberOfChannelsToDisplay();


                FileTimeline = new FileTimeline();

                FileTimelineFormsHost.Child = FileTimeline;

                // A click on the timeline raises TimeSelect, which plays the timeline's channel at
                // the clicked time.
                FileTimeline.TimeSelect += FileTimeline_TimeSelect;


                // Each tick runs ChangeSliderStatus on the dispatcher and then refreshes the
                // clocks. Both return at once while no video is chosen.
                ticks.Interval = TimeSpan.FromMilliseconds(1);
                ticks.Tick += ticks_Tick;
                tick = ChangeSliderStatus;
                ticks.Start();

                // Registered with handledEventsToo set to true, so presses that the slider's thumb
                // or track already handled still reach the handler that seeks to the clicked
                // point.
                VideoSlider.AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(VideoSlider_PreviewMouseLeftButtonDown), true);
                VideoSlider.AddHandler(SizeChangedEvent, new SizeChangedEventHandler(VideoSlider_SizeChangedEventHandler), true);
                // The offset is taken at the current moment, and the label shows whole hours only.
                // Example: a -3:30 zone shows "GMT -3".
                var offset = selectedTimezone.GetUtcOffset(DateTime.Now);
                selectedTImezoneLabel.Text = "Timezone " + Utils.GetTzAbbreviation(selectedTimezone, Calendar.CalendarContr.SelectedDate);
                offsetLabel.Text = "GMT " + (offset.Hours >= 0 ? "+" : "-") + Math.Abs(offset.Hours).ToString();
                PinPopupTime.Text = "00:00:00\n00:00:00";
                Log("APP open, span: " + selectedTimezone.BaseUtcOffset.TotalMinutes.ToString() + " " + selectedTimezone.StandardName + " " + selectedTimezone.Id);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has queued the message, so
        /// logging from a background task waits on the UI thread.
        /// </summary>
        public void Log(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                Logger.Instance.AsyncLogMessage(message);
            });
        }

        /// <summary>
        /// A press anywhere while the multi-channel popup is open and cannot take focus closes that
        /// popup through ClickOutside, before normal handling continues.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            if (MultiChannelPopup.IsOpen && !(MultiChannelPopup.Focus())) MultiChannelPopup.ClickOutside();

            base.OnPreviewMouseDown(e);
        }

        /// <summary>
        /// The day range runs from the selected local date at midnight to 23:59:59, converted with
        /// the selected zone. Unless the user has picked channels, channels_to_display becomes
        /// every channel with footage that day. The list is then cut to the first six in the order
        /// the player returned them.
        /// </summary>
        private void SetNumberOfChannelsToDisplay()
        {
            var selectedDate = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate, selectedTimezone, true);
            var fullDayFromStart = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.GetValueOrDefault().AddDays(1).AddSeconds(-1), selectedTimezone, true);
            if (!channelOverriten) channels_to_display = Player.getAvailableChannelsForTimeRange(selectedDate, fullDayFromStart).ToArray();
            if (channels_to_display.Length > 6) channels_to_display = channels_to_display.Take(6).ToArray();
        }

        /// <summary>
        /// Switching to UTC changes only currentTimeZone; selectedTimezone, which the player
        /// queries use, stays as it was. The hour strip is recolored for UTC and the three lists
        /// are refreshed so their items are redrawn.
        /// </summary>
        private void TimeZoneToggle_Checked(object sender, RoutedEventArgs e)
        {
            currentTimeZone = TimeZoneInfo.Utc;

            UpdateTimelineWithTimezone(currentTimeZone.GetUtcOffset(DateTime.Now).Hours);

            listView_Channel.Items.Refresh();
            listView_Videos.Items.Refresh();
            listView_Pins.Items.Refresh();
            UpdatePinPopupTime();
        }

        /// <summary>
        /// Labels 24 hour cells starting at midnight shifted by offset hours. A cell whose hour
        /// falls on another day than the base date gets the orange style; other cells are gray for
        /// AM and white for PM. Example with offset -5: the first cell is 19:00 of the previous
        /// day, orange, labelled "7"; cell 5 is 00:00, gray, labelled "12".
        /// </summary>
        private void UpdateTimelineWithTimezone(double offset)
        {
            DateTime firstDateTime = new DateTime(2018, 1, 1);
            DateTime secondDateTime = new DateTime(2018, 1, 1);
            firstDateTime = firstDateTime.AddHours(offset);

            for (var i = 0; i < 24; i++)
            {
                // The first 24 children of timeLineGrid must be Borders, each with a TextBlock
                // child.
                Border hourBorder = (Border)timeLineGrid.Children[i];

                if (secondDateTime.Date != firstDateTime.Date)
                {
                    hourBorder.Style = Resources["BorderTimeLineOrange"] as Style;
                }
                else if (firstDateTime.ToString("tt") == "AM")
                {
                    hourBorder.Style = Resources["BorderTimeLineGray"] as Style;
                }
                else if (firstDateTime.ToString("tt") == "PM")
                {
                    hourBorder.Style = Resources["BorderTimeLineWhite"] as Style;
                }

                TextBlock hourText = (TextBlock)hourBorder.Child;


                var twelveHourValue = firstDateTime.Hour % 12;
                if (twelveHourValue == 0) { hourText.Text = "12"; } else { hourText.Text = twelveHourValue.ToString(); }
                // The AM/PM marker is added after each 11 o'clock cell and after the last cell.
                if (twelveHourValue == 11 || i == 23) hourText.Text += Environment.NewLine + firstDateTime.ToString("tt");
                firstDateTime = firstDateTime.AddHours(1);
            }
        }

        /// <summary>
        /// Lets a drag that began elsewhere pick up a thumb. Entering it with the left button held
        /// while nothing has captured the mouse raises a synthetic left-button-down on the thumb,
        /// so the thumb starts its own drag.
        /// </summary>
        private void thumb_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.MouseDevice.Captured == null)
            {
                var args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
                args.RoutedEvent = MouseLeftButtonDownEvent;
                (sender as Thumb).RaiseEvent(args);
            }
        }

        /// <summary>
        /// True between DragStarted and DragCompleted. While it is set, ChangeSliderStatus leaves
        /// the slider where the user holds it and VideoSlider_DragDelta returns at once.
        /// </summary>
        private bool dragStarted = false;
        private void ticks_Tick(object sender, object e)
        {
            Dispatcher.Invoke(tick);
            updateTimeNowText();
        }

        /// <summary>
        /// Sets the slider to the milliseconds between the timeline's current time and
        /// currentVideo's start; a video at 10:00 with the time at 10:03 gives 180000. When
        /// playback has left currentVideo, the last listed video containing the time becomes
        /// current, the slider range is reset to its length, and the list selection follows.
        /// </summary>
        private void ChangeSliderStatus()
        {
            if (currentVideo == null) return;
            if (dragStarted)
            {
                System.Diagnostics.Debug.WriteLine("Drag");
                return;
            }

            var selectedTime = (VideoFileWrapper)listView_Videos.SelectedItem;
            // With no current time, GetValueOrDefault gives DateTime's default value, far before
            // any start.
            this.VideoSlider.Value = FileTimeline.CurrentTime.GetValueOrDefault().Subtract(currentVideo.Start).TotalMilliseconds;

            if (currentVideo.DoesNotInclude(FileTimeline.CurrentTime.GetValueOrDefault()))
            {
                var v = FindCurrentVideo(FileTimeline.CurrentTime.GetValueOrDefault());
                if (v != null)
                {
                    currentVideo = v;

                    VideoSlider.Minimum = 0;
                    VideoSlider.Maximum = currentVideo.End.Subtract(currentVideo.Start).TotalMilliseconds;
                    updateTimeEndText();

                    listView_Videos.SelectedItem = currentVideo;
                }
            }
        }

        /// <summary>
        /// Shows or hides the Cam borders for the split view. A channel counts as having footage
        /// when one of its segments in currentlyPlayedSegments contains the timeline's current
        /// time, or one second after year 1 when no time is set. Only channels 0 to 15 are checked,
        /// and any exception is swallowed.
        /// </summary>
        private void PrepareVideoWindows()
        {
            try
            {
                if (currentlyPlayedSegments == null) return;
                List<FileSegment> segments = currentlyPlayedSegments.OrderBy((segment) => segment.start).ToList();
                List<uint> list = channels_to_display.ToList();
                System.Diagnostics.Debug.WriteLine(string.Join(",",list));
                List<uint> camerasWithFootage = new List<uint>();

                for (uint item = 0; item < 16; ++item)
                {
                    if (segments.Any((x) => x.channelNumber == item && x.contains(fileTimeline.CurrentTime.GetValueOrDefault(new DateTime().AddSeconds(1))))) camerasWithFootage.Add(item);
                }

                int chnPlacingIter = 0;
                int channelIterCheck = 0;
                // The screens are filled in channelPlacing order. A screen is shown for each
                // selected channel, in order, that has footage now. Screens left over are
                // collapsed below.
                for (int screen = 0; screen < 6; screen++) //Find out to which screen put the camera, if there is footage for that time put it on.
                {
                    // Example: channels_to_display {0,2,5} and channelPlacing {1,2,3}, with
                    // footage only on 0 and 5. Screen 0 shows Cam1 for channel 0. Screen 1 skips
                    // channel 2. Screen 2 shows Cam2 for channel 5. The loop below then collapses
                    // Cam3.
                    if (channelPlacing.Count() > chnPlacingIter) {
                        Border cam = (Border)FindName("Cam" + channelPlacing[chnPlacingIter].ToString());
                        if (channelIterCheck < list.Count && camerasWithFootage.Contains(list[channelIterCheck]))
                        {
                            cam.Visibility = Visibility.Visible;

                            chnPlacingIter++;
                        }
                    }
                    channelIterCheck++;
                }




                // Screens after the last one filled are collapsed, so the number of visible
                // screens equals the number of displayed channels with footage now.
                for (int i = chnPlacingIter; i < channelPlacing.Count(); i++)
                {
                    ((Border)this.FindName("Cam" + channelPlacing[i].ToString())).Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Collapses and then shows the borders Cam0 to Cam5. All six names must resolve to
        /// Borders.
        /// </summary>
        private void RefreshVideoScreens()
        {
            CollapseAllVideoScreens();
            for (int i = 0; i < 6; i++)
            {
                ((Border)this.FindName("Cam" + i.ToString())).Visibility = Visibility.Visible;
            }
        }

        private void CollapseAllVideoScreens()
        {
            for (int i = 0; i < 6; i++)
            {
                ((Border)this.FindName("Cam" + i.ToString())).Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The slider value is the offset into currentVideo in milliseconds.
        /// </summary>
        private TimeSpan GetCurrentVideoTime() { return TimeSpan.FromMilliseconds(VideoSlider.Value); }

        /// <summary>
        /// Shows the absolute time twice, once with the zone abbreviation, plus the offset into the
        /// video. PrepareVideoWindows runs on every call made while the offset's whole seconds are
        /// a multiple of four, such as from 4.000 to 4.999 s.
        /// </summary>
        private void updateTimeNowText()
        {
            if (currentVideo is null) return;
            TimeSpan timeNow = GetCurrentVideoTime();
            // Value is non-null here because currentVideo was checked just above.
            videoClock.Text = CurrentDisplayTime.Value.ToString("hh\\:mm\\:ss tt");
            TimeNowText.Text = timeNow.ToString("hh\\:mm\\:ss");
            upperRecordingTime.Text = CurrentDisplayTime.Value.ToString("hh\\:mm\\:ss tt") + " " + Utils.GetTzAbbreviation(selectedTimezone, CurrentDisplayTime);
            if (timeNow.Seconds % 4 == 0) PrepareVideoWindows();
        }

        /// <summary>
        /// Copies currentVideo into a local first so the lambda uses the video as it was at the
        /// time of the call. Invoke lets this run from any thread. Example: 10:00:00 to 10:09:58
        /// shows "00:09:58".
        /// </summary>
        private void updateTimeEndText()
        {
            var vid = currentVideo;
            if (null != vid)
            {
                this.Dispatcher.Invoke(() =>
                {
                    TimeEndText.Text = (vid.End - vid.Start).ToString("hh\\:mm\\:ss");
                });
            }
        }

        private void VideoSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            dragStarted = true;
            if (currentVideo != null)
            {
                // Remembered so that DragCompleted can restore the play state after seeking.
                WasPlayingBeforeAction = isVideoPlaying;
                updateTimeNowText();
                updateTimeEndText();
            }
        }

        /// <summary>
        /// Guards playAtTime against being re-entered. A call made while another is still running
        /// returns at once, and the finally block clears the flag even when an exception occurs.
        /// </summary>
        private bool recursivePlaying = false;
        /// <summary>
        /// Seeks to a time on a channel. It closes the pin popup, selects the channel and reloads
        /// its videos, then picks the last listed video containing the time. If no video contains
        /// the time, nothing after that happens. A time before the video's StartRange is moved up
        /// to it. Playback always starts one second after the requested time.
        /// </summary>
        private void playAtTime(DateTime time, uint channel)
        {
            System.Diagnostics.Debug.WriteLine(new System.Diagnostics.StackTrace());
            if (recursivePlaying) return;
            recursivePlaying = true;
            try
            {
                setPinPopup(false);
                var chann = listView_Channel.Items.Cast<DisplayChannel>().FirstOrDefault(dispchannel => dispchannel.channel == channel);
                listView_Channel.SelectedItem = chann;
                // Called directly with null args to rebuild listView_Videos and the timeline for
                // this channel before FindCurrentVideo searches that list.
                listView_Channel_PreviewMouseLeftButtonDown(listView_Channel, null);

                var segment = FindCurrentVideo(time);
                listView_Videos.SelectedItem = segment;
                if (segment != null && segment.StartRange > time) time = segment.StartRange;
                if (segment != null)
                {
                    currentVideo = segment;


                    // FileTimeline.Invoke runs at once when already on the UI thread, so
                    // ChangeSliderStatus below reads the new time.
                    UpdateControlTime(time);
                    SetPause(false);


                    VideoSlider.Minimum = 0;
                    VideoSlider.Maximum = currentVideo.End.Subtract(currentVideo.Start).TotalMilliseconds;

                    ChangeSliderStatus();

                    bool playing = false;

                    // Retries until the player starts. Each failure asks the user; No, or closing
                    // the box, sets skipPinWarning and shuts the application down with exit code
                    // 1.
                    while (!playing)
                    {
                        try
                        {
                            if (allCamerasOnScreen)
                            {
                                // Only displayed channels with footage between 1 and 10 s after
                                // the time are started, while window handles are passed for every
                                // displayed channel. Example: displayed {0,2,5} with footage on 0
                                // and 5 gives PlayStart({0,5}, time + 1 s, three handles).
                                List<uint> channelsAvailable = Player.getAvailableChannelsForTimeRange(time.AddSeconds(1), time.AddSeconds(10));
                                var channels_with_footage = new List<uint>();
                                channels_to_display.ToList().ForEach((item) => { if (channelsAvailable.Contains(item)) channels_with_footage.Add(item); });
                                player.PlayStart(channels_with_footage.ToArray(), time.AddSeconds(1), Give_array_of_windows(channels_to_display.Length));
                                Log("Select video time " + segment.ToString() + " channels " + string.Join(" ", this.channels_to_display));
                            }
                            else
                            {
                                // Single-camera mode always renders into windowPanel1.
                                uint[] array_with_1_cam = new uint[1] { channel };
                                player.PlayStart(array_with_1_cam, time.AddSeconds(1), Give_array_of_windows(1));
                                Log("Select video time " + segment.ToString() + " channels " + string.Join(" ", array_with_1_cam));
                            }
                            playing = true;
                        }
                        catch (Exception ex)
                        {
                            Log("Error reading data. " + ex.Message);
                            MessageBoxResult result = MessageBox.Show("Error reading data. Try again?", "Error reading data", MessageBoxButton.YesNo);

                            if (result == MessageBoxResult.No || result == MessageBoxResult.None)
                            {
                                this.skipPinWarning = true;
                                Application.Current.Shutdown(1);
                                return;
                            }
                        }
                    }
                    updateTimeEndText();
                }
            }
            catch (Exception ex)
            {
                Log("Error reading data. " + ex.Message);
            }
            finally
            {
                recursivePlaying = false;
            }
        }

        /// <summary>
        /// Returns panel handles in screen order for a channel count of at least 1. For a count of
        /// 4 the third and fourth handles come from panels 4 and 5, matching Checkstate's placing
        /// {1,2,4,5}. Counts above six use the six-panel set, but the array is sized to the count,
        /// so any slots past the sixth stay zero.
        /// </summary>
        private IntPtr[] Give_array_of_windows(int numbers_of_chanels)
        {
            array_of_windows = new IntPtr[numbers_of_chanels];
            switch (numbers_of_chanels)
            {
                case 1:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    break;
                case 2:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    break;
                case 3:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    array_of_windows[2] = videoWindow3.Child.Handle;
                    break;
                case 4:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    array_of_windows[2] = videoWindow4.Child.Handle;
                    array_of_windows[3] = videoWindow5.Child.Handle;
                    break;
                case 5:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    array_of_windows[2] = videoWindow3.Child.Handle;
                    array_of_windows[3] = videoWindow4.Child.Handle;
                    array_of_windows[4] = videoWindow5.Child.Handle;
                    break;
                case 6:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    array_of_windows[2] = videoWindow3.Child.Handle;
                    array_of_windows[3] = videoWindow4.Child.Handle;
                    array_of_windows[4] = videoWindow5.Child.Handle;
                    array_of_windows[5] = videoWindow6.Child.Handle;
                    break;
                default:
                    array_of_windows[0] = videoWindow1.Child.Handle;
                    array_of_windows[1] = videoWindow2.Child.Handle;
                    array_of_windows[2] = videoWindow3.Child.Handle;
                    array_of_windows[3] = videoWindow4.Child.Handle;
                    array_of_windows[4] = videoWindow5.Child.Handle;
                    array_of_windows[5] = videoWindow6.Child.Handle;
                    break;
            }
            return array_of_windows;
        }

        /// <summary>
        /// Turns a slider value into an absolute time and plays the timeline's channel there.
        /// Example: Start 10:00:00 and a value of 30000 give 10:00:30.
        /// </summary>
        private void playAtVideoSliderValue(double value)
        {
            if (currentVideo != null)
            {
                var desiredTime = currentVideo.Start.AddMilliseconds(value);
                playAtTime(desiredTime, FileTimeline.Channel);
            }
        }

        /// <summary>
        /// Seeks by a signed number of milliseconds, clamped to the slider range. The earlier play
        /// state is restored afterwards because playAtTime always unpauses. Example: a value of
        /// 5000 moved by -10000 clamps to 0, which is the video start.
        /// </summary>
        private void MoveRelativeTime(double milliseconds)
        {
            if (currentVideo != null)
            {
                var playing = isVideoPlaying;
                double newValue = VideoSlider.Value + milliseconds;
                newValue = Math.Max(Math.Min(newValue, VideoSlider.Maximum), VideoSlider.Minimum);
                playAtVideoSliderValue(newValue);
                SetPause(!playing);
            }
        }

        /// <summary>
        /// Seeks to the drop position and restores the play state saved at DragStarted.
        /// ChangeSliderStatus inside playAtTime still sees dragStarted set, so the slider stays
        /// where it was dropped; the flag is cleared only afterwards.
        /// </summary>
        private void VideoSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            playAtVideoSliderValue(VideoSlider.Value);
            SetPause(!WasPlayingBeforeAction);
            dragStarted = false;
        }

        private void CalendarDaySelected(object sender, EventArgs e)
        {
            updateMainCalendarSelection();
        }

        /// <summary>
        /// Rebuilds the channel list for the selected day and clears the video list, which is
        /// refilled only when a channel is chosen. A missing or default date leaves both lists as
        /// they were.
        /// </summary>
        private void updateMainCalendarSelection()
        {
            setPinPopup(false);
            var selectedDate = Calendar.CalendarContr.SelectedDate;

            if (selectedDate == null || selectedDate == new DateTime())
            {
                return;
            }

            var start = Utils.ToSpecificTimeZone(selectedDate, selectedTimezone, true);
            var end = Utils.ToSpecificTimeZone(selectedDate.Value.AddDays(1).AddSeconds(-1), selectedTimezone, true);

            var availableChannels = Player.getAvailableChannelsForTimeRange(start, end);
            listView_Channel.Items.Clear();
            listView_Videos.Items.Clear();

            availableChannels.ForEach((channel) => //Load channels for selected day.
            {
                listView_Channel.Items.Add(new DisplayChannel(channel));
            });

            // Uses the offset in force on the selected date, so a daylight saving change shows on
            // the label.
            var offset = selectedTimezone.GetUtcOffset(selectedDate ?? DateTime.Now);

            offsetLabel.Text = "GMT " + (offset.Hours >= 0 ? "+" : "-") + Math.Abs(offset.Hours).ToString();

            Log("Select day " + selectedDate.Value + " offset " + offset.Hours);
        }

        /// <summary>
        /// Loads the selected channel's segments for the selected day into both the timeline, which
        /// gets a one-day window from local midnight, and the video list. The sender must be a
        /// ListBox; playAtTime passes listView_Channel itself. Any exception is swallowed silently.
        /// </summary>
        private void listView_Channel_PreviewMouseLeftButtonDown(object sender, SelectionChangedEventArgs args)
        {
            try
            {
                var selectedItem = (sender as System.Windows.Controls.ListBox).SelectedItem as DisplayChannel;
                if (selectedItem == null) return;
                // Recomputed here so a channel click also refreshes channels_to_display for the
                // current day.
                SetNumberOfChannelsToDisplay();
                listView_Videos.Items.Clear();

                var selectedChannel = selectedItem.channel;

                List<FileSegment> segments = new List<FileSegment>();
                var start = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.Value.Date, selectedTimezone, true);
                var end = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.Value.Date.AddDays(1).AddSeconds(-1), selectedTimezone, true);
                segments = Player.GetSegmentsForTimeRange(start, end);

                segments = segments.Where((x) => x.channelNumber == selectedChannel).ToList();

                this.FileTimeline.FileSegments = segments.ToArray();
                this.FileTimeline.WindowStart = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.Value.Date, selectedTimezone, true);
                FileTimeline.WindowLength = TimeSpan.FromDays(1);
                FileTimeline.Invalidate();


                this.FileTimeline.Channel = selectedChannel;

                segments.ToList().ForEach((x) => //Load videos for channel and day
                {

                    listView_Videos.Items.Add(new VideoFileWrapper(x, start, end));
                });
                Log("Select channel " + selectedChannel);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads every channel's segments for the day into currentlyPlayedSegments for
        /// PrepareVideoWindows. It lays out all displayed channels in the split view, or one screen
        /// otherwise, and then plays from the video's Start. Exceptions are swallowed.
        /// </summary>
        private void listView_Videos_PreviewMouseLeftButtonDown(object sender, SelectionChangedEventArgs args)
        {
            try
            {
                var selectedItem = (VideoFileWrapper)(sender as System.Windows.Controls.ListBox).SelectedItem;
                if (selectedItem == null) return;
                var start = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate, selectedTimezone, true);
                var end = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.GetValueOrDefault().AddDays(1).AddSeconds(-1), selectedTimezone, true);
                currentlyPlayedSegments = Player.GetSegmentsForTimeRange(start, end);
                if (allCamerasOnScreen) Checkstate(channels_to_display);
                else
                {
                    setting_state_array = new uint[] { 1 };
                    Checkstate(setting_state_array);
                }
                SelectTimeAndPlay(selectedItem, selectedItem.Start);

                Log("Select video " + selectedItem.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// currentVideo is set before the call, so it stays set even when playAtTime finds no
        /// listed video containing the time and changes nothing.
        /// </summary>
        private void SelectTimeAndPlay(VideoFileWrapper selectedItem, DateTime timeToPlay)
        {
            currentVideo = selectedItem;
            playAtTime(timeToPlay, selectedItem.Channel);
        }

        /// <summary>
        /// Frame callback from the player. It parses the TIME field and pushes it into the
        /// timeline, but only when InvokeRequired is true, meaning the callback runs off the
        /// timeline's thread; calls already on that thread are ignored. Parse errors are logged.
        /// </summary>
        private void UpdateControlsWithCallback(JObject cb)//be very carefull with controlls that are not in the main thread
        {
            try
            {
                if (cb.TryGetValue("TIME", out JToken time))
                {
                    DateTime currentTime = StreamaxAPI.ParseDate(time.ToString());
                    if (FileTimeline.InvokeRequired) UpdateControlTime(currentTime);
                }
            }
            catch (Exception e) { Log("UpdateControlsWithCallback. " + e.Message); }
        }

        /// <summary>
        /// Marshals the time onto the timeline's thread. Exceptions are swallowed, so a failed
        /// update leaves the previous time in place.
        /// </summary>
        private void UpdateControlTime(DateTime time)
        {
            try
            {
                FileTimeline.Invoke(new Action(() =>
                {
                    FileTimeline.CurrentTime = time;
                }));
            }
            catch (Exception) { }
        }

        private void FileTimeline_TimeSelect(object sender, DateTime e)
        {
            playAtTime(e, ((FileTimeline)sender).Channel);
        }

        /// <summary>
        /// Returns the last listed video whose range contains the time, so where two overlap the
        /// later one in the list wins. Returns null when none matches.
        /// </summary>
        private VideoFileWrapper FindCurrentVideo(DateTime time)
        {
            return listView_Videos.Items.Cast<VideoFileWrapper>().LastOrDefault(thisSegment => thisSegment.contains(time));
        }

        /// <summary>
        /// Every pause change goes through here, which keeps isVideoPlaying, the player and the
        /// play/pause buttons in step.
        /// </summary>
        private void SetPause(bool paused)
        {
            isVideoPlaying = !paused;
            player.SetPause(paused);
            SetPlayButtonStatus();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing isVideoPlaying as the pause flag toggles playback.
            if (currentVideo != null) SetPause(isVideoPlaying);
        }

        private void SetPlayButtonStatus()
        {
            if (!isVideoPlaying)
            {
                PlayButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Hidden;
            }
            else
            {
                PlayButton.Visibility = Visibility.Hidden;
                PauseButton.Visibility = Visibility.Visible;
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentVideo == null) return;
            this.TogglePinPopup();
        }

        /// <summary>
        /// Example: an offset of 1:02:03 gives "01h02m03s", then on a second line the absolute time
        /// in the culture's long time pattern. Nothing changes before a video is chosen.
        /// </summary>
        private void UpdatePinPopupTime()
        {
            var time = CurrentDisplayTime;
            if (null != time)
            {
                var relTime = GetCurrentVideoTime();
                PinPopupTime.Text = relTime.ToString("hh\\hmm\\mss\\s") + "\n" + time.Value.ToString("T");
            }
        }

        /// <summary>
        /// Places the pin popup above the slider's position. The horizontal offset is the slider
        /// width times the played fraction; a width of 800 with 30000 of 120000 gives 200. Removing
        /// OnUpdate before adding it keeps a single subscription across repeated calls.
        /// </summary>
        private void SetPopupPosition()
        {
            PinPopup.HorizontalOffset = VideoSlider.ActualWidth * (VideoSlider.Value / VideoSlider.Maximum);
            PinPopup.OnUpdate -= Popup_OnUpdate;
            PinPopup.OnUpdate += Popup_OnUpdate;

            Point point = new Point(0.0, 0.0);
            PinPopup.PlacementRectangle = new Rect(point, new System.Windows.Size(0, 0));
            Canvas.SetTop(BottomArrow, gridPopupPin.ActualHeight);
        }

        /// <summary>
        /// Used by the OnUpdate of both the pin popup and the multi-channel popup; in either case
        /// it closes the pin popup.
        /// </summary>
        private void Popup_OnUpdate()
        {
            setPinPopup(false);
        }

        private void ClosePinPopupButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePinPopup();
        }

        private void TogglePinPopup()
        {
            setPinPopup(!pinButtonClicked);
        }

        /// <summary>
        /// Does nothing when the state already matches. Opening records the play state, clears the
        /// description, places the popup and fills its times. After either change, playback is
        /// paused while the popup is open; on close it resumes only if it was playing before.
        /// </summary>
        private void setPinPopup(bool shown)
        {
            if (pinButtonClicked != shown)
            {
                if (shown)
                {
                    WasPlayingBeforeAction = isVideoPlaying;
                    PinPopupDescription.Text = "";
                    SetPopupPosition();
                    UpdatePinPopupTime();
                }
                pinButtonClicked = shown;
                PinPopup.IsOpen = pinButtonClicked;
                SetPause(pinButtonClicked || !WasPlayingBeforeAction);
            }
        }

        private void PinPopupDescription_TextChanged(object sender, RoutedEventArgs e)
        {
            // The hint shows only while the description is empty.
            txtHintText.Visibility = Visibility.Visible;
            if (PinPopupDescription.Text.Length > 0)
            {
                txtHintText.Visibility = Visibility.Hidden;
            }
            else
            {
                txtHintText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Pins the current position. The pin's channels are those whose segments overlap the first
        /// second after it and also contain the time two seconds later. Example: for a pin at
        /// 10:05:00, a segment ending at 10:05:01 is returned by the query but dropped.
        /// PinButton_Click then closes the popup and restores playback.
        /// </summary>
        private void PinPopupAcceptButton_Click(object sender, RoutedEventArgs e)
        {
            var pinTime = currentVideo.Start + GetCurrentVideoTime();
            var relevantSegments = Player.GetSegmentsForTimeRange(pinTime, pinTime.AddSeconds(1)).FindAll((segment) => segment.contains(pinTime.AddSeconds(2)));
            var channelList = new List<DisplayChannel>();
            relevantSegments.ForEach((segment) =>
            {
                channelList.Add(new DisplayChannel(segment.channelNumber));
            });
            PinList.Add(new Pin(currentVideo.Start + GetCurrentVideoTime(), PinPopupDescription.Text, channelList));
            PinButton_Click(sender, e);
            SelectPinPopup.IsOpen = false;
            Refresh_listView_Pins();
        }

        /// <summary>
        /// Rebuilt from PinList, so pins appear in the order they were added.
        /// </summary>
        private void Refresh_listView_Pins()
        {
            listView_Pins.Items.Clear();
            PinList.ForEach(pin =>
            {
                listView_Pins.Items.Add(pin);
            });
        }

        /// <summary>
        /// Closes the pin popup and fills the channel picker with the pin's channels sorted by
        /// number. In the split view it moves the calendar to the pin's UTC date and jumps there.
        /// Otherwise it opens the picker above the pins list, and the picker's handler makes the
        /// jump.
        /// </summary>
        private void listView_Pins_PreviewMouseLeftButtonDown(object sender, SelectionChangedEventArgs args)
        {
            {
                setPinPopup(false);
                gridSelectPinPopup_ListView.Items.Clear();

                if (listView_Pins.SelectedItem == null) return;

                var item = (Pin)listView_Pins.SelectedItem;

                item.ChannelList.OrderBy((x) => x.channel).ToList().ForEach(ch => gridSelectPinPopup_ListView.Items.Add(ch));//Чтобы разные каналы были рядом

                if (allCamerasOnScreen)
                {
                    uint channel_fake = 0;
                    item.ChannelList.OrderBy((x) => x.channel).ToList().ForEach(ch => channel_fake += ch.channel);
                    Calendar.CalendarContr.SelectedDate = item.PinTimeInUTC.Date;
                    Calendar.CalendarContr.DisplayDate = item.PinTimeInUTC.Date;

                    // In multi-camera mode the pin jumps straight to its first channel, or the
                    // current one when no channel had footage. Otherwise a channel picker opens
                    // instead.
                    playAtTime(item.PinTimeInUTC, item.ChannelList.FirstOrDefault()?.channel ?? FileTimeline.Channel);
                }
                else
                {
                    // Centred horizontally over the pins list and lifted by its height less 8, so
                    // the picker appears above the list.
                    SelectPinPopup.HorizontalOffset = listView_Pins.ActualWidth / 2;
                    SelectPinPopup.VerticalOffset = -listView_Pins.ActualHeight + 8;
                    SelectPinPopup.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Variant of the pin handler above. It differs in the split-view branch and in clearing
        /// the pin selection before it reopens the picker.
        /// </summary>
        private void listView_Pins_PreviewMouseLeftButtonDown2(object sender, SelectionChangedEventArgs args)
        {
            setPinPopup(false);
            gridSelectPinPopup_ListView.Items.Clear();

            if (listView_Pins.SelectedItem == null) return;

            var item = (Pin)listView_Pins.SelectedItem;

            item.ChannelList.OrderBy((x) => x.channel).ToList().ForEach(ch => gridSelectPinPopup_ListView.Items.Add(ch));//Чтобы разные каналы были рядом

            if (allCamerasOnScreen)
            {
                uint channel_fake = 0;
                item.ChannelList.OrderBy((x) => x.channel).ToList().ForEach(ch => channel_fake += ch.channel);
                playAtTime(item.PinTimeInUTC, channel_fake);
            }
            else
            {
                listView_Pins.SelectedItem = null;
                SelectPinPopup.IsOpen = false;

                SelectPinPopup.HorizontalOffset = listView_Pins.ActualWidth / 2;
                SelectPinPopup.VerticalOffset = -listView_Pins.ActualHeight + 8;
                SelectPinPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Handles a choice in the picker. It reads the pin from listView_Pins, so the pin must
        /// still be selected. It moves the calendar to the pin's UTC date, plays the chosen
        /// channel, then clears the pin selection and closes the popup. With nothing picked, only
        /// the pin selection is cleared.
        /// </summary>
        private void gridSelectPinPopup_ListView_PreviewMouseLeftButtonDown(object sender, SelectionChangedEventArgs args)
        {

            if (gridSelectPinPopup_ListView.SelectedItem == null)
            {
                listView_Pins.SelectedItem = null;
                return;
            }
            var pin = (Pin)listView_Pins.SelectedItem;
            var channel = (DisplayChannel)gridSelectPinPopup_ListView.SelectedItem;

            Calendar.CalendarContr.SelectedDate = pin.PinTimeInUTC.Date;
            Calendar.CalendarContr.DisplayDate = pin.PinTimeInUTC.Date;

            playAtTime(pin.PinTimeInUTC, channel.channel);
            listView_Pins.SelectedItem = null;
            SelectPinPopup.IsOpen = false;
        }

        private void PackIcon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectPinPopup.IsOpen = false;
            listView_Pins.SelectedItem = null;
        }

        /// <summary>
        /// Releases mouse capture held by a calendar day button or calendar item after a click, so
        /// the next click elsewhere reaches its target.
        /// </summary>
        private void releaseMouseCapture(object sender, MouseEventArgs e)
        {
            var target = e.OriginalSource as UIElement;
            if (target is CalendarDayButton || target is CalendarItem)
            {
                target.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Returns while dragStarted is set, so it acts only on deltas that arrive without a
        /// DragStarted. In that case it seeks, pauses and moves the pin popup along.
        /// </summary>
        private void VideoSlider_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (dragStarted)
                return;

            if (currentVideo != null)
            {
                playAtVideoSliderValue(((Slider)e.Source).Value);
                updateTimeNowText();

                SetPause(true);

                if (pinButtonClicked)
                    SetPopupPosition();
            }
        }

        private void SoundSlider_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var video = currentVideo;
            if (video == null) return;
        }

        /// <summary>
        /// Arrow keys seek 10 s back or forward and play the matching button animation. Marking the
        /// key handled stops any further processing of it.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:
                    MoveRelativeTime(-10000);
                    OrangeRewindButton_BeginStoryboard.Storyboard.Begin();
                    e.Handled = true;
                    break;
                case Key.Right:
                    MoveRelativeTime(10000);
                    OrangeFFButton_BeginStoryboard.Storyboard.Begin();
                    e.Handled = true;
                    break;
            }
        }

        private void Back10SecondsButton_Click(object sender, MouseButtonEventArgs e)
        {
            MoveRelativeTime(-10000);
            OrangeRewindButton_BeginStoryboard.Storyboard.Begin();
        }

        /// <summary>
        /// Opens the export popup over an overlay and copies the main calendar's blackout dates, so
        /// the export calendar offers only days with footage. It then fills the default times, pins
        /// and channels.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            setPinPopup(false);
            ExportPopup.IsOpen = true;
            overlay.Visibility = Visibility.Visible;
            foreach (var date in this.Calendar.CalendarContr.BlackoutDates)
            {
                ExportCalendar.BlackoutDates.Add(date);
            }
            updateExportWindow();
        }

        private void ExportPopupCancelButton_Click(object sender, RoutedEventArgs e)
        {
            ExportPopup.IsOpen = false;
            overlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Asks for a folder and hands it to the player. A failure is logged and notified, and the
        /// popup stays open. On success it waits one second on the UI thread, then shows a notice
        /// that opens the folder in Explorer when clicked, and closes the popup.
        /// </summary>
        private void ExportPopupExportMetadataButton_Click(object sender, RoutedEventArgs e)
        {
            var folderSelect = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            folderSelect.IsFolderPicker = true;
            folderSelect.InitialDirectory = @"::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
            if (folderSelect.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok && !string.IsNullOrEmpty(folderSelect.FileName))
            {
                try
                {
                    this.Player.ExportBlackboxData(folderSelect.FileName);
                }
                catch (Exception ex)
                {
                    Log("error exporting metadata " + ex.Message);
                    notificationManager.Show(new NotificationContent { Title = "Error", Message = "Error exporting metadata", Type = NotificationType.Error });
                    return;
                }

                System.Threading.Thread.Sleep(1000);

                this.notificationManager.Show(new NotificationContent { Title = "Export Done", Message = "Files Exported", Type = NotificationType.Success }, onClick: () => System.Diagnostics.Process.Start("explorer.exe", folderSelect.FileName));
                ExportPopup.IsOpen = false;
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        private void ExportPopupExportButton_Click(object sender, RoutedEventArgs e)
        {
            ExportVideo(ExportModeEnum.MP4);
        }

        /// <summary>
        /// Pauses and reads the range, returning if either end is unset. Both ends are converted
        /// with the selected zone before the player query. It collects segments of the checked
        /// channels, cuts them into pieces of at most ten minutes and drops duplicates. Each stage
        /// that ends up empty shows the no-files notice and stops.
        /// </summary>
        private void ExportVideo(ExportModeEnum exportMode)
        {
            SetPause(true);

            Export_ExtractStartEndStop(out DateTime start, out DateTime end);
            if (start == default || end == default) return;

            Log("start " + start + " end " + end);

            start = Utils.ToSpecificTimeZone(start, selectedTimezone, true);
            end = Utils.ToSpecificTimeZone(end, selectedTimezone, true);

            Log("Export start");

            List<FileSegment> segments = this.Export_ExtractFileSegments(start, end);
            TimeSpan maxSegmentLength = TimeSpan.FromMinutes(10);

            if (segments.Count == 0)
            {
                this.Export_ShowNoFilesNotification();
                return;
            }

            segments = Export_SplitFileSegments(start, end, segments, maxSegmentLength);

            if (segments.Count == 0)
            {
                this.Export_ShowNoFilesNotification();
                return;
            }

            // Pieces with the same channel, start and end are kept once, the first occurrence
            // winning.
            List<FileSegment> noDupes = new List<FileSegment>();
            Export_RemoveFileSegmentsDuplicates(segments, noDupes);

            Log("segments" + Environment.NewLine + string.Join("\n", segments));
            Log("no duplicates" + Environment.NewLine + string.Join("\n", noDupes));

            if (noDupes.Count == 0)
            {
                this.Export_ShowNoFilesNotification();
                return;
            }


            // An indeterminate checkbox counts as checked, so subtitles are added.
            var addSubtitles = checkboxTimeEmbeded.IsChecked ?? true;
            // The lambda runs only when the save dialog returns OK; a cancel calls
            // hideProgressBar. Because the lambda is async, the dialog call returns at its first
            // await and the window stays responsive during export.
            GetPathFileSelect(FileTypeEnum.VIDEO, async (string filePath) =>
            {
                try
                {
                    this.ExportPopup_ExportButtons.Visibility = Visibility.Hidden;
                    this.ExportPopup_ExportProgressBar.Visibility = Visibility.Visible;

                    this.TwoHourRestrictionText.Visibility = Visibility.Hidden;


                    var taskQueue = new TaskQueue();

                    String diskLetter = System.Text.RegularExpressions.Regex.Replace(Path.GetPathRoot(Environment.CurrentDirectory), "[^A-Z]+", String.Empty);

                    // The bar counts pieces. Each piece adds 0 to 1 through PercentageUpdate,
                    // offset by its index.
                    progressBar.Maximum = noDupes.Count;
                    progressBar.Minimum = 0;
                    progressBar.Value = 0;

                    numExportFail = 0;
                    numExportSuccess = 0;

                    updateProgressBar();

                    int iterator = 0;
                    // Each piece is awaited before the next starts, so the pieces export one at a
                    // time in list order; iterator gives the piece's place on the progress bar.
                    foreach (var segment in noDupes)
                    {
                        await Export_ProcessFileExporting(filePath, start, end, addSubtitles, taskQueue, iterator, segment, exportMode);
                        iterator++;
                    }
                }
                catch (Exception ex)
                {
                    Log("GetPathFileSelect. " + ex.Message);
                }
                finally
                {
                    // Runs once after every piece is done, or after an error stops the loop. It
                    // clears temp files and reports the result.
                    Export_FinishExportingProcess(filePath);
                }
            }, hideProgressBar);
        }

        /// <summary>
        /// Clamps the piece to the requested range and derives its file name from the chosen path.
        /// The manager writes into the chosen path's folder under that name.
        /// </summary>
        private async Task Export_ProcessFileExporting(string filePath, DateTime start, DateTime end, bool addSubtitles, TaskQueue taskQueue, int iterator, FileSegment segment, ExportModeEnum exportMode)
        {
            DateTime constrainedStart = segment.start > start ? segment.start : start;
            DateTime constrainedEnd = segment.end > end ? end : segment.end;
            FileSegment videoChunk = new FileSegment(segment.channelNumber, constrainedStart, constrainedEnd, "");

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);

            string filename = Export_CreateFilename(segment, videoChunk, fileInfo);

            var manager = new MOVExportManager(this.player, segment, fileInfo.Directory.FullName, filename, basedirectory);
            manager.OnStateChanged += OnStatusChange;


            Log("exporting " + fileInfo.Directory + " " + filename);
            Debug.WriteLine(constrainedStart.ToString() + " " + constrainedEnd.ToString());
            await taskQueue.Enqueue(() => StartExportingSegment(manager, iterator, constrainedStart, constrainedEnd, addSubtitles, exportMode));
        }

        /// <summary>
        /// Waits one second on the UI thread, then empties the temp folder but keeps the folder
        /// itself, hides the progress and closes the popup. The success notice appears only when at
        /// least one piece exported. It then compacts the large object heap once and empties the
        /// temp folder again. Both cleanup errors are ignored.
        /// </summary>
        private void Export_FinishExportingProcess(string filePath)
        {
            try
            {
                Thread.Sleep(1000);

                var targetDir = new DirectoryInfo(MOVExportManager.folder);
                foreach (var file in targetDir.GetFiles()) file.Delete();
                foreach (var subDir in targetDir.GetDirectories()) subDir.Delete(true);
            }
            catch (Exception)
            {
            }

            hideProgressBar();

            ExportPopup.IsOpen = false;
            overlay.Visibility = Visibility.Collapsed;
            if (numExportSuccess > 0)
            {
                Log("Export Done.");
                notificationManager.Show(new NotificationContent { Title = "Export Done", Message = numExportSuccess.ToString() + " Files Exported", Type = NotificationType.Success }, onClick: () => System.Diagnostics.Process.Start("explorer.exe", System.IO.Path.GetDirectoryName(filePath)));
            }

            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();

            try
            {
                var targetDir = new DirectoryInfo(MOVExportManager.folder);
                foreach (var file in targetDir.GetFiles()) file.Delete();
                foreach (var subDir in targetDir.GetDirectories()) subDir.Delete(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the piece's name from the chosen file name minus its last four characters, the
        /// channel as a 1-based number, and the start and end converted as HHmmss, each followed by
        /// the zone tag. The tag is "UTC" for the UTC zone, otherwise the abbreviation at the
        /// segment start. The unconverted piece start follows, plus "GMT". Example: clip.mp4,
        /// channel 0, 10:00:00 to 10:10:00, tag EST gives
        /// clip_channel1_start100000EST_end101000EST_&lt;stamp&gt;GMT.mp4.
        /// </summary>
        private string Export_CreateFilename(FileSegment segment, FileSegment videoChunk, FileInfo fileInfo)
        {
            return string.Format("{0}_channel{1}_start{2}{4}_end{3}{4}_{5}.mp4", fileInfo.Name.Substring(0, fileInfo.Name.Length - 4), videoChunk.channelNumber + 1, Utils.ToSpecificTimeZone(videoChunk.start, selectedTimezone).ToString("HHmmss"), Utils.ToSpecificTimeZone(videoChunk.end, selectedTimezone).ToString("HHmmss"), selectedTimezone.Id == "UTC" ? "UTC" : Utils.GetTzAbbreviation(selectedTimezone, segment.start), videoChunk.start.ToString("yyyyMMddHHmmss") + "GMT");
        }

        private void Export_ShowNoFilesNotification()
        {
            this.notificationManager.Show(new NotificationContent { Title = "No files to export", Message = "The times and channels that you have selected don't include any video.", Type = NotificationType.Information });
            return;
        }

        /// <summary>
        /// Pairwise comparison fills noDupes in input order. The cost grows with the square of the
        /// number of pieces.
        /// </summary>
        private static void Export_RemoveFileSegmentsDuplicates(List<FileSegment> segments, List<FileSegment> noDupes)
        {
            segments.ForEach((x) =>
            {
                if (!noDupes.Any((noDup) => (x.start == noDup.start && x.end == noDup.end && x.channelNumber == noDup.channelNumber)))
                    noDupes.Add(x);
            });
        }

        /// <summary>
        /// Clips each segment to the range and cuts it into pieces of at most maxSegmentLength.
        /// Example: range 10:00 to 10:25 and segment 09:50 to 10:22 give 10:00 to 10:10, 10:10 to
        /// 10:20 and 10:20 to 10:22. A segment outside the range gives no pieces, and each piece
        /// keeps the segment's channel and file name.
        /// </summary>
        private static List<FileSegment> Export_SplitFileSegments(DateTime start, DateTime end, List<FileSegment> segments, TimeSpan maxSegmentLength)
        {
            segments = segments.SelectMany((FileSegment segment) =>
            {
                DateTime tempStart = start > segment.start ? start : segment.start;
                DateTime constrainedEnd = end < segment.end ? end : segment.end;
                List<FileSegment> tmpList = new List<FileSegment>();
                while (tempStart < constrainedEnd)
                {
                    DateTime tempEnd = end < tempStart + maxSegmentLength ? end : tempStart + maxSegmentLength;
                    DateTime tempConstrainedEnd = tempEnd > segment.end ? segment.end : tempEnd;
                    tmpList.Add(new FileSegment(segment.channelNumber, tempStart, tempConstrainedEnd, segment.fileName));
                    tempStart = tempEnd;
                }
                return tmpList;
            }).ToList();
            return segments;
        }

        private List<FileSegment> Export_ExtractFileSegments(DateTime start, DateTime end)
        {
            // Checkbox i in the grid's child order stands for channel i. A segment on a channel at
            // or beyond the checkbox count makes the indexer throw.
            var channels = ChannelCheckboxGrid.Children.OfType<CheckBox>().Select(checkbox => checkbox.IsChecked.GetValueOrDefault() ? 1 : 0).ToList();
            Log("start " + start + " end " + end + " shifted");
            List<FileSegment> segments = Player.GetSegmentsForTimeRange(start, end).Where((x) => channels[(int)x.channelNumber] == 1).ToList();
            return segments;
        }

        /// <summary>
        /// Outside UTC mode both spinners must hold values. In UTC mode an empty spinner gives the
        /// default, which ExportVideo treats as no range.
        /// </summary>
        private void Export_ExtractStartEndStop(out DateTime start, out DateTime end)
        {
            if (currentTimeZone != TimeZoneInfo.Utc)
            {
                start = StartExportTimeUpDown.Value.Value;
                end = EndExportTimeUpDown.Value.Value;
            }
            else
            {
                start = StartExportTimeUpDown.Value.GetValueOrDefault();
                end = EndExportTimeUpDown.Value.GetValueOrDefault();
            }
        }

        private void ExportRawPopupExportButton_Click(object sender, RoutedEventArgs e)
        {
            ExportVideo(ExportModeEnum.RAW);
            // Hidden again after each use, so the next raw export needs the unlock sequence again.
            ExportRawPopupExportButton.Visibility = Visibility.Hidden;
        }

        private void hideProgressBar()
        {
            ExportPopup_ExportButtons.Visibility = Visibility.Visible;
            ExportPopup_ExportProgressBar.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closes the popup once the bar reaches its maximum, which happens when the last piece
        /// reports 100%.
        /// </summary>
        private void updateProgressBar()
        {
            if (progressBar.Value == progressBar.Maximum)
            {
                hideProgressBar();
                ExportPopup.IsOpen = false;
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maps this piece's 0-to-1 progress onto the bar as its index plus the fraction; piece 2
        /// at 0.5 shows 2.5. A failure is counted, shown for one minute with the segment's channel
        /// and times, and logged, and the next piece still runs. The progress check runs in both
        /// cases.
        /// </summary>
        private async Task StartExportingSegment(MOVExportManager manager, int numInQueue, DateTime start, DateTime end, bool addSubtitles, ExportModeEnum exportModeEnum)
        {
            try
            {
                // Marshalled through the bar's dispatcher, so the update runs on the UI thread
                // whichever thread raises the event.
                manager.PercentageUpdate += progressPct => progressBar.Dispatcher.Invoke(() => progressBar.Value = numInQueue + progressPct);

                switch (exportModeEnum)
                {
                    case ExportModeEnum.MP4:
                        {
                            await StartExporting_Mp4(manager, start, end, addSubtitles);
                            break;
                        }

                    case ExportModeEnum.RAW:
                        {
                            await StartExporting_Raw(manager, start, end);
                            break;
                        }
                }

                Interlocked.Increment(ref numExportSuccess);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref numExportFail);
                notificationManager.Show(new NotificationContent { Title = "Error", Message = "Error exporting channel " + (manager.Segment.channelNumber + 1).ToString() + " from " + manager.Segment.start.ToShortTimeString() + " to " + manager.Segment.end.ToShortTimeString() + "\nThe application will attempt to export any other selected file segments.", Type = NotificationType.Error }, expirationTime: TimeSpan.FromMinutes(1));
                Log("error exporting channel " + ex.Message + Environment.NewLine + "  from " + manager.Segment.start.ToShortTimeString() + " to " + manager.Segment.end.ToShortTimeString());
            }

            progressBar.Dispatcher.Invoke(() => updateProgressBar());
        }

        /// <summary>
        /// Without subtitles it exports straight to the final path and converts the temp output to
        /// MP4 in the final folder. With subtitles the export receives logpathandfileloc instead
        /// and converts inside the temp folder. That branch appends "_sub" to the final name when
        /// TempPath + "record" does not exist, then adds subtitles to FinalPath\FinalFileName. Both
        /// paths end by reporting 100%.
        /// </summary>
        private async Task StartExporting_Mp4(MOVExportManager manager, DateTime start, DateTime end, bool addSubtitles)
        {
            if (!addSubtitles)
            {
                await manager.StartExport(start, end, time_offset, manager.FinalPath + "\\" + manager.FinalFileName, selectedTimezone);

                player.convertToMP4(manager.TempPath, manager.FinalPath, manager.FinalFileName);

                Thread.Sleep(1000);
            }
            else
            {
                await manager.StartExport(start, end, time_offset, logpathandfileloc, selectedTimezone);
                Thread.Sleep(1000);
                player.convertToMP4(manager.TempPath, manager.TempPath, manager.FinalFileName);
                if (!Directory.Exists(manager.TempPath + "record"))
                {
                    manager.FinalFileName += "_sub";
                }

                Thread.Sleep(1000);

                var currentVideoPath = new FileInfo(manager.FinalPath + "\\" + manager.FinalFileName);

                await manager.AddSubtitlesToVideo(currentVideoPath, start, end, time_offset, selectedTimezone);
            }

            manager.UpdateProgressPercentage(1);
        }

        /// <summary>
        /// Raw export writes to the final folder with no MP4 conversion, then reports 100%.
        /// </summary>
        private async Task StartExporting_Raw(MOVExportManager manager, DateTime start, DateTime end)
        {
            await manager.StartExportRaw(manager.FinalPath);
            Thread.Sleep(1000);
            manager.UpdateProgressPercentage(1);
        }

        private void Forward10SecondsButton_Click(object sender, MouseButtonEventArgs e)
        {
            MoveRelativeTime(10000);
            OrangeFFButton_BeginStoryboard.Storyboard.Begin();
        }

        /// <summary>
        /// Sizes the popup to the box and enables the pin list only when pins exist on the export
        /// date. It copies the box text into the spinner.
        /// </summary>
        private void StartTimeBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            StartTimePopupGrid.Width = StartTimeBox.ActualWidth;
            StartTimeSelectedPin.IsEnabled = PinListOnExportDate.Count > 0;
            StartTimePopup.IsOpen = true;
            StartExportTimeUpDown.Text = StartTimeBox.Text;
        }

        private void EndTimeBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            EndTimePopupGrid.Width = EndTimeBox.ActualWidth;
            EndTimeSelectedPin.IsEnabled = PinListOnExportDate.Count > 0;
            EndTimePopup.IsOpen = true;
            EndExportTimeUpDown.Text = EndTimeBox.Text;
        }

        /// <summary>
        /// The export date is the export calendar's selection when set, otherwise the main
        /// calendar's date on first use. The default range runs from the first returned segment's
        /// start, raised to the export date's midnight if earlier, to the last segment's end, both
        /// in local time.
        /// </summary>
        private void updateExportWindow()
        {
            if (exportDate == default) exportDate = Calendar.CalendarContr.SelectedDate.GetValueOrDefault();
            if (ExportCalendar.SelectedDate.HasValue)
            {
                exportDate = ExportCalendar.SelectedDate.GetValueOrDefault();
            }
            var start = Utils.ToSpecificTimeZone(exportDate, selectedTimezone, true);
            var fullDayFromStart = Utils.ToSpecificTimeZone(exportDate.AddDays(1).AddSeconds(-1), selectedTimezone, true);

            var availableChannelsListuint = player.getAvailableChannelsForTimeRange(start, fullDayFromStart);
            var segments = this.Player.GetSegmentsForTimeRange(start, fullDayFromStart);


            // Example: a first segment starting at 23:50 on the previous local day gives a start
            // of midnight on the export date.
            var startMinDate = Utils.ToSpecificTimeZone(segments.First().start, selectedTimezone, false) < exportDate.Date ? exportDate : Utils.ToSpecificTimeZone(segments.First().start, selectedTimezone, false);
            var endMaxDate = Utils.ToSpecificTimeZone(segments.Last().end, selectedTimezone, false);

            // A start on another day sets the end to the export date's midnight. The end is then
            // on the export date, so the next check leaves it alone.
            if (startMinDate.Date != exportDate.Date)
                endMaxDate = exportDate.Date;

            // An end that runs past the export date is clamped to 23:59:59 of that date.
            if (endMaxDate.Date != exportDate.Date)
                endMaxDate = exportDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);


            StartExportTimeUpDown.Text = startMinDate.ToString("T");
            EndExportTimeUpDown.Text = endMaxDate.ToString("T");
            StartExportTimeUpDown.Value = startMinDate;
            EndExportTimeUpDown.Value = endMaxDate;
            ExportCalendar.SelectedDate = exportDate;
            ExportCalendar.DisplayDate = exportDate;


            refreshItemCollectionWithExportDatePins(StartTimeSelectedPin.Items);
            refreshItemCollectionWithExportDatePins(EndTimeSelectedPin.Items);

            // Channel checkboxes are reset to the day's channels, which drops any earlier
            // unchecking.
            RefreshExportPopupChannels(this.player.getAvailableChannelsForTimeRange(start, fullDayFromStart));


            refreshTwoHourLimitation();
            return;
        }

        /// <summary>
        /// Checkbox i stands for channel i; each one is enabled and checked exactly when that
        /// channel has footage on the day.
        /// </summary>
        private void RefreshExportPopupChannels(List<uint> availableChannels)
        {
            var checkboxes = ChannelCheckboxGrid.Children.OfType<CheckBox>();
            uint i = 0;
            foreach (var checkbox in checkboxes)
            {
                checkbox.IsEnabled = availableChannels.Contains(i);
                checkbox.IsChecked = availableChannels.Contains(i);
                i++;
            }
        }

        private void DatePicker_CalendarClosed(object sender, RoutedEventArgs e)
        {
            updateExportWindow();
        }

        private void refreshItemCollectionWithExportDatePins(ItemCollection collection)
        {
            collection.Clear();

            PinListOnExportDate.ForEach(pin =>
            {
                collection.Add(pin);
            });
        }

        private void StartTimeSelectedPin_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var time = (DateTime?)StartTimeSelectedPin.SelectedValue;
            if (time.HasValue)
            {
                setExportStartTime(time.Value);
            }
        }

        /// <summary>
        /// Detaches ValueChanged while writing, so this write does not re-enter the method through
        /// StartExportTimeUpDown_ValueChanged. Only the time of day is kept, and exportDate
        /// supplies the date.
        /// </summary>
        private void setExportStartTime(DateTime? time)
        {
            if (time.HasValue)
            {
                StartExportTimeUpDown.ValueChanged -= StartExportTimeUpDown_ValueChanged;
                StartExportTimeUpDown.Value = MergeDateAndTime(exportDate, time.Value);
                StartExportTimeUpDown.ValueChanged += StartExportTimeUpDown_ValueChanged;

                StartExportTimeUpDown.Text = time.Value.ToString("T");
                StartTimeBox.Text = StartExportTimeUpDown.Text;
            }
            refreshTwoHourLimitation();
        }

        /// <summary>
        /// Example: exportDate at any hour plus a time of 14:05:09 gives 14:05:09 on exportDate's
        /// day. Fractional seconds are dropped.
        /// </summary>
        private DateTime MergeDateAndTime(DateTime date, DateTime time) => date.Date.AddSeconds(time.Second).AddHours(time.Hour).AddMinutes(time.Minute);

        private void setExportEndTime(DateTime? time)
        {
            if (time.HasValue)
            {
                EndExportTimeUpDown.ValueChanged -= EndExportTimeUpDown_ValueChanged;
                EndExportTimeUpDown.Value = MergeDateAndTime(exportDate, time.Value);
                EndExportTimeUpDown.ValueChanged += EndExportTimeUpDown_ValueChanged;

                EndExportTimeUpDown.Text = time.Value.ToString("T");
                EndTimeBox.Text = EndExportTimeUpDown.Text;
            }
            refreshTwoHourLimitation();
        }

        /// <summary>
        /// Validates the export range. An end at or before the start disables the button and shows
        /// a message. Otherwise the button is enabled and the ten-minute note shows only above ten
        /// minutes: 10:00 to 10:10 hides it, 10:00 to 10:10:01 shows it. An empty spinner disables
        /// the button.
        /// </summary>
        private void refreshTwoHourLimitation()
        {
            if (EndExportTimeUpDown.Value.HasValue && StartExportTimeUpDown.Value.HasValue)
            {
                var timespan = EndExportTimeUpDown.Value.Value - StartExportTimeUpDown.Value.Value;

                if (timespan.TotalSeconds <= 0)
                {
                    ExportPopupExportButton.IsEnabled = false;
                    TwoHourRestrictionText.Visibility = Visibility.Visible;
                    TwoHourRestrictionText.Text = "Please select an end time after the start time.";
                }
                else
                {
                    ExportPopupExportButton.IsEnabled = true;
                    TwoHourRestrictionText.Text = "Note: The exported video will be broken up into 10-minute segments.";
                    TwoHourRestrictionText.Visibility = timespan > TimeSpan.FromMinutes(10) ? Visibility.Visible : Visibility.Hidden;
                }
            }
            else
            {
                ExportPopupExportButton.IsEnabled = false;
            }
        }

        private void EndTimeSelectedPin_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var time = (DateTime?)EndTimeSelectedPin.SelectedValue;
            if (time.HasValue)
            {
                setExportEndTime(time);
            }
        }

        private void EndExportTimeUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            setExportEndTime(EndExportTimeUpDown.Value);
        }

        private void StartExportTimeUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            setExportStartTime(StartExportTimeUpDown.Value);
        }

        /// <summary>
        /// onSuccess receives the chosen path after OK; any other result calls onFailure. Either
        /// callback may be null, and an unknown file type leaves the filter empty.
        /// </summary>
        public static void GetPathFileSelect(FileTypeEnum fileType, Action<String> onSuccess, Action onFailure)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.AddExtension = true;
            switch (fileType)
            {
                case FileTypeEnum.VIDEO:
                    dialog.DefaultExt = "mp4";
                    dialog.Filter = "Video File (.mp4)|*.mp4";
                    break;
                case FileTypeEnum.LOG:
                    dialog.DefaultExt = "log";
                    dialog.Filter = "Log File (.log)|*.log";
                    break;
                default:
                    break;
            }

            dialog.InitialDirectory = @"::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (onSuccess != null)
                {
                    onSuccess(dialog.FileName);
                }
            }
            else
            {
                if (onFailure != null)
                {
                    onFailure();
                }
            }
        }

        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { }

        private void OnStatusChange(String status, bool working) { }

        private void VideoSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The slider has not moved yet, so the value is read from the point clicked.
            var track = (Track)VideoSlider.Template.FindName("PART_Track", VideoSlider);
            // Track.ValueFromPoint maps the pointer position to a slider value. With a track 800
            // wide and a range of 0 to 600000, a click at x = 200 gives roughly 150000, or 2:30
            // into the video.
            double newValue = track.ValueFromPoint(e.GetPosition(track));
            newValue = Math.Max(Math.Min(newValue, VideoSlider.Maximum), VideoSlider.Minimum);
            playAtVideoSliderValue(newValue);

            updateTimeNowText();
            updateTimeEndText();
        }

        private void VideoSlider_SizeChangedEventHandler(object sender, SizeChangedEventArgs e)
        {
            if (pinButtonClicked)
                SetPopupPosition();
        }

        /// <summary>
        /// Pauses first. With pins present and no skip flag, anything other than OK in the warning
        /// cancels the close; otherwise the whole application shuts down.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.SetPause(true);

            if (PinList.Count > 0 && !skipPinWarning && MessageBox.Show("Warning: your pins are only available in your current session. Are you sure you would like to quit?", "Pin warning", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
            {
                e.Cancel = true;
            }

            if (!e.Cancel)
            {
                Application.Current.Shutdown();
            }
        }

        private void CamClick_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!allCamerasOnScreen) return;
            var camPanel = ((System.Windows.Forms.Panel)sender);
            // Panel names are "windowPanelN", so splitting on 'l' gives "windowPane" and "N". This
            // path is used only in the split view.
            uint panel_number = uint.Parse(camPanel.Name.Split('l')[1]);
            // channelPlacing holds screen numbers, which are 1-based, and
            // channels_to_display holds channels in the same order. So the position of the
            // clicked panel in channelPlacing selects the channel shown there. A panel that is not
            // in the current layout gives IndexOf -1 and throws.
            uint picked_cam = channels_to_display[this.channelPlacing.ToList().IndexOf(panel_number)];
            Spread_cam_view_to_fullscreen(picked_cam);

        }

        /// <summary>
        /// Switches the view icons to single-camera at once. Mode and playback change only when a
        /// segment of the picked channel covers the current position; otherwise allCamerasOnScreen
        /// and playback stay as they were. Needs currentVideo to be set.
        /// </summary>
        private void Spread_cam_view_to_fullscreen(uint picked_cam)
        {
            var start = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.GetValueOrDefault(), selectedTimezone, true);
            var end = Utils.ToSpecificTimeZone(Calendar.CalendarContr.SelectedDate.GetValueOrDefault().AddDays(1).AddSeconds(-1), selectedTimezone, true);
            var segments = this.Player.GetSegmentsForTimeRange(start, end).FindAll(segment => segment.channelNumber == picked_cam).OrderBy((segment) => segment.start).ToList();
            videoScreen_oneCam.Visibility = Visibility.Visible;         //Option "Spread Cameras to 1 Full Screen"
            videoScreen_oneCamDeselected.Visibility = Visibility.Hidden;
            videoScreen_multiCam.Visibility = Visibility.Hidden;        //Options " Show All Cameras"
            videoScreen_multiCamDeselected.Visibility = Visibility.Visible;
            if (segments.Any((x) => x.contains(currentVideo.Start.AddSeconds(GetCurrentVideoTime().TotalSeconds))))
            {
                allCamerasOnScreen = false;
                Checkstate(setting_state_array);
                playAtTime(currentVideo.Start.AddSeconds(GetCurrentVideoTime().TotalSeconds), picked_cam);

            }

        }
        /// <summary>
        /// Returns to the split view, lays out channels_to_display, and replays the current
        /// position on the current video's channel.
        /// </summary>
        private void Go_to_splited_view_Click(object sender, RoutedEventArgs e)
        {
            if (currentVideo == null) return;
            videoScreen_oneCam.Visibility = Visibility.Hidden;              //Option "Spread Cameras to 1 Full Screen"
            videoScreen_oneCamDeselected.Visibility = Visibility.Visible;
            videoScreen_multiCam.Visibility = Visibility.Visible;     //Options " Show All Cameras"
            videoScreen_multiCamDeselected.Visibility = Visibility.Hidden;

            allCamerasOnScreen = true;
            Checkstate(channels_to_display);
            playAtTime(currentVideo.Start.AddSeconds(GetCurrentVideoTime().TotalSeconds), currentVideo.Channel);
        }

        private void ChangeSplitViewButtons(Boolean allCamerasOnScreen)
        {
            this.PlayButton.Visibility = Visibility.Visible;
            this.PauseButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The flag is toggled before the mode handlers run. Go_to_splited_view_Click sets it to
        /// true again, and Spread_cam_view_to_fullscreen sets it to false only when the channel has
        /// footage.
        /// </summary>
        private void SplitViewClickEvent(object sender, RoutedEventArgs e)
        {
            if (currentVideo == null) return;
            allCamerasOnScreen = !allCamerasOnScreen;

            if (allCamerasOnScreen)
            {
                Go_to_splited_view_Click(null, null);
            }
            else
            {

                Spread_cam_view_to_fullscreen(currentVideo.Channel);
            }

        }

        /// <summary>
        /// Sets the 2x3 grid through star sizes, where 0 hides a row or column, and sets
        /// channelPlacing for the channel count. Counts 1 to 3 fill one row, 4 forms a 2x2 on
        /// screens 1, 2, 4 and 5, 5 gives three on top and two below, and 6 or more fill the 2x3
        /// grid. It first syncs the channel picker checkboxes.
        /// </summary>
        private void Checkstate(uint[] channels)
        {
            number_of_fields = channels.Length;
            SelectChannelsForSelectedCamsPopup();
            switch (number_of_fields)
            {
                case 1:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(0, GridUnitType.Star);
                    Column02.Width = new GridLength(0, GridUnitType.Star);
                    Row1.Height = new GridLength(0, GridUnitType.Star);
                    channelPlacing = new uint[1] { 1 };
                    break;
                case 2:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(0, GridUnitType.Star);
                    Row1.Height = new GridLength(0, GridUnitType.Star);
                    channelPlacing = new uint[2] { 1, 2 };
                    break;
                case 3:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(1, GridUnitType.Star);
                    Row1.Height = new GridLength(0, GridUnitType.Star);
                    channelPlacing = new uint[3] { 1, 2, 3 };
                    break;
                case 4:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(0, GridUnitType.Star);
                    Row1.Height = new GridLength(1, GridUnitType.Star);
                    Column10.Width = new GridLength(1, GridUnitType.Star);
                    Column11.Width = new GridLength(1, GridUnitType.Star);
                    Column12.Width = new GridLength(0, GridUnitType.Star);
                    // The order here must match Give_array_of_windows(4). Both skip screen 3 so
                    // that the window handles passed to the player line up with the visible Cam
                    // borders.
                    channelPlacing = new uint[4] { 1, 2, 4, 5 };
                    break;
                case 5:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(1, GridUnitType.Star);
                    Row1.Height = new GridLength(1, GridUnitType.Star);
                    Column10.Width = new GridLength(1, GridUnitType.Star);
                    Column11.Width = new GridLength(1, GridUnitType.Star);
                    Column12.Width = new GridLength(0, GridUnitType.Star);
                    channelPlacing = new uint[5] { 1, 2, 3, 4, 5 };
                    break;
                case 6:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(1, GridUnitType.Star);
                    Row1.Height = new GridLength(1, GridUnitType.Star);
                    Column10.Width = new GridLength(1, GridUnitType.Star);
                    Column11.Width = new GridLength(1, GridUnitType.Star);
                    Column12.Width = new GridLength(1, GridUnitType.Star);
                    channelPlacing = new uint[6] { 1, 2, 3, 4, 5, 6 };
                    break;
                default:
                    Row0.Height = new GridLength(1, GridUnitType.Star);
                    Column00.Width = new GridLength(1, GridUnitType.Star);
                    Column01.Width = new GridLength(1, GridUnitType.Star);
                    Column02.Width = new GridLength(1, GridUnitType.Star);
                    Row1.Height = new GridLength(1, GridUnitType.Star);
                    Column10.Width = new GridLength(1, GridUnitType.Star);
                    Column11.Width = new GridLength(1, GridUnitType.Star);
                    Column12.Width = new GridLength(1, GridUnitType.Star);
                    channelPlacing = new uint[6] { 1, 2, 3, 4, 5, 6 };
                    break;
            }
        }

        /// <summary>
        /// Opens the channel picker whenever a video is loaded. The flag is toggled, but the popup
        /// is always shown.
        /// </summary>
        private void videoScreen_multiCamSelection_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (currentVideo == null) return;
            multiChannelPopupShown = !multiChannelPopupShown;
            setMultiChannelPopup(true);
        }

        /// <summary>
        /// Once opened, channelOverriten stays true, so later day changes keep the user's channel
        /// choice.
        /// </summary>
        private void setMultiChannelPopup(bool shown)
        {

            SetMultiChannelPopupPosition();
            MultiChannelPopup.IsOpen = shown;
            channelOverriten = true;
        }

        private void SetMultiChannelPopupPosition()
        {
            MultiChannelPopup.OnUpdate -= Popup_OnUpdate;
            MultiChannelPopup.OnUpdate += Popup_OnUpdate;
            Point point = new Point(0.0, 0.0);
            MultiChannelPopup.PlacementRectangle = new Rect(point, new System.Windows.Size(0, 0));
            Canvas.SetTop(videoScreen_multiCamSelection, gridMultiChannelPopupPin.ActualHeight);
        }
        /// <summary>
        /// Checkboxes selectedCam1 to selectedCam16 stand for channels 0 to 15. The first six
        /// checked are kept in channel order, while every checked box is counted. Example: boxes 1,
        /// 3 and 4 give channels {0,2,3}. A name that is not found throws inside the try and is
        /// skipped.
        /// </summary>
        private void selectedCam_Click(object sender, RoutedEventArgs e)
        {
            var i = 0;
            var tmp = new List<uint>();
            for (int j = 0; j < 16; j++)
            {
                try
                {
                    if (((System.Windows.Controls.CheckBox)FindName("selectedCam" + (j + 1).ToString())).IsChecked == true)
                    {
                        if (i < 6) tmp.Add((uint)j);
                        i++;
                    }
                }
                catch (Exception) { }
            }

            // With none checked, channel 0 is checked and used so at least one screen stays.
            if (i == 0)
            {
                ((System.Windows.Controls.CheckBox)FindName("selectedCam1")).IsChecked = true;
                tmp.Add(0);
            }
            this.channels_to_display = tmp.ToArray();
            this.selectedCam_count.Text = "Select up to 6 channels";
            // Red text flags more than six checked, of which only the first six are used.
            if (i <= 6) selectedCam_count.Foreground = new SolidColorBrush(Colors.Black); else selectedCam_count.Foreground = new SolidColorBrush(Colors.Red);  //Change test color if selected for than 6 channels.
            PrepareVideoWindows();
            // Replays the current position so the player starts the new channel set.
            playAtTime(currentVideo.Start.AddSeconds(GetCurrentVideoTime().TotalSeconds), currentVideo.Channel);
        }

        /// <summary>
        /// Mirrors channels_to_display into the sixteen checkboxes and counts the matches for the
        /// label colour, then refreshes the screens.
        /// </summary>
        private void SelectChannelsForSelectedCamsPopup()
        {
            var i = 0;
            for (int k = 0; k < 16; k++)
            {

                try
                {
                    System.Windows.Controls.CheckBox FoundChannel = (System.Windows.Controls.CheckBox)FindName("selectedCam" + (k + 1).ToString());
                    if (channels_to_display.ToList().Contains((uint)k))
                    {
                        FoundChannel.IsChecked = true;
                        i++;
                    }
                    else FoundChannel.IsChecked = false;
                }
                catch (Exception) { }
            }

            selectedCam_count.Text = "Select up to 6 channels";
            if (i <= 6) selectedCam_count.Foreground = new SolidColorBrush(Colors.Black); else selectedCam_count.Foreground = new SolidColorBrush(Colors.Red);  //Change test color if selected for than 6 channels.
            PrepareVideoWindows();
        }


        /// <summary>
        /// Two clickable areas unlock the raw export button by a click sequence. The counter
        /// advances here from 0, 1, 4 or 5, and in ExportRaw2 from 2 or 3; any click out of turn
        /// resets it to 0. Two clicks here, two on the second area and two here again reach 6,
        /// which shows the button and resets the counter.
        /// </summary>
        private void ExportRaw1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (counter == 0 || counter == 1 || counter == 4 || counter == 5) counter++;
            else counter = 0;
            if (counter == 6) { ExportRawPopupExportButton.Visibility = Visibility.Visible; counter = 0; }
        }
        /// <summary>
        /// Shared by both handlers; holds how far the unlock sequence has got.
        /// </summary>
        int counter = 0;
        private void ExportRaw2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (counter == 2 || counter == 3) counter++;
            else counter = 0;
        }
    }
}
