using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;

namespace StreamaxClient
{
    /// <summary>
    /// Wraps one or more recorder disks opened through the native API. The constructor opens the
    /// disks at once, so constructing an instance fails with ArgumentException if the API rejects
    /// the drives or returns a reply without a DAY list.
    /// </summary>
    public class N9MDisk
    {
        public enum DiskTypeEnum
        {
            FS4,
            FS5
        }
        private DiskTypeEnum diskType;

        private readonly string[] diskLetters;

        private uint PlayHandle { get; set; }

        private DateTime[] DaysAvailable { get; set; }

        /// <summary>
        /// A single drive goes through the array constructor, so both forms send the same open
        /// command with COUNT set to 1.
        /// </summary>
        public N9MDisk(string driveLetter, DiskTypeEnum diskType) : this(new string[1] { driveLetter }, diskType)
        {
        }

        public IPlayer GetPlayer()
        {
            return new N9MDiskPlayer(this);
        }

        public FileSegment[] GetFileSegments(DateTime date)
        {
            var cmd = new JObject();
            cmd.Add("HPLAY", PlayHandle);
            cmd.Add("TIME", StreamaxAPI.DateToString(date));

            // The play handle is sent along, so the days searched are those of the disks opened
            // under the current handle.
            var rs = StreamaxAPI.SendJSONCommandFunc("SEARCHDAY", cmd, args => { return FileSegment.FromSearchDayResponse(args); }, e =>
            {
                throw new ApplicationException("Error loading file segments for date " + date.ToString(), e);
            });

            return rs;
        }

        private void getNewPlayHandle()
        {
            // The old handle is closed before the disk is reopened, so each instance holds at most
            // one open play handle at a time.
            closePlayHandle();
            // The handle comes from the pulRet out value of the command, not from the reply JSON;
            // the day list is not read again here, so DaysAvailable keeps the values from the
            // first open.
            PlayHandle = StreamaxAPI.SendJSONCommandFunc("OPENN9MDISK2", getOpenDiskObject(diskLetters, diskType), (obj, playHandle) => playHandle, 
                e =>
                {
                    throw new ApplicationException("Error getting new play handle", e);
                });
            Debug.WriteLine("New play handle: " + PlayHandle.ToString());
        }

        private void closePlayHandle()
        {
            StreamaxAPI.CloseFile((nint)PlayHandle);
        }

        private void InitializeParameters(JObject obj, uint playHandle)
        {
            this.PlayHandle = playHandle;
            // This throws if the reply has no RESPONSE.DAY array, and the constructor turns that
            // into ArgumentException.
            var daysAvailableJArray = (JArray)obj["RESPONSE"]["DAY"];
            // Days arrive in the sixteen digit format with hundredths, for example
            // "2023010112000000" parses to noon with zero hundredths; a string of any other length
            // throws.
            this.DaysAvailable = daysAvailableJArray.Select(token => token.ToString()).Select(StreamaxAPI.ParseDateExt).ToArray();
        }

        private JObject getOpenDiskObject(string[] driveLetters, DiskTypeEnum diskType)
        {
            var openDiskObject = new JObject();
            openDiskObject.Add("COUNT", driveLetters.Length);
            openDiskObject.Add("DISK", JArray.FromObject(driveLetters));
            // The enum's underlying integer is sent, so FS4 is sent as 0 and FS5 as 1. Reordering
            // the enum members changes the value sent.
            openDiskObject.Add("DISKTYPE", (int)diskType);
            return openDiskObject;
        }

        /// <summary>
        /// The standard constructor.
        /// </summary>
        /// <param name="driveLetters">An array of descriptors of the drives to open. For example, for drive E in Windows on a local drive, it should be ['E', ':', '\'].</param>
        public N9MDisk(string[] driveLetters, DiskTypeEnum diskType)
        {
            this.diskLetters = driveLetters;
            this.diskType = diskType;
            var openDiskObject = getOpenDiskObject(driveLetters, diskType);


            StreamaxAPI.SendJSONCommandAction("OPENN9MDISK2", openDiskObject, this.InitializeParameters, (e) => {
                throw new ArgumentException("Error opening the specified disks", e);
            });
        }

        private class N9MDiskPlayer: IPlayer
        {
            private N9MDisk disk;

