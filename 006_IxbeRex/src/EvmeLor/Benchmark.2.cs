using System;
using System.Collections.Generic;

using log4net.Core;

namespace EvmeLor
{
    public delegate void AppendLogDelegate(LoggingEvent loggingEvent);
    public delegate void ApplicationMetricAddedDelegate(string metricName, string methodName, double value, string unit);
    public delegate void BenchmarkMetricAddedDelegate(string metricName, string methodName, TimeSpan duration, IDictionary<string, string> properties);
}
