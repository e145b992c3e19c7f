using System.Diagnostics;

namespace Delta5ToolKit
{
    /// <summary>
    /// Guards a waiting loop: Check_ stays true until the time limit, counted from the making,
    /// has passed, then reports the message to Trace and returns false.
    /// </summary>
    public class LoopWell
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly int limitMilliSec;
        readonly string message;

        public LoopWell(int limitMilliSec, string message)
        {
            this.limitMilliSec = limitMilliSec;
            this.message = message;
        }

        public bool Check_()
        {
            if (watch.ElapsedMilliseconds < limitMilliSec)return true;
            Trace.WriteLine(message);
            return false;
        }
    }
}
