/*
 * One metric data point: dimensions, unit, a single value, a timestamp and properties. The name is
 * stored raw and sanitized on every read, with the suffix added first. The timestamp is either a
 * string passed in or is formatted on read from the UTC creation time. Properties are merged from
 * two maps each time they are read. The copy constructor, which MWSRecorder uses to make "ALL"
 * copies, takes the sanitized name, the formatted timestamp and the merged properties, so the copy
 * matches the original in everything except its client.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using Amazon;
using log4net;
using IxbeRex.Util;

namespace IxbeRex.Metrics
{
    public class Metric
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Metric));

        public const int MAX_NAME_LENGTH = 300;
        /// <summary>
        /// One shared immutable empty map that serves as the default for additional properties.
        /// </summary>
        private static readonly IDictionary<string, string> EmptyDictionary = ImmutableDictionary<string, string>.Empty;
        private static readonly string EmptyString = string.Empty;

        public readonly Dimensions Dimensions;
        public readonly string Unit;
        public readonly double Values;

        public string MetricName
        {
            // The suffix is added before sanitizing: "Get Items" with an empty suffix reads as
            // "Get_Items".
            get { return Sanitize(_metricName + metricSuffix); }
            set { _metricName = value; }
        }

        public string Timestamp
        {
            // A UTC time with millisecond precision, with a literal 'T' and 'Z', always formatted
            // with the invariant culture; 13:05:07.25 gives "...T13:05:07.250Z".
            get { return _timestamp ?? _dateTime.ToString(@"yyyy-MM-dd\THH:mm:ss.fff\Z", CultureInfo.InvariantCulture); }
            set { _timestamp = value; }
        }

        public IDictionary<string, string> Properties
        {
            // Built again on each read from the base properties and the additional properties.
            get { return Collections.Merge(_properties, additionalProperties); }
            set { _properties = value; }
        }

        public Metric(Optional<RegionEndpoint> region, string dataset, String marketplace, string serviceName,
            string methodName, string client, string metricName, double value, string unit,
            IDictionary<string, string> properties)
            : this(region, dataset, marketplace, serviceName, methodName, client, metricName, EmptyString, value, unit, properties, EmptyDictionary)
        {
        }

        /// <summary>
        /// Passes a null timestamp, so Timestamp is formatted from the UtcNow captured here.
        /// </summary>
        public Metric(Optional<RegionEndpoint> region, string dataset, string marketplace, string serviceName,
            string methodName, string client, string metricName, string metricSuffix, double value, string unit,
            IDictionary<string, string> properties, IDictionary<string, string> additionalProperties)
            : this(region, dataset, marketplace, serviceName, methodName, client, metricName, metricSuffix, value, unit, null, properties, additionalProperties)
        {
            _dateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The source's MetricName already includes its suffix, so the suffix is passed as empty to
        /// avoid adding it twice, and its merged Properties become the copy's base with no
        /// additional properties.
        /// </summary>
        public Metric(Metric metric, string client)
            : this(metric.Dimensions.Region, metric.Dimensions.DataSet, metric.Dimensions.Marketplace, metric.Dimensions.ServiceName, metric.Dimensions.MethodName, client, metric.MetricName, EmptyString, metric.Values, metric.Unit, metric.Timestamp, metric.Properties, EmptyDictionary)
        {
        }

        private Metric(Optional<RegionEndpoint> region, string dataset, string marketplace,
            string serviceName, string methodName, string client, string metricName, string metricSuffix, double value, string unit, string timestamp,
            IDictionary<string, string> properties, IDictionary<string, string> additionalProperties)

        {
            this.Dimensions = new Dimensions(region, dataset, marketplace, serviceName, methodName, client);
            this.metricSuffix = metricSuffix;
            MetricName = metricName;
            Values = value;
            this.Unit = unit;
            Timestamp = timestamp;
            this.additionalProperties = additionalProperties;
            Properties = properties;
        }

        /// <summary>
        /// Characters other than word characters and . : @ _ - / become "_", and the result is cut
        /// to 300 characters: "a b#c" becomes "a_b_c". A warning is logged whenever the value
        /// changes.
        /// </summary>
        public static string Sanitize(string key)
        {
            string res = Regex.Replace(key, @"[^\w.:@_\-/]", "_");
            res = res.Length > MAX_NAME_LENGTH ? res.Substring(0, MAX_NAME_LENGTH) : res;

            if (!key.Equals(res))
            {
                LOG.Warn("Sanitized " + key + " to " + res);
            }

            return res;
        }

        private readonly string metricSuffix;
        private readonly IDictionary<string, string> additionalProperties;
        private string _metricName;
        private readonly DateTime _dateTime;
        private string _timestamp;
        private IDictionary<string, string> _properties;
    }
}
