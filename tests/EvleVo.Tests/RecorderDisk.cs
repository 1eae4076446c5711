/*
 * Generates recorder disks on demand. Through the Lazy, ffmpeg encodes one short H.264 clip once
 * per process, and the clip is cut into access units that every recording reuses. Each recording
 * puts an audio message before every video frame, and each message is led by a 12-byte header and
 * an extension. VideoPayloads is what a raw video export should reproduce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EvleVo.Tests
{
    /// <summary>
    /// Writes recorder disks for the tests: folders of recordings that carry a real H.264 stream
    /// (3 s at 10 fps) made by ffmpeg, in the recorder's frame layout.
    /// </summary>
    public static class RecorderDisk
    {
        public const int FramesPerRecording = 30;
        public const int Fps = 10;
        private static readonly Lazy<List<byte[]>> frames = new Lazy<List<byte[]>>(EncodeFrames);
        private static readonly byte[] Audio = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evlevo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Make(params (uint channel, DateTime start, DateTime end)[] recordings)
        {
            string folder = Folder();
            foreach (var (channel, start, end) in recordings)
            {
                // For example, channel 0 from 09:00 to 09:10 becomes
                // 0_20240701090000_20240701091000.264. Every file holds the same 3 s of frames,
                // whatever its span.
                File.WriteAllBytes(Path.Combine(folder, channel + "_" + start.ToString("yyyyMMddHHmmss") + "_" + end.ToString("yyyyMMddHHmmss") + ".264"), Recording(channel));
            }
            return folder;
        }

        /// <summary>
        /// The payloads of the video frames, as a recording carries them.
        /// </summary>
        public static byte[] VideoPayloads => frames.Value.SelectMany(frame => frame).ToArray();

        private static byte[] Recording(uint channel)
        {
            var stream = new MemoryStream();
            foreach (var frame in frames.Value)
            {
                // Byte 4 follows the four-byte start code. An access unit that opens with a
                // sequence parameter set (type 7) is treated as a key frame.
                bool keyFrame = frame.Skip(4).Take(1).Any(b => (b & 0x1F) == 7);
                var extension = new byte[keyFrame ? 24 : 8];
                // Key frames get a 24-byte extension carrying Fps at index 19, and other frames
                // get 8 zero bytes.
                if (keyFrame) extension[19] = Fps;
                // Audio carries 4 bytes before its data, counted in its length.
                Write(stream, channel, (byte)'4', new byte[0], new byte[4].Concat(Audio).ToArray());
                // The recording ends with a video frame, so the last message ends the input.
                Write(stream, channel, keyFrame ? (byte)'2' : (byte)'3', extension, frame);
            }
            return stream.ToArray();
        }

        private static void Write(Stream stream, uint channel, byte type, byte[] extension, byte[] payload)
        {
            var header = new byte[12];
            header[0] = (byte)channel;
            header[1] = type;
            header[2] = (byte)'d';
            header[3] = (byte)'c';
            // Lengths are little-endian, with the payload's in 24 bits and the extension's in 16.
            // Bytes 7, 10 and 11 stay zero.
            header[4] = (byte)payload.Length;
            header[5] = (byte)(payload.Length >> 8);
            header[6] = (byte)(payload.Length >> 16);
            header[8] = (byte)extension.Length;
            header[9] = (byte)(extension.Length >> 8);
            stream.Write(header, 0, 12);
            stream.Write(extension, 0, extension.Length);
            stream.Write(payload, 0, payload.Length);
        }

        /// <summary>
        /// Encodes a test picture with ffmpeg and cuts the Annex B stream into access units.
        /// </summary>
        private static List<byte[]> EncodeFrames()
        {
            string file = Path.Combine(Path.GetTempPath(), "evlevo-test-" + Guid.NewGuid().ToString("N") + ".h264");
            // Ten frames per GOP and no B-frames give three key frames in 30 frames, with decode
            // order equal to display order, written as raw Annex B.
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=size=160x120:rate=" + Fps + " -frames:v " + FramesPerRecording + " -c:v libx264 -g 10 -bf 0 -pix_fmt yuv420p -f h264 " + file) { UseShellExecute = false });
            ffmpeg.WaitForExit();
            byte[] data = File.ReadAllBytes(file);
            File.Delete(file);

            var starts = new List<int>();
            for (int i = 0; i + 3 < data.Length; i++)
            {
                // Only four-byte start codes are found. A NAL unit behind a three-byte code stays
                // inside the preceding unit's bytes.
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1) starts.Add(i);
            }
            var units = new List<byte[]>();
            var current = new List<byte>();
            bool hasSlice = false;
            for (int n = 0; n < starts.Count; n++)
            {
                int end = n + 1 < starts.Count ? starts[n + 1] : data.Length;
                int type = data[starts[n] + 4] & 0x1F;
                bool slice = type == 1 || type == 5;
                // A new access unit starts once the current one holds a slice and the next NAL is
                // a slice, an SPS or a delimiter. So SPS, PPS and SEI ahead of an IDR travel with
                // it, e.g. [SPS PPS SEI IDR], [slice], [slice].
                if (hasSlice && (slice || type == 7 || type == 9))
                {
                    units.Add(current.ToArray());
                    current.Clear();
                    hasSlice = false;
                }
                current.AddRange(data.Skip(starts[n]).Take(end - starts[n]));
                hasSlice |= slice;
            }
            // Bytes before the first start code are dropped. With no start codes, the list holds
            // one empty unit.
            units.Add(current.ToArray());
            return units;
        }
    }
}