            public N9MDiskPlayer(N9MDisk disk)
            {
                this.disk = disk;
            }
            /// <summary>
            /// TimeOfDay is used for STARTSEC and ENDSEC, so the date part is dropped. A segment
            /// that runs past midnight gets an end second smaller than its start second.
            /// </summary>
            public override void exportToFile(FileSegment fs, string dirname)
            {
                JObject bkupCmd = new JObject();

                bkupCmd.Add("HPLAY", disk.PlayHandle);
                // The channel is sent as a one bit mask, for example channel 3 becomes 8.
                bkupCmd.Add("CHANNEL", StreamaxAPI.GetBitField(new uint[] { fs.channelNumber }));
                bkupCmd.Add("STARTSEC", fs.start.TimeOfDay.TotalSeconds);
                bkupCmd.Add("ENDSEC", fs.end.TimeOfDay.TotalSeconds);
                bkupCmd.Add("DIR", dirname);

                StreamaxAPI.SendJSONCommand("BACKUP", bkupCmd);
            }

            public override void convertToMP4(string inputPath, string outputPath, string filename)
            {
                var recordString = "record";

                // inputPath is joined to the folder name with no separator, so it must end with a
                // path separator. If there is no "record" folder, "record-sub" is used without
                // checking that it exists.
                if (!Directory.Exists(inputPath + recordString))
                {
                    recordString += "-sub";
                }

                var convertDirCmd = new JObject();

                convertDirCmd.Add("COMBINE", 0);
                convertDirCmd.Add("DATABAR", 0);
                convertDirCmd.Add("SD", inputPath + recordString);
                convertDirCmd.Add("DD", outputPath);
                convertDirCmd.Add("DEFFILE", filename);
                convertDirCmd.Add("SOUND", 0);
                convertDirCmd.Add("SYNC", 0);

                StreamaxAPI.SendJSONCommand("CONVERTDIR", convertDirCmd);
            }

            public override void convertFileToMP4(string inputPath, string outputPath)
            {
                JObject convertFileCmd = new JObject();

                convertFileCmd.Add("SF", inputPath);
                convertFileCmd.Add("DF", outputPath);

                StreamaxAPI.SendJSONCommand("TOMP4", convertFileCmd);
            }

            public override DateTime[] GetDates()
            {
                return disk.DaysAvailable;
            }

            public override FileSegment[] GetSegmentsForDate(DateTime dt)
            {
                // Duplicate segments are removed for display. The search call itself still returns
                // every segment the API reports.
                return IPlayer.Deduplicate(disk.GetFileSegments(dt));
            }

            public override void PlayStart(uint channelBitField, DateTime startTime, nint[] handles)
            {
                // Each window handle is cut to 32 bits, for the 32-bit integers the JSON command
                // carries.
                var hwndsJArray = new JArray(handles.Select(iptr => (uint)(int)iptr));

                // A fresh play handle is opened for every playback start, which closes any handle
                // left over from the previous playback or export.
                disk.getNewPlayHandle();

                // The result is discarded. The call issues SEARCHDAY for the start date on the new
                // handle before PLAYSTART, and midnight is passed so the search covers the whole
                // day.
                disk.GetFileSegments(startTime - startTime.TimeOfDay);

                var playStartCmd = new JObject();
                playStartCmd.Add("HPLAY", disk.PlayHandle);
                playStartCmd.Add("CHANNEL", channelBitField);
                playStartCmd.Add("TIME", StreamaxAPI.DateToString(startTime));
                // cbPtr is cast to a 32-bit int for the JSON command.
                playStartCmd.Add("CALLBACK", (int)cbPtr);
                playStartCmd.Add("HWND", hwndsJArray);

                Console.WriteLine(StreamaxAPI.SendJSONCommand("PLAYSTART", playStartCmd));

                // Seeking by second of the day relies on the handle already playing the day chosen
                // through TIME and the search above.
                StreamaxAPI.SeekMultiFile((nint)disk.PlayHandle, startTime);
            }

            public override void ExportBlackboxLog(string path)
            {
                JObject cmd = new JObject();

                cmd.Add("HPLAY", disk.PlayHandle);
                cmd.Add("PATH", path);

                Console.WriteLine(StreamaxAPI.SendJSONCommand("MAKEDATAFILE", cmd));
            }

