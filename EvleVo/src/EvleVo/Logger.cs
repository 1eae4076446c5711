/*
 * Lazily creates a single shared LoggerExtendingThread on the first read of Instance, then returns
 * that same object on later reads.
 */
using CameraLibrary;

namespace EvleVo
{
    public class Logger
    {
        private static LoggerExtendingThread instance;

        public static LoggerExtendingThread Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LoggerExtendingThread();
                }
                return instance;
            }
        }
    }
}
