/*
 * Holds one event row with start and end times, a reason and a description, and makes a single row
 * both enumerable and printable as one line.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace CameraLibrary.Database.DatabaseObjects {
    public class AlarmsWithoutVideo : IEnumerable {
        private int dvreventid;
        private DateTime startdate;
        private DateTime enddate;
        private string reason;
        private string description;

        public int Dvreventid { get => dvreventid; set => dvreventid = value; }
        public DateTime Startdate { get => startdate; set => startdate = value; }
        public DateTime Enddate { get => enddate; set => enddate = value; }
        public string Reason { get => reason; set => reason = value; }
        public string Description { get => description; set => description = value; }

        /// <summary>
        /// Enumerating a row yields the row itself.
        /// </summary>
        public IEnumerator GetEnumerator() {
            // Each call wraps the row in a new one-element array, so every enumerator yields this
            // row once and then stops.
            return new object[] { this }.GetEnumerator();
        }

        public override string ToString() {
            // Dates print month first with a 24-hour clock and no time zone, and the slashes
            // follow the current culture's date separator. A null reason or description prints as
            // empty text.
            return "Event " + this.Dvreventid + " " + this.Startdate.ToString("MM/dd/yyyy HH:mm:ss") + "-" + this.Enddate.ToString("MM/dd/yyyy HH:mm:ss") + " reason:" + this.Reason + " Desc:" + this.Description;
        }


    }
}
