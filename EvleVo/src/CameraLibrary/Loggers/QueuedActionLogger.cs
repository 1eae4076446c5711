/*
 * Exposes BaseLogger's Enqueue, so plain actions run in order on its worker thread.
 */
using System;


namespace CameraLibrary.Loggers
{
    class QueuedActionLogger : BaseLogger
    {
        public QueuedActionLogger()
        {
        }
         public void Enqueue(Action actionToEnqueue)
        {
            base.Enqueue(actionToEnqueue);
        }
    }
}