            public override bool GetIsFinishedExport()
            {
                JObject cmd = new JObject();

                cmd.Add("HPLAY", disk.PlayHandle);

                // STATE is read as an integer and any non-zero value counts as finished; a missing
                // reply or missing field throws.
                return Convert.ToBoolean(
                    Convert.ToInt16(
                        (StreamaxAPI.SendJSONCommand("GETPROGRESS", cmd).Item1)["RESPONSE"]["STATE"].ToString()
                    )
                );
            }

            public override bool GetIsFinishedMp4Conversion()
            {
                JObject cmd = new JObject();

                // This command takes the key HANDLE where the other commands take HPLAY, and the
                // play handle is sent as its value.
                cmd.Add("HANDLE", disk.PlayHandle);

                return Convert.ToBoolean(
                    Convert.ToInt16(
                        (StreamaxAPI.SendJSONCommand("CONVERTPOS", cmd).Item1)["RESPONSE"]["STATE"].ToString()
                    )
                );
            }

            public override void SetPause(bool paused)
            {
                StreamaxAPI.SetPause((nint)disk.PlayHandle, paused);
            }
        }

        // end of N9MDiskPlayer
    }


    /// <summary>
    /// This class is a managed wrapper around the Streamax API. Note that only one instance of it is allowed at a single time (in a single application instance),
    /// because of how the API works.
    /// </summary>
    public class StreamaxAPI
    {
        /// <summary>
        /// Both flags are readonly false, so the JSON logging branches below do not run unless
        /// these values are edited.
        /// </summary>
        public static readonly bool printJSON = false;
        public static readonly bool storeCallbacksByHplay = false;
        public static readonly string DateFMT = "yyyyMMddHHmmss";
        public static readonly string DateFMTExt = "yyyyMMddHHmmssff";


        /// <summary>
        /// A message callback, called by the Streamax API. The parameters are: key (i.e. "OPENDISK"), content (parsed as JObject)
        /// </summary>
        public delegate void StreamCallback(string key, JObject content);

        /// <summary>
        /// Each delegate is kept here so the garbage collector cannot free it while native code
        /// still holds its function pointer. Entries are never removed, so every call adds one for
        /// the life of the process.
        /// </summary>
        private static LinkedList<Raw.fMsgCallback> generatedCallbacksList = new LinkedList<Raw.fMsgCallback>();

        /// <summary>
        /// Called by the Streamax API, this function produces a "pointer" (32-bit integer) that `streamCallback` that can be sent to the API as a callback to the commands.
        /// </summary>
        /// <param name="streamCallback"></param>
        /// <returns></returns>
        public unsafe static uint GetCallbackHandle(StreamCallback streamCallback)
        {
            // Empty payloads and payloads that fail to parse are logged and dropped, so
            // streamCallback only ever sees a parsed KEY and PARAM.
            Raw.fMsgCallback cb = (nMsg, pUserData, pBuf, nLen, nParam) =>
            {
                string content = Marshal.PtrToStringAnsi((IntPtr)pBuf);
                if (content == null || content.Length == 0)
                {
                    Debug.WriteLine("Recieved empty callback");
                    return;
                }

                JObject jContent;
                string key;

                try
                {
                    JObject response = JObject.Parse(content);
                    key = response["KEY"].ToString();
                    jContent = (JObject)response["PARAM"];
                }
                catch (Exception)
                {
                    Debug.WriteLine("Recieved invalid JSON in callback: " + content);
                    return;
                }


                streamCallback(key, jContent);
            };


            var ptr = Marshal.GetFunctionPointerForDelegate(cb);
            // The pointer is cut to 32 bits to fit the JSON command. On a 64-bit process an
            // address above that range would be cut short.
            var rs = (uint)(int)ptr;

            generatedCallbacksList.AddLast(cb);

            return rs;
        }

        // Utility methods

        /// <summary>
        /// Parses a date in the format "yyyyMMddHHmmss".
        /// </summary>
        /// <param name="date">The date to parse.</param>
        /// <returns>A new DateTime representing `date`</returns>
        public static DateTime ParseDate(string date)
        {
            return DateTime.ParseExact(date, DateFMT, null);
        }

        public static DateTime ParseDateExt(string date) 
        {
            return DateTime.ParseExact(date, DateFMTExt, null);
        }
        /// <summary>
        /// Converts a DateTime to a string in the format "yyyyMMddHHmmss".
        /// </summary>
        /// <param name="date">The DateTim to convert.</param>
        /// <returns>A string representing `date`.</returns>
        public static string DateToString(DateTime date)
        {
            return date.ToString(DateFMT);
        }

