/*
 * Scans a downloaded byte stream for frame headers and splits the payloads into a video file and
 * an audio file on disk. AnalyzeBytePack drives the loop: SearchForDownloadPatternInMessages finds
 * the next header, GetMessageLengthForDownloadVideo reads its payload length, and the matching
 * process method copies the payload into the video or audio buffer and returns the index just past
 * it. The two fill counts and the frame rate are instance state shared by these methods, and the
 * counts are reset at the start of each call. Buffers are appended to disk whenever they pass
 * maxBufferLength and once more at the end.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvleVo;
using Newtonsoft.Json.Linq;

namespace StreamaxClient.VideoConverter
{
	class MessageAnalyzer
	{

		private static ArrayPool<byte> BufPool = ArrayPool<byte>.Shared;

		private static readonly int maxBufferLength = 10000000;
		private static readonly int bufferLeeway = 3000000;

		public const int IFRAME = 50;
		public const int PFRAME = 51;
		public const int AFRAME = 52;

		private string filename;

		public string Filename
		{
			get { return filename; }
			set { filename = value; }
		}


		private int numInVideoBuf = 0;
		private int numInAudioBuf = 0;
		private int fps = 10;



		/// <summary>
		/// Sized so a copy can never overflow: a flush leaves at most maxBufferLength bytes
		/// buffered, and a message longer than bufferLeeway never reaches a copy. So at most
		/// 10,000,000 + 3,000,000 bytes are ever held.
		/// </summary>
		private byte[] VideoFileBuffer = new byte[maxBufferLength + bufferLeeway];
		private byte[] AudioFileBuffer = new byte[maxBufferLength + bufferLeeway];


		

		public MessageAnalyzer(string filename)
		{
			Filename = filename;

		}

		/// <summary>
		/// Returns the FPS of the video.
		/// </summary>
		/// <param name="streamBytes"></param>
		/// <param name="onPercentage"></param>
		/// <returns></returns>
		public int AnalyzeBytePack(byte[] streamBytes, Action<double> onPercentage)
		{

			try
			{
				numInAudioBuf = 0;
				numInVideoBuf = 0;

				int msgId = 0;

				long patternIndex = SearchForDownloadPatternInMessages(streamBytes, 0);
				int msgL = GetMessageLengthForDownloadVideo(streamBytes, patternIndex);

				int progressIndex = 0;
				while (patternIndex < streamBytes.Length)
				{
					progressIndex += 1;
					// Reports progress every 500 messages, as the fraction of the input consumed
					// so far.
					if (progressIndex == 500)
					{
						progressIndex = 0;
						onPercentage.Invoke((double)patternIndex / streamBytes.Length);
					}

					if (msgL <= bufferLeeway)
					{
						msgId = streamBytes[patternIndex + 1];

						// Drops a message whose header claims more bytes than remain. For example,
						// length 10,000 with bytes 8 and 9 equal to 20 and 0 needs index + 32 +
						// 10,000 bytes. Audio frames use +16 and length - 4, so they end at the
						// same place.
						if (patternIndex + msgL + streamBytes[patternIndex + 9] * 256 + streamBytes[patternIndex + 8] + 12 > streamBytes.Length)
						{
							break;
						}

						if (msgId == IFRAME)
						{
							patternIndex = processDownloadIFrame(streamBytes, patternIndex, msgL);
						}
						else if (msgId == PFRAME)
						{
							patternIndex = processDownloadPFrame(streamBytes, patternIndex, msgL);
						}
						else if (msgId == AFRAME)
						{
							patternIndex = processDownloadAFrame(streamBytes, patternIndex, msgL);
						}


						checkOrFlushBuffer(VideoFileBuffer, ref numInVideoBuf, filename, true);
						checkOrFlushBuffer(AudioFileBuffer, ref numInAudioBuf, filename, false);


					}
					else
					{
						// A message over bufferLeeway is not copied. Buffered data is written and
						// the rest of the input is skipped.
						Debug.WriteLine("Huge Message: " + msgL);
						WriteFrameToFile(VideoFileBuffer, numInVideoBuf, filename, true);
						WriteFrameToFile(AudioFileBuffer, numInAudioBuf, filename, false);
						Log("Huge Message: " + msgL);
						return fps;
					}


					// The search restarts at the end of the message just copied, so payload bytes
					// are skipped rather than scanned.
					patternIndex = SearchForDownloadPatternInMessages(streamBytes, patternIndex);
					if (patternIndex < 0)
						break;
					msgL = GetMessageLengthForDownloadVideo(streamBytes, patternIndex);
					if (msgL <= 0)
						break;


				}

				WriteFrameToFile(VideoFileBuffer, numInVideoBuf, filename, true);
				WriteFrameToFile(AudioFileBuffer, numInAudioBuf, filename, false);

				return fps;

			}
			catch (Exception)
			{
				// What was parsed before the failure is still written, and the caller sees the
				// failure.
				WriteFrameToFile(VideoFileBuffer, numInVideoBuf, filename, true);
				WriteFrameToFile(AudioFileBuffer, numInAudioBuf, filename, false);
				throw;
			}

		}

		/// <summary>
		/// Searches a message to see whether there is a subsecuence that contains the specific byte pattern that is used in server-client communications (in cases of video stream download). Returns the index where the first qualifying subsecuence is found.
		/// </summary>
		/// <param name="fullMessage"></param>
		/// <param name="startIndex"></param>
		/// <returns></returns>
		public static long SearchForDownloadPatternInMessages(byte[] fullMessage, long startIndex)
		{
			// fullMessage is the message variable
			// firstIndex is the starting place to search from
			// first and second are the bytes for the data coming from the server during a V50/V60 communication

			byte[] first = new byte[] { 0x03, IFRAME, 0x64, 0x63 };
			// The input is too short to hold a 4-byte header at startIndex.
			if (fullMessage.Length < first.Length + startIndex)
			{
				return -1;
			}
			int count = first.Length;
			int endIndex = fullMessage.Length - count;
			for (long x = startIndex; x <= endIndex; x++)
			{
				int i = 0;
				for (; i < count; i++)
				{
					if (i == 0 || i == 1)
					{
						// The first two entries of the pattern array are not compared. Byte 0 only
						// has to be 8 or less, and byte 1 has to be one of the three frame ids.
						// Bytes 2 and 3 must match exactly.
						if ((i == 0 && fullMessage[x + i] > 8) || (i == 1 && fullMessage[x + i] != IFRAME && fullMessage[x + i] != PFRAME && fullMessage[x + i] != AFRAME))
						{
							break;
						}
					}
					else if (first[i] != fullMessage[x + i])
						break;
				}
				if (i == count)
					return x;
			}
			return -1;
		}

		public static int GetMessageLengthForDownloadVideo(byte[] fullMessage, long index)
		{
			// The 24-bit payload length is stored low byte first in bytes 4 to 6. For example,
			// 0x10, 0x27, 0x00 gives 16 + 39 × 256 = 10,000.
			return fullMessage[index + 6] * 65536 + fullMessage[index + 5] * 256 + fullMessage[index + 4];
		}

		public static int GetFramesPerSecondFromVideoMessage(byte[] messageWithoutHeader, long index)
		{
			return messageWithoutHeader[index + 31];//20 + 11
		}

		private void checkOrFlushBuffer(byte[] buffer, ref int numInBuffer, string fileName, bool isVideo)
		{
			if (numInBuffer > maxBufferLength)
			{
				WriteFrameToFile(buffer, numInBuffer, fileName, isVideo);
				numInBuffer = 0;
			}
		}

		private long processDownloadIFrame(byte[] newDownloadBuffer, long patternIndex, int msgL)
		{
			// The payload starts after the 12-byte fixed header plus the extra length in bytes 8
			// and 9, which is also stored low byte first.
			int currentIndex = newDownloadBuffer[patternIndex + 9] * 256 + newDownloadBuffer[patternIndex + 8] + 12;


			//12: header length, next: offset 32 in ds response, 20 = 32 - 12
			fps = GetFramesPerSecondFromVideoMessage(newDownloadBuffer, patternIndex); // idx 32 + patternIndex

			// 000000016742 stands for I-VOP

			Array.Copy(newDownloadBuffer, patternIndex + currentIndex, VideoFileBuffer, numInVideoBuf, msgL);
			numInVideoBuf += msgL;

			return patternIndex + currentIndex + msgL;
		}

		private long processDownloadPFrame(byte[] newDownloadBuffer, long patternIndex, int msgL)
		{
			int currentIndex = newDownloadBuffer[patternIndex + 9] * 256 + newDownloadBuffer[patternIndex + 8] + 12;

			// 000000016741 stands for P-VOP
			Array.Copy(newDownloadBuffer, patternIndex + currentIndex, VideoFileBuffer, numInVideoBuf, msgL);
			numInVideoBuf += msgL;

			return patternIndex + currentIndex + msgL;
		}

		private long processDownloadAFrame(byte[] newDownloadBuffer, long patternIndex, int msgL)
		{
			// Audio payloads start 4 bytes later and are 4 bytes shorter than the header length
			// says.
			msgL = msgL - 4;
			int currentIndex = newDownloadBuffer[patternIndex + 9] * 256 + newDownloadBuffer[patternIndex + 8] + 16;

			Array.Copy(newDownloadBuffer, patternIndex + currentIndex, AudioFileBuffer, numInAudioBuf, msgL);
			numInAudioBuf += msgL;

			return patternIndex + currentIndex + msgL;
		}

		private void WriteFrameToFile(byte[] streamBytes, int numToWrite, string fileName, bool isVideo)
		{
			// Opens in append mode, so output from earlier calls with the same filename is kept. A
			// count of zero still creates the file if it does not exist.
			FileStream stream = new FileStream(fileName + (isVideo ? "v" : "a") + ".h264", FileMode.Append, FileAccess.Write);
			BinaryWriter dataFile = new BinaryWriter(stream);
			dataFile.Write(streamBytes, 0, numToWrite);
			dataFile.Close();
		}

		public void Log(String message)
		{
			Logger.Instance.AsyncLogMessage(message);
		}
	}

}
