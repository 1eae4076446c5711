using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;

namespace StreamaxClient {
	//Timeline used to select from file files. Implemented as a Control
	public class FileTimeline : Control {

		/// <summary>
		/// The child timeline is updated through BeginInvoke, so any change to it arrives
		/// asynchronously on the child's UI thread.
		/// </summary>
		private FileTimeline linkedTo = null;

		private System.ComponentModel.IContainer components = null;

		//============================
		//   	   Properties
		//============================

		/// <summary>
		/// The child timeline that this timeline updates when its changes
		/// </summary>
		public FileTimeline LinkedTo {
			get { return linkedTo; }
			set {
				if(! Object.ReferenceEquals( value, linkedTo )) {
					linkedTo = value;
				}
			}
		}

		private DateTime? windowStart = null;

		/// <summary>
		/// The start point of this timelines window
		/// </summary>
		public DateTime? WindowStart {
			get { return windowStart; }
			set {
				windowStart = value;
				// The child's start is cleared whenever this start changes, so the child stays
				// blank until a click centres it again.
				SetLinkedWindowStart( default(DateTime?) );
				Invalidate();
				Refresh();
			}
		}

		private DateTime? currentTime = null;

		/// <summary>
		/// The time to display as highlighted within the window
		/// </summary>
		public DateTime? CurrentTime {
			get { return currentTime; }
			set {
				currentTime = value;
				SetLinkedCurrentTime( value );
				Invalidate();
				Refresh();
			}
		}

		private TimeSpan windowLength = TimeSpan.FromDays(1);

		//The length of time in this timeline's window
		public TimeSpan WindowLength {
			get { return windowLength; }
			set {
				windowLength = value;
				Invalidate();
				Refresh();
			}
		}

		private FileSegment[] fileSegments = new FileSegment[0];

		/// <summary>
		/// The list of file segments to display over a channel
		/// </summary>
		public FileSegment[] FileSegments {
			set {
				// Compares references only, so assigning a new array with the same contents still
				// redraws and is passed on to the child.
				if(value != fileSegments) {
					fileSegments = value;
					SetLinkedFileSegments( value );
					Invalidate();
					Refresh();
				}
			}
			get { return fileSegments; }
		}

		private void SetLinkedFileSegments( FileSegment[] fs ) {
			// BeginInvoke needs the child's handle to exist, so nothing is sent before the child
			// is created.
			if ( linkedTo != null && linkedTo.Created )
				linkedTo.BeginInvoke(
					(MethodInvoker)delegate() { linkedTo.FileSegments = fs; }
				);
		}

		private void SetLinkedChannel( uint channel ) {
			if (linkedTo != null && linkedTo.Created)
				linkedTo.BeginInvoke(
					(MethodInvoker)delegate() { linkedTo.Channel = channel; }
				);
		}

		private void SetLinkedWindowStart( DateTime? ws ) {
			if (linkedTo != null && linkedTo.Created)
				linkedTo.BeginInvoke(
					(MethodInvoker)delegate() { linkedTo.WindowStart = ws; }
				);
		}

		private void SetLinkedCurrentTime( DateTime? curTime ) {
			if (linkedTo != null && linkedTo.Created)
				linkedTo.BeginInvoke(
					(MethodInvoker)delegate() { linkedTo.CurrentTime = curTime; }
				);
		}

		private uint channel = 0;

		/// <summary>
		/// The channel to filter the specified file segments by
		/// </summary>
		public uint Channel {
			get { return channel; }
			set {
				if(value != channel) {
					channel = value;
					SetLinkedChannel( value );
					Invalidate();
					Refresh();
				}
			}
		}

		//====================================
		//       Event Handlers/Delegates
		//====================================
		[Category("Action")]
		public event EventHandler<DateTime> TimeSelect;

		//================================
		//     Methods
		//================================

		public FileTimeline() {
			InitializeComponent();
		}

		//call when refreshing this Control that's only there for linking
		public override void Refresh() {
			base.Refresh();
			if(linkedTo != null) {
                linkedTo.Invalidate();
                linkedTo.Refresh();
            }
		}

