/*
 * Writes "thread" plus the current managed thread id, for example "thread12", when log4net renders
 * a pattern.
 */
using log4net;
using System;
using System.Threading;

namespace IxbeRex.Logs
{
    public class ThreadInfoPatternConverter : log4net.Util.PatternConverter
    {
        protected override void Convert(System.IO.TextWriter writer, object state)
        {
            writer.Write("thread" + Thread.CurrentThread.ManagedThreadId.ToString());
        }
    }
}
