/*
 * Describes client requests for recordings: a recorder, URL, duration in seconds, company and
 * eight per-camera integers, which GetCamsAsDict maps by camera index 0 to 7. The historical
 * variant adds a start and end time, a log id and a type.
 */
using System;
using System.Collections.Generic;

namespace CameraLibrary.Database.DatabaseObjects {
    public class ClientRequest {
        public string RECORDERID;
        public string URL;
        public int SECONDS;
        public string COMPANYID;
        public int CAM0;
        public int CAM1;
        public int CAM2;
        public int CAM3;
        public int CAM4;
        public int CAM5;
        public int CAM6;
        public int CAM7;

        /// <summary>
        /// Builds a new dictionary on every call with keys 0 through 7, so changing the dictionary
        /// leaves the fields untouched.
        /// </summary>
        public Dictionary<int, int> GetCamsAsDict() {
            Dictionary<int, int> camDict = new Dictionary<int, int>();
            camDict.Add(0, this.CAM0);
            camDict.Add(1, this.CAM1);
            camDict.Add(2, this.CAM2);
            camDict.Add(3, this.CAM3);
            camDict.Add(4, this.CAM4);
            camDict.Add(5, this.CAM5);
            camDict.Add(6, this.CAM6);
            camDict.Add(7, this.CAM7);

            return camDict;
        }
    }

    
    public class HistoricalClientRequest : ClientRequest {
        public DateTime starttime;
        public DateTime endtime;
        public int camhislogid;

        public string RECORDERID;
        public string URL;
        public int SECONDS;
        public int type;
        public string COMPANYID;
        public int CAM0;
        public int CAM1;
        public int CAM2;
        public int CAM3;
        public int CAM4;
        public int CAM5;
        public int CAM6;
        public int CAM7;

        /// <summary>
        /// Declared with new rather than override, so a call through a ClientRequest reference runs
        /// the base method and reads the base CAM fields.
        /// </summary>
        public new Dictionary<int, int> GetCamsAsDict() {
            Dictionary<int, int> camDict = new Dictionary<int, int>();
            camDict.Add(0, this.CAM0);
            camDict.Add(1, this.CAM1);
            camDict.Add(2, this.CAM2);
            camDict.Add(3, this.CAM3);
            camDict.Add(4, this.CAM4);
            camDict.Add(5, this.CAM5);
            camDict.Add(6, this.CAM6);
            camDict.Add(7, this.CAM7);

            return camDict;
        }
    }
}