		/// <summary>
		/// Get the time as the fractional part of the day<br />
		/// t=0 => midnight; t=1 => midnight of the next day
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		public double GetDayFraction(DateTime date) {
			if(!windowStart.HasValue)
				return 0;

			// Returns the window-relative position. Times before the start give a value below 0,
			// and times past the end give a value above 1. For a one-day window starting at
			// midnight, 06:00 gives 0.25.
			return (date - windowStart.Value).TotalSeconds / windowLength.TotalSeconds;
		}

		/// <summary>
		/// Get the rectangle to draw in for a file with the specified start/end times
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		/// <param name="fullWidth">Get rectangle for specified day fraction (start and end) in an area that is /full width/ in size</param>
		/// <returns></returns>
		private Rectangle GetRectangleForDates(DateTime start, DateTime end, Rectangle fullWidth) {
			double left = GetDayFraction(start) * fullWidth.Width;
			// The width is rounded up so that very short segments still cover at least one pixel.
			int width = (int)Math.Ceiling(GetDayFraction(end) * fullWidth.Width - left);

			return new Rectangle((int)(fullWidth.X + left), fullWidth.Y, width, fullWidth.Height);
		}


		/// <summary>
		/// Get the rectangle that a file would be drawn in.
		/// </summary>
		/// <param name="fullWidth">The area of the control representing an entire day</param>
		/// <param name="file">The file</param>
		/// <returns></returns>
		private Rectangle GetFileRectangle(FileSegment file, Rectangle fullWidth) {
			return GetRectangleForDates( file.start, file.end, fullWidth );
		}

		/// <summary>
		/// Get all the segments on the current channel
		/// </summary>
		/// <returns></returns>
		public IEnumerable<FileSegment> GetSegmentsOnChannel() {
			return FileSegments.Where( (FileSegment fs) => {
				return fs.channelNumber == Channel;
			} );
		}

		/// <summary>
		/// Get the rectangle of the child that would be drawn in
		/// </summary>
		/// <param name="fullWidth">Assume its a rectangle as wide as the full control (rules out padding they should be zero everywhere)</param>
		private Rectangle GetChildRectangle(Rectangle fullWidth) {
			// Assumes linkedTo is not null, because OnPaint calls this only inside its null check.
			if (!linkedTo.windowStart.HasValue) {
				return new Rectangle();
			}

			return GetRectangleForDates(linkedTo.windowStart.Value, linkedTo.windowStart.Value + linkedTo.windowLength, fullWidth);
		}

		//====================
		//    Overrides
		//====================
		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);

			// The whole control is the full area, also when only part of it is repainted.
			Rectangle totalRect = ClientRectangle;
			Graphics g = e.Graphics;

			if(linkedTo != null) {
				// Every paint passes the state on to the child again, which asynchronously queues
				// further child updates.
				SetLinkedFileSegments( fileSegments );
				SetLinkedChannel( channel );
				SetLinkedCurrentTime( currentTime );

				//Draw the child window highlighted in gray
				Rectangle gray = GetChildRectangle(totalRect);
				// Rectangles outside the window are clipped, which keeps fill sizes within the
				// control.
				gray.Intersect(totalRect);
				g.FillRectangle(Brushes.Gray, gray);
			}

			using Brush fileBrush = new SolidBrush(ColorTranslator.FromHtml("#c4c4c4"));
			using Brush currentBrush = new SolidBrush(ColorTranslator.FromHtml("#EF603C"));
			foreach (var file in GetSegmentsOnChannel()) {
				var rect = GetFileRectangle(file, totalRect);
				rect.Intersect(totalRect);

                // A lifted comparison with a null currentTime is false, so without a current time
                // every segment uses the normal colour.
                if(file.start < currentTime && file.end > currentTime)
				{
					g.FillRectangle(currentBrush, rect);
				}
				else
				{
					g.FillRectangle(fileBrush, rect);
				}
			}
			