        public static string DateToStringExt(DateTime date)
        {
            return date.ToString(DateFMTExt);
        }

        public static uint GetBitField(uint[] channels)
        {
            // Each distinct channel sets bit 2^channel, for example {0, 2, 2} becomes 1 + 4 = 5.
            // Distinct keeps a repeated channel from being added twice. Channel 31 overflows the
            // int cast, and values above 31 do not fit in the mask.
            return (uint)channels.Distinct().Select(channel => (int)Math.Pow(2, channel)).Sum();
        }

        /// <summary>
        /// Sends a command to the Streamax API.
        /// </summary>
        /// <param name="key">The command to be issued.</param>
        /// <param name="param">The details of the command.</param>
        /// <returns>A tuple of two elements. The first element is a JSON object recieved as a response to the command, if there is one (null otherwise).
        /// The second element is the handle for the documents to work with.</returns>
        public unsafe static Tuple<JObject, uint> SendJSONCommand(string key, JObject param)
        {
            JObject paramWithCmd = new JObject();
            paramWithCmd.Add("KEY", key);
            paramWithCmd.Add("PARAM", param);

            string cmdWithParamStr = paramWithCmd.ToString(Formatting.None);

            if (printJSON)
            {
                Debug.WriteLine("Parameter: " + cmdWithParamStr);
            }

            uint rv = 0;
            uint int32ptr = 0;
            string responseJson = "";

            {
                // signature: int NAV_JsonCommand(char* command, uint* plRet, char* pBuf, int nLen)

                char* cmdAnsi = (char*)Marshal.StringToHGlobalAnsi(cmdWithParamStr);

                // The buffer is a char array of 2-byte elements, so it spans 60000 bytes, which is
                // at least the 30000 bytes reported to the native call.
                const int AVAPI_JSON_BUF_LEN = 30_000;
                


                fixed (char* responsePtr = new char[AVAPI_JSON_BUF_LEN])
                {
                    rv = Raw.NAV_JsonCommand(cmdAnsi, &int32ptr, responsePtr, AVAPI_JSON_BUF_LEN);

                    // The reply is read as an ANSI string ending at the first zero byte. A zeroed
                    // buffer yields "", which leaves the response null.
                    responseJson = Marshal.PtrToStringAnsi((IntPtr)responsePtr);
                }
                Marshal.FreeHGlobal((IntPtr)cmdAnsi);
            }

            if (printJSON)
            {
                Debug.WriteLine("Return val: " + rv.ToString());
                Debug.WriteLine("Returned JSON: " + responseJson);
                Debug.WriteLine("pulRet: " + int32ptr.ToString());
            }


            // A non-zero return value is the API's error code; inside SendJSONCommandFunc the
            // exception goes to onFail.
            if (rv != 0)
            {
                throw new ApplicationException("Command " + key + " failed with error code " + rv);
            }

            JObject response = null;
            if (responseJson != "")
            {
                // A non-empty reply that is not valid JSON throws here. Inside SendJSONCommandFunc
                // that exception goes to onFail.
                response = JObject.Parse(responseJson);
            }

            return new Tuple<JObject, uint>(response, int32ptr);
        }

        /// <summary>
        ///  Sends a command to the Streamax API.
        /// </summary>
        /// <typeparam name="T">The type of the return value of the functions `onSuccess` and `onFail`.</typeparam>
        /// <param name="key">The command to be issued.</param>
        /// <param name="param">The details of the command.</param>
        /// <param name="onSuccess">A function to call in case the command was issued successfully - the function takes 2 parameters: The response JSON object and the handle </param>
        /// <param name="onFail">A function to call in case the command failed to be issued - the funcion takes a single argument: The exception that occured. If not specified, a default function
        /// is used that rethrows the exception. It is set to null by default (C# does not allow defaults of type Action)</param>
        /// <returns></returns>
        public static T SendJSONCommandFunc<T>(string key, JObject param, Func<JObject, uint, T> onSuccess, Func<Exception, T> onFail = default(Func<Exception, T>))
        {
            // onFail also receives exceptions thrown by onSuccess, not only those from the native
            // call.
            try
            {
                // When no handler is given, the exception is rethrown through throw e, which
                // resets its stack trace.
                onFail ??= new Func<Exception, T>(RethrowException<T>);

                var (obj, handle) = SendJSONCommand(key, param);

                return onSuccess(obj, handle);
            }
            catch (Exception e)
            {
                return onFail(e);
            }
        }

