/*
 * Turns each log message into a queued call to the subclass's AsyncLogMessage. These calls then
 * run in order on the BaseLogger worker thread.
 */
using System;

using CameraLibrary.Loggers;

using System.Windows.Forms;
using CameraLibrary;



/// <summary>
/// Base class for loggers run asynchronously
/// </summary>
public abstract class ThreadedLogger : BaseLogger
{
    public ThreadedLogger() : base()
    { }


    public async void LogMessage(String message)
    {
        try
        {
            Enqueue(() => AsyncLogMessage(message));
        }
       catch(Exception ex) { }
    }

    public abstract void AsyncLogMessage(String message);
}