			if(currentTime != null) {
				double currX = GetDayFraction(currentTime.Value) * totalRect.Width;
				var rect = new Rectangle((int)currX, totalRect.Y, 2, totalRect.Height);
				rect.Intersect(totalRect);

				g.FillRectangle(Brushes.Black, rect);
			}

		}

		//Redraw on resize
		private void FileTimeline_Resize(object sender, EventArgs e) {
			Refresh();
			Invalidate();
		}

		private void FileTimeline_Click(object sender, EventArgs e) {

			if(!windowStart.HasValue) return; //Nothing has been shown 

			// Click is assumed to be raised with MouseEventArgs; the cast throws otherwise. The x
			// position maps to the window, so a click at half the width of a one-day window
			// selects start plus 12 h.
			double fractionSelected = ((MouseEventArgs)e).X / (double)Width;
			DateTime selected = windowStart.Value + TimeSpan.FromSeconds( fractionSelected * windowLength.TotalSeconds );

			if (linkedTo != null) {
				var childLength = linkedTo.windowLength;

				//Center the time on the child
				var newStart = selected - TimeSpan.FromSeconds( childLength.TotalSeconds / 2.0 );
				SetLinkedWindowStart( newStart );


				Refresh();
				Invalidate();
			}

			TimeSelect?.Invoke( sender, selected );

			Refresh();
			Invalidate();


		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			SuspendLayout();
			Click += new EventHandler(FileTimeline_Click);
			Resize += new EventHandler(FileTimeline_Resize);
			ResumeLayout(false);
		}
	}

	/// <summary>
	/// A mutable struct: start and end can be changed on copies, but channel and fileName cannot.
	/// </summary>
	public struct FileSegment {
		//==================================
		//       Properties
		//==================================

		public readonly UInt32 channelNumber;
		public DateTime start;
		public DateTime end;
		public readonly String fileName;

		/// <summary>
		/// Pretty print
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			return "CH" + channelNumber + " " + start.ToString( "G" ) + "-" + end.ToString( "T" );
		}


		/// <summary>
		/// Normal constructor; no special cases here
		/// </summary>
		/// <param name="channelNumber"></param>
		/// <param name="start"></param>
		/// <param name="end"></param>
		/// <param name="fileName"></param>
		public FileSegment(UInt32 channelNumber, DateTime start, DateTime end, String fileName) {
			this.channelNumber = channelNumber;
			this.start = start;
			this.end = end;
			this.fileName = fileName;
		}

		/// <summary>
		/// Determines whether this file segment contains the specified date
		/// </summary>
		/// <param name="otherDate">The date to compare to</param>
		/// <returns></returns>
		public bool contains(DateTime otherDate) {
			// Both ends are inclusive, so a time exactly on start or end counts as contained.
			return this.start <= otherDate && this.end >= otherDate;
		}

		//==================================
		//        Console utility methods
		//==================================

		/// <summary>
		/// Pass token types: 
		/// <code>
		/// channelNumber: uint;
		/// start: string (ISO-ish DateTime);
		/// end: string (ISO-ish DateTime);
		/// fileName: string
		/// </code>
		/// </summary>
		/// <param name="channelNumber">A uint</param>
		/// <param name="start">string DateTime as described above (valid DateTime constructor mask)</param>
		/// <param name="end">By symmetry</param>
		/// <param name="fileName">A string</param>
		public FileSegment(Newtonsoft.Json.Linq.JToken channelNumber,
			Newtonsoft.Json.Linq.JToken start, Newtonsoft.Json.Linq.JToken end, Newtonsoft.Json.Linq.JToken fileName)
				: this((UInt32)channelNumber, StreamaxAPI.ParseDate((string)start), StreamaxAPI.ParseDate((string)end), (string)fileName) { }


		/// <summary>
		/// Given a JSON Streamax file response, turn it into a nicely parsed form
		/// </summary>
		/// <param name="responseObj">A JSON with the streamax filesearch response in RESPONSE</param>
		/// <returns></returns>
		public static FileSegment[] FromSearchDayResponse(JObject responseObj) {
			var resp = responseObj["RESPONSE"];

			var channels = (JArray)resp["CHANNEL"];
			var startTimes = (JArray)resp["STARTTIME"];
			var endTimes = (JArray)resp["ENDTIME"];
			var fileNames = (JArray)resp["FILENAME"];

			// FILECOUNT must not exceed the length of any of the four arrays, or indexing throws.
			return Enumerable.Range(0, (int)resp["FILECOUNT"])
				.Select((i) => new FileSegment(channels[i], startTimes[i], endTimes[i], fileNames[i]) ).ToArray();
		}
	}

	/// <summary>
	/// Wrapper class for C++ interface that provides file playback (can handle CMS and DVR)
	/// </summary>
	public abstract class IPlayer {
		protected readonly UInt32 cbPtr;


		/// <summary>
		/// The log levels supported (this is battery-included but with descriptions)
		/// </summary>
		public enum BlackboxLogType {
			ALARM = 3,
			SYSTEM = 4,
			GPS = 5,
			BASIC_INFO = 6,
			ACC = 7
		}

		//======================================
		//       Events
		//======================================
		public event Action<JObject> FrameInfo;
		public event Action<JObject> VideoProperty;

		//======================================
		//     Abstract methods
		//======================================
		/// <summary>
		/// Find segments that are in the DVR for the specified date
		/// </summary>
		/// <param name="dt">The date</param>
		/// <returns></returns>
		public abstract FileSegment[] GetSegmentsForDate(DateTime dt);

		/// <summary>
		/// Get the list of CMS dates for which there is a dvr log (including the file urls)
		/// </summary>
		/// <returns></returns>
		public abstract DateTime[] GetDates();

		/// <summary>
		/// Launch streamax playback for the specified set of channels and display handles at starttime
		/// </summary>
		/// <param name="channelBitField">A bit field with bit 0 for channel_0, bit 1 for channel_1, etc</param>
		/// <param name="startTime">The time to start playback</param>
		/// <param name="handles">The handles to the window to display the channels in (the ith handle will correspond to the ith lowest numbered channel i specified in channelBitField)</param>
		public abstract void PlayStart(UInt32 channelBitField, DateTime startTime, IntPtr[] handles);

		/// <summary>
		/// Export blackbox log data (i.e. the stuff in the RHS)
		/// </summary>
		/// <param name="path"></param>
		public abstract void ExportBlackboxLog(String path);

		/// <summary>
		/// Pauses/unpauses
		/// </summary>
		/// <param name="paused"></param>
		public abstract void SetPause(bool paused);

		public abstract bool GetIsFinishedExport();

		public abstract bool GetIsFinishedMp4Conversion();

		public abstract void exportToFile(FileSegment fs, string dirname);

		public abstract void convertToMP4(string inputPath, string outputPath,string filename);
		public abstract void convertFileToMP4(string inputPath, string outputPath);

		//=====================================
		//     Stuff the subclasses can use
		//=====================================
		protected IPlayer() {
			// The callback handle is registered during the base constructor, before any subclass
			// constructor has run.
			cbPtr = StreamaxAPI.GetCallbackHandle(PlayerCB);
		}

		/// <summary>
		/// Play the selected channels at the provided time
		/// </summary>
		/// <param name="channels">The channel numbers</param>
		/// <param name="startTime">The start time</param>
		/// <param name="handles">The handles to the windows to draw in</param>
		public void PlayStart(UInt32[] channels, DateTime startTime, IntPtr[] handles) {
			PlayStart(StreamaxAPI.GetBitField(channels), startTime, handles);
		}

		/// <summary>
		/// Play a single channel starting at the specified time
		/// </summary>
		/// <param name="channel">The channel number</param>
		/// <param name="startTime">The start time</param>
		/// <param name="handle">The handle to the window to draw in</param>
		public void PlayStart(UInt32 channel, DateTime startTime, IntPtr handle) {
			PlayStart(StreamaxAPI.GetBitField(new uint[] { channel }), startTime, new IntPtr[] { handle });
		}

		public void ExportBlackboxData(String filepath) {
			ExportBlackboxLog(filepath);
		}

		/// <summary>
		/// Play the provided file segment in the specified window
		/// </summary>
		/// <param name="fs">The file segment</param>
		/// <param name="handle">The window to draw it in</param>
		public void PlayFileSegment(FileSegment fs, IntPtr handle) {
			PlayStart(new uint[] { fs.channelNumber }, fs.start, new IntPtr[] { handle });
		}

		/// <summary>
		/// Get the list of channels that have a file segment which intersects the specified time
		/// </summary>
		/// <param name="start"></param>
		/// <param name="stop"></param>
		/// <returns></returns>
		public List<uint> getAvailableChannelsForTimeRange(DateTime start, DateTime stop) {
			var output = GetSegmentsForTimeRange(start, stop)
				.Select( (segment) => {
					return segment.channelNumber;
				})
				.Distinct()
				.ToList();
			output.Sort();
			return output;
		}

		/// <summary>
		/// Print out all segments intersecting the specified time period
		/// </summary>
		/// <param name="start">Start Time (DateTime)</param>
		/// <param name="stop">Stop Time (DateTime)</param>
		public List<FileSegment> GetSegmentsForTimeRange(DateTime start, DateTime stop) {
			try {
				// A range that crosses midnight queries every day from the start's to the stop's.
				if (start.Date != stop.Date) {
					FileSegment[] startSegments = Enumerable.Range(0, (stop.Date - start.Date).Days).SelectMany(day => this.GetSegmentsForDate(start.AddDays(day))).ToArray();
					FileSegment[] stopSegments = this.GetSegmentsForDate(stop);
					List<FileSegment> startIntersecting = startSegments.Where(
						(segment) => {
							return segment.contains(stop)
								|| segment.contains(start)
								|| (segment.start >= start
								&& segment.end <= stop);
						}
					).ToList();

					List<FileSegment> stopIntersecting = stopSegments.Where(
						(segment) => {
							return segment.contains(stop)
								|| segment.contains(start)
								|| (segment.start >= start
								&& segment.end <= stop);
						}
					).ToList();

					// A segment returned for both days appears twice, and Deduplicate removes it.
					startIntersecting.AddRange(stopIntersecting);
					return Deduplicate(startIntersecting.ToArray()).ToList();
				}
				else {
					return GetSegmentsForDate(start).Where(
						(segment) => {
							return segment.contains(stop)
								|| segment.contains(start)
								|| (segment.start >= start
								&& segment.end <= stop);
						}
					).ToList();
                }
				//threw exception if stopsegment not exists
			}
			catch (Exception e) {
				// Any failure, including a missing day, returns an empty list.
				return new List<FileSegment>();
			}
		}

		/// <summary>
		/// Returns the provided file segments with the duplicates removed (to within 5 seconds of start/end equal and same chanel)
		/// </summary>
		/// <param name="segments">The segments</param>
		/// <returns></returns>
		public static FileSegment[] Deduplicate(FileSegment[] segments) {
			return segments.Distinct(new FileSegmentEqualityCompare()).ToArray();
		}

		private class FileSegmentEqualityCompare : IEqualityComparer<FileSegment> {
			public bool Equals(FileSegment x, FileSegment y) {
				// Segments match when both start and end differ by less than 5 s and the channel
				// is the same. This match is not transitive, so the result depends on input order.
				return TimeSpan.FromSeconds(-5) < x.start - y.start && x.start - y.start < TimeSpan.FromSeconds(5)
					&& TimeSpan.FromSeconds(-5) < x.end - y.end && x.end - y.end < TimeSpan.FromSeconds(5)
					&& x.channelNumber == y.channelNumber;
			}

			public int GetHashCode(FileSegment obj) {
				// Segments within 5 s of each other must share a bucket to reach Equals, so only
				// the channel is hashed.
				return obj.channelNumber.GetHashCode();
			}
		}

		//===========================================
		//  Handling of streaming data out of player
		//===========================================
		protected void PlayerCB(string key, JObject val) {
			switch(key) {
				case "FRAMEINFO":
					FrameInfo?.Invoke( val );

					break;
				case "VIDEOPROPERTY":
					VideoProperty?.Invoke( val );
					break;
				default:
					// Any other callback key throws back into the player callback.
					throw new ArgumentOutOfRangeException("key", key, "Callback key must be either FRAMEINFO or VIDEOPROPERTY.");
			}
		}
	}
}
