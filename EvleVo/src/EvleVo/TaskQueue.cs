using System;
using System.Threading.Tasks;

namespace EvleVo
{
    /// <summary>
    /// Runs the queued tasks one after another, each after the one queued before it has ended.
    /// </summary>
    public class TaskQueue
    {
        private readonly object queueLock = new object();
        private Task last = Task.CompletedTask;

        public Task Enqueue(Func<Task> taskGenerator)
        {
            lock (queueLock)
            {
                var next = last.ContinueWith(_ => taskGenerator(), TaskScheduler.Default).Unwrap();
                last = next.ContinueWith(_ => { }, TaskScheduler.Default);
                return next;
            }
        }
    }
}
