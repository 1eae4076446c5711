/*
 * Describes a logger whose work is queued as actions and run on a dedicated thread, coordinated
 * through three manual-reset events, with flush and dispose operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace CameraLibrary
{
    interface IThreadedLogger
    {
        Queue<Action> Queue { get; set; }
        ManualResetEvent HasNewItems { get; set; }
        ManualResetEvent Terminate { get; set; }
        ManualResetEvent Waiting { get; set; }
        Thread LoggingThread { get; set; }

        void ProcessQueue();
        void Flush();
        void Dispose();
    }
}