        /// <summary>
        /// Same as the other version of SendJSONCommand, but with a single parameter that contains both.
        /// Note that the ref int, in case it is needed (*and supported by Streamax API), can be baked into the function via a closure.
        /// </summary>
        /// <param name="key">The command to be issued.</param>
        /// <param name="param">The details of the command.</param>
        /// <param name="onSuccess">A function to call in case the command was issued successfully - the function takes 1 parameter: The response JSON object and the handle</param>
        /// <param name="onFail">A function to call in case the command failed to be issued - the funcion takes a single argument: The exception that occured. If not specified, a default function
        /// is used that simply rethrows the exception. It is set to null by default (C# does not allow defaults of type Action)</param>
        /// <returns></returns>

        public static T SendJSONCommandFunc<T>(string key, JObject param, Func<JObject, T> onSuccess, Func<Exception, T> onFail = default(Func<Exception, T>))
        {
            return SendJSONCommandFunc(key, param, (obj, handle) => { return onSuccess(obj); }, onFail);
        }

        /// <summary>
        /// Same as SendJSONCommandFunc, except instead of defining a function result, simply issues a function without a return value instead.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="param"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public static void SendJSONCommandAction(string key, JObject param, Action<JObject, uint> onSuccess, Action<Exception> onFail = default(Action<Exception>))
        {
            // A null onFail falls back to rethrowing, the same as the Func overloads.
            SendJSONCommandFunc<object>(key, param, (obj, handle) => { onSuccess(obj, handle); return null; }, (e) => { (onFail ?? RethrowExceptionAction)(e); return null; });
        }

        private static void RethrowExceptionAction(Exception e)
        {
            throw e;
        }

        private static T RethrowException<T>(Exception e)
        {
            throw e;
        }

        public static void SetPause(nint handle, bool set)
        {
            Raw.NAV_Pause(handle, set);
        }

        public static void CloseFile(nint playhandle)
        {
            Debug.WriteLine("Close file " + ((uint)(int)playhandle).ToString() + ": " + Raw.NAV_Close(playhandle).ToString());
        }

        public static void SeekMultiFile(nint playHandle, DateTime seekTo)
        {
            try
            {
                // The seek target is the second of the day, for example 13:05:30 becomes 47130.
                Raw.NAV_Seek(playHandle, (int)seekTo.TimeOfDay.TotalSeconds);
            }
            catch (Exception)
            {
                // unfortunately this throws when the seek destination is in the future (from the recorded files), even though it does its job correctly.
            }
        }
        /// <summary>
        /// The actual raw import themselves.
        /// </summary>
        private static class Raw
        {
            private const string DLLLocation = "avapi.dll";


            /// <summary>
            /// <paramref name="szCommand"/>: Command string. <br/>
            /// <paramref name="pulRet"/>: If return handle, return value will point to this variable. <br/>
            /// <paramref name="pBuf"/>: If it is operation command, response in : {"KEY":"*","PARAM":{*}} format is stored in this buffer. <br/>
            /// <paramref name="nLen"/>: Buffer length 10K<br/>
            /// Returns: 0: success. Other value : failure, @see ERROR code definition in avsdk.h. Information could be get by NAV_GetErrorInfo(), must be called in the same thread as NAV_JsonCommmand.
            /// </summary>
            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public unsafe static extern uint NAV_JsonCommand(char* szCommand, uint* pulRet, char* pBuf, int nLen);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public unsafe static extern nint NAV_PlayFile(char* fileName, nint hwnd, fMsgCallback callBack, void* pUserData);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern ulong NAV_SetParam(nint handle, int nType, int nParam);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern nint NAV_Close(nint hPlay);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern bool NAV_IsPause(nint hPlay);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern nint NAV_Pause(nint hPlay, bool bPause);

            [DllImport(DLLLocation, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern long NAV_Seek(nint hPlay, int nSec);

            /// Return Type: pMsgCallback
            ///nMsg: int
            ///pUserData: void*
            ///pBuf: char*
            ///nLen: int
            ///nParam: int
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public unsafe delegate void fMsgCallback(int nMsg, void* pUserData, char* pBuf, int nLen, int nParam);
        }
        // end of Raw...
    }
}
