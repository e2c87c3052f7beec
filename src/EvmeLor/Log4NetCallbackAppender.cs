/*
 * Passes each log4net event to AppendCallback, doing nothing when no callback is set; Close holds
 * no resources to release.
 */
using System.Collections.Concurrent;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace EvmeLor
{
    public class Log4NetCallbackAppender : IAppender
    {
        public string Name { get; set; }

        public AppendLogDelegate AppendCallback { get; set; }

        public void Close()
        {
        }

        public void DoAppend(LoggingEvent loggingEvent)
        {
            AppendCallback?.Invoke(loggingEvent);
        }
    }
}
