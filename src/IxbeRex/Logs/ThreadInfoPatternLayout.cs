/*
 * Log4net pattern layout that adds a "threadinfo" conversion pattern, backed by
 * ThreadInfoPatternConverter.
 */
using System;

namespace IxbeRex.Logs
{
    public class ThreadInfoPatternLayout : log4net.Layout.PatternLayout
    {
        public ThreadInfoPatternLayout()
        {
            // Registered in the constructor, before log4net parses the configured pattern, so
            // %threadinfo can be used in that pattern.
            this.AddConverter(new log4net.Util.ConverterInfo
            {
                Name = "threadinfo",
                Type = typeof(ThreadInfoPatternConverter)
            });
        }
    }
}
