/*
 * Holds a last-log timestamp and an integer standalone value; the second class declares no
 * members.
 */
using System;

namespace CameraLibrary.Database.DatabaseObjects {
    public class LastLog {
        private DateTime logdateUTC;
        private int standalone;

        public DateTime Logdate { get => logdateUTC; set => logdateUTC = value; }
        public int Standalone { get => standalone; set => standalone = value; }
    }

    class ReturnValueClass {

    }
}
