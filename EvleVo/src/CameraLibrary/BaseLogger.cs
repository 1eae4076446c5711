using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CameraLibrary
{
    /// <summary>
    /// Runs queued actions one after another on a single background thread.
    /// </summary>
    public abstract class BaseLogger : IThreadedLogger
    {
        public Queue<Action> Queue { get; set; }
        public ManualResetEvent HasNewItems { get; set; }
        public ManualResetEvent Terminate { get; set; }
        public ManualResetEvent Waiting { get; set; }
        public Thread LoggingThread { get; set; }

        public BaseLogger()
        {
            Queue = new Queue<Action>();
            HasNewItems = new ManualResetEvent(false);
            Terminate = new ManualResetEvent(false);
            Waiting = new ManualResetEvent(false);
            LoggingThread = new Thread(ProcessQueue);
            LoggingThread.IsBackground = true;
            LoggingThread.Start();
        }

        public void Dispose()
        {
            // Dispose waits for the worker to leave its loop. If both events are signalled,
            // WaitAny returns the lower index, so any pending items are handled before Terminate
            // is seen.
            Terminate.Set();
            LoggingThread.Join();
            HasNewItems.Dispose();
            Terminate.Dispose();
            Waiting.Dispose();
        }

        public void Flush()
        {
            // Waiting is set only while the worker is idle with an empty queue, so Flush blocks
            // until every queued action has run.
            Waiting.WaitOne();
        }

        public void ProcessQueue()
        {
            while (true)
            {
                try
                {
                    // Waiting is set again once the queue is empty, which lets Flush return once all
                    // queued work is done. Enqueue resets it under the same lock.
                    lock (Queue)
                    {
                        if (Queue.Count == 0) Waiting.Set();
                    }
                    if (WaitHandle.WaitAny(new WaitHandle[] { HasNewItems, Terminate }) == 1)
                    {
                        break;
                    }
                    // The event is reset before the queue is copied, so an item added during the
                    // copy signals it again and is not missed.
                    HasNewItems.Reset();
                    Waiting.Reset();

                    Queue<Action> copyQueue;
                    lock (Queue)
                    {
                        // The queue is copied under the lock and the actions run outside it, so
                        // Enqueue never waits on a slow action.
                        copyQueue = new Queue<Action>(Queue);
                        Queue.Clear();
                    }
                    foreach (var a in copyQueue)
                    {
                        // If an action throws, the catch below drops the rest of the copied batch.
                        a();
                    }
                }
                catch (Exception)
                {
                    //some exception. We don't care
                }
            }
        }

        public void Enqueue(Action actionToEnqueue)
        {
            lock(Queue)
            {
                Queue.Enqueue(actionToEnqueue);
                Waiting.Reset();
            }
            HasNewItems.Set();
        }
    }
}
