/*
 * Collects timing measurements, log entries and long lock waits on each thread and passes them to
 * subscribed delegates. Measure pushes a child measurement onto a per-thread chain and returns it;
 * disposing it runs a callback that builds the parameter string, completes the timing, raises
 * MeasurementCompleted and pops back to the parent. UpdateParameters can override or add
 * parameters for the innermost open measurement before it is disposed. BeforeLock and AfterLock
 * time a wait on the same thread and report it through LockAdded only when it exceeds a threshold.
 * Every public entry point does nothing while Enabled is false.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EvmeLor
{
    public class PeroformanceProfiler : IPerformanceProfiler
    {
        /// <summary>
        /// The innermost open measurement on this thread, or null when none is open.
        /// </summary>
        [ThreadStatic]
        private static ProfilerMeasurement m_CurrentMeasurement;
        /// <summary>
        /// The measurement enclosing m_CurrentMeasurement on this thread, or null when fewer than
        /// two are open. Deeper ancestors are not kept as objects; their field values live in the
        /// closures of their children's dispose callbacks.
        /// </summary>
        [ThreadStatic]
        private static ProfilerMeasurement m_ParentMeasurement;
        /// <summary>
        /// Name/value pairs from UpdateParameters for the current measurement on this thread.
        /// Measure saves and clears them, and the pop restores them.
        /// </summary>
        [ThreadStatic]
        private static object[] _updateParameters;
        /// <summary>
        /// Stopwatch timestamp from the last BeforeLock on this thread; it is read by AfterLock on
        /// the same thread.
        /// </summary>
        [ThreadStatic]
        private static long lockTimestamp;

        /// <summary>
        /// Waits between BeforeLock() and AfterLock() longer than this duration (in nanoseconds) are reported through LockAdded.
        /// </summary>
        public long LockThresholdNanoseconds { get; set; } = 1000000L;

        /// <inheritdoc/>
        public MeasurementDelegate MeasurementStarted { get; set; }

        /// <inheritdoc/>
        public MeasurementDelegate MeasurementCompleted { get; set; }

        /// <inheritdoc/>
        public LogDelegate LogAdded { get; set; }

        /// <inheritdoc/>
        public MeasurementDelegate LockAdded { get; set; }

        /// <inheritdoc/>
        public bool Enabled { get; set; }

        /// <inheritdoc/>
        public ProfilerMeasurement Measure(
            string param1Name = null, object param1Value = null,
            string param2Name = null, object param2Value = null,
            string param3Name = null, object param3Value = null,
            string param4Name = null, object param4Value = null,
            string param5Name = null, object param5Value = null,
            string param6Name = null, object param6Value = null,
            string param7Name = null, object param7Value = null,
            string param8Name = null, object param8Value = null,
            string param9Name = null, object param9Value = null,
            string param10Name = null, object param10Value = null,
            string metricName = null, string message = null,
            [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // When disabled, the shared Empty instance is returned; this code never sets its
            // DisposeCallback, so disposing it does nothing.
            if (!this.Enabled)
            {
                return ProfilerMeasurement.Empty;
            }

            // Every field of the current parent is snapshotted because, at depth two or more, that
            // object is about to be reused for the new child, and the pop writes these values
            // back. A null parentCallback means there is no such parent to restore.
            Action parentCallback = m_ParentMeasurement?.DisposeCallback;
            DateTime parentStartTime = m_ParentMeasurement != null ? m_ParentMeasurement.StartTime : DateTime.MinValue;
            string parentMethodName = m_ParentMeasurement?.MethodName;
            string parentMessage = m_ParentMeasurement?.Message;
            string parentFilePath = m_ParentMeasurement?.SourceFilePath;
            int parentLineNumber = m_ParentMeasurement != null ? m_ParentMeasurement.SourceLineNumber : 0;
            string parentMeasurementPath = m_ParentMeasurement?.MeasurementPath;
            string parentMeasurementName = m_ParentMeasurement?.MeasurementName;
            int parentMeasurementDepth = m_ParentMeasurement != null ? m_ParentMeasurement.MeasurementDepth : 0;
            long parentStartTimestamp = m_ParentMeasurement != null ? m_ParentMeasurement.StartTimestamp : 0;

            // Push the current measurement:
            ProfilerMeasurement swapMeasurement = m_ParentMeasurement;
            // A new instance is only used if this is the outermost measurement
            m_ParentMeasurement = m_CurrentMeasurement;
            // Trace: with nothing open, a new A becomes current with no parent; a nested call gets
            // a new B with parent A. A third level finds A in the parent slot, so A is overwritten
            // and reused as current while B becomes its parent. Only two objects sit in the slots
            // at any time.
            if (swapMeasurement == null)
            {
                swapMeasurement = new ProfilerMeasurement();
            }
            m_CurrentMeasurement = swapMeasurement;

            // Setup the child:
            m_CurrentMeasurement.MeasurementName = metricName ?? methodName;
            m_CurrentMeasurement.Message = message;
            m_CurrentMeasurement.MethodName = methodName;
            m_CurrentMeasurement.SourceFilePath = callerFilePath;
            m_CurrentMeasurement.SourceLineNumber = lineNumber;
            m_CurrentMeasurement.Start(m_ParentMeasurement);

            // Grab and clear all the update parameters that were set in the outer loop:
            object[] parentUpdateParameters = _updateParameters;
            _updateParameters = null;

            // The callback reads the thread-static slots at the time it runs, not the instance it
            // was attached to, so measurements must be disposed innermost first and on the thread
            // that created them.
            m_CurrentMeasurement.DisposeCallback = () =>
            {
                // Reads _updateParameters as they stand at dispose time, so UpdateParameters calls
                // made while this measurement is innermost override or extend the values passed to
                // Measure.
                string paramString = GetParameterString(
                    param1Name, param1Value,
                    param2Name, param2Value,
                    param3Name, param3Value,
                    param4Name, param4Value,
                    param5Name, param5Value,
                    param6Name, param6Value,
                    param7Name, param7Value,
                    param8Name, param8Value,
                    param9Name, param9Value,
                    param10Name, param10Value,
                    _updateParameters);

                m_CurrentMeasurement.ParameterString = paramString;
                try
                {
                    m_CurrentMeasurement.Complete();
                    // Subscribers receive the child and its parent. After the pop the child object
                    // may be reused for a later measurement, so its fields can change once this
                    // event returns.
                    MeasurementCompleted?.Invoke(m_CurrentMeasurement, m_ParentMeasurement);
                }
                finally
                {
                    // Pop to the parent:
                    ProfilerMeasurement swapMeasurement2 = m_CurrentMeasurement;
                    m_CurrentMeasurement = m_ParentMeasurement;
                    // If a grandparent snapshot exists, the object just finished becomes the
                    // parent again with the saved fields written back. Otherwise the chain was at
                    // most two deep and the parent slot is cleared.
                    if (parentCallback != null)
                    {
                        m_ParentMeasurement = swapMeasurement2;
                        m_ParentMeasurement.DisposeCallback = parentCallback;
                        m_ParentMeasurement.StartTime = parentStartTime;
                        m_ParentMeasurement.MethodName = parentMethodName;
                        m_ParentMeasurement.Message = parentMessage;
                        m_ParentMeasurement.SourceFilePath = parentFilePath;
                        m_ParentMeasurement.SourceLineNumber = parentLineNumber;
                        m_ParentMeasurement.MeasurementPath = parentMeasurementPath;
                        m_ParentMeasurement.MeasurementName = parentMeasurementName;
                        m_ParentMeasurement.MeasurementDepth = parentMeasurementDepth;
                        m_ParentMeasurement.StartTimestamp = parentStartTimestamp;
                    }
                    else
                    {
                        m_ParentMeasurement = null;
                    }
                    _updateParameters = parentUpdateParameters;
                }
            };

            // Let the subscribers know measurement was started
            MeasurementStarted?.Invoke(m_CurrentMeasurement, m_ParentMeasurement);

            return m_CurrentMeasurement;
        }

        /// <inheritdoc/>
        public void UpdateParameters(
            string param1Name = null, object param1Value = null,
            string param2Name = null, object param2Value = null,
            string param3Name = null, object param3Value = null,
            string param4Name = null, object param4Value = null,
            string param5Name = null, object param5Value = null,
            string param6Name = null, object param6Value = null,
            string param7Name = null, object param7Value = null,
            string param8Name = null, object param8Value = null,
            string param9Name = null, object param9Value = null,
            string param10Name = null, object param10Value = null)
        {
            if (!this.Enabled)
            {
                return;
            }

            // Packs the leading pairs into a flat name, value array whose length is twice the
            // number of names before the first null name; later pairs are ignored. For example,
            // names a and b with a null third name give {a, va, b, vb}. With no first name the
            // result is null, which clears any earlier update.
            object[] updateParameters = null;
            if (param1Name != null)
            {
                if (param2Name != null)
                {
                    if (param3Name != null)
                    {
                        if (param4Name != null)
                        {
                            if (param5Name != null)
                            {
                                if (param6Name != null)
                                {
                                    if (param7Name != null)
                                    {
                                        if (param8Name != null)
                                        {
                                            if (param9Name != null)
                                            {
                                                if (param10Name != null)
                                                {
                                                    updateParameters = new object[20];
                                                    updateParameters[18] = param10Name;
                                                    updateParameters[19] = param10Value;
                                                }
                                                else
                                                {
                                                    updateParameters = new object[18];
                                                }
                                                updateParameters[16] = param9Name;
                                                updateParameters[17] = param9Value;
                                            }
                                            else
                                            {
                                                updateParameters = new object[16];
                                            }
                                            updateParameters[14] = param8Name;
                                            updateParameters[15] = param8Value;
                                        }
                                        else
                                        {
                                            updateParameters = new object[14];
                                        }
                                        updateParameters[12] = param7Name;
                                        updateParameters[13] = param7Value;
                                    }
                                    else
                                    {
                                        updateParameters = new object[12];
                                    }
                                    updateParameters[10] = param6Name;
                                    updateParameters[11] = param6Value;
                                }
                                else
                                {
                                    updateParameters = new object[10];
                                }
                                updateParameters[8] = param5Name;
                                updateParameters[9] = param5Value;
                            }
                            else
                            {
                                updateParameters = new object[8];
                            }
                            updateParameters[6] = param4Name;
                            updateParameters[7] = param4Value;
                        }
                        else
                        {
                            updateParameters = new object[6];
                        }
                        updateParameters[4] = param3Name;
                        updateParameters[5] = param3Value;
                    }
                    else
                    {
                        updateParameters = new object[4];
                    }
                    updateParameters[2] = param2Name;
                    updateParameters[3] = param2Value;
                }
                else
                {
                    updateParameters = new object[2];
                }
                updateParameters[0] = param1Name;
                updateParameters[1] = param1Value;
            }
            // Replaces any earlier update for the current measurement instead of merging with it,
            // so only the last call before dispose takes effect.
            _updateParameters = updateParameters;
        }

        /// <summary>
        /// Renders "name = value" pairs separated by ", ", showing null values as &lt;NULL&gt;.
        /// Only the Measure parameters up to the first null name are included.
        /// </summary>
        private string GetParameterString(
            string param1Name, object param1Value,
            string param2Name, object param2Value,
            string param3Name, object param3Value,
            string param4Name, object param4Value,
            string param5Name, object param5Value,
            string param6Name, object param6Value,
            string param7Name, object param7Value,
            string param8Name, object param8Value,
            string param9Name, object param9Value,
            string param10Name, object param10Value,
            object[] updateParameters)
        {
            string paramString = string.Empty;

            if(updateParameters == null)
            {
                if (param1Name != null)
                {
                    paramString += param1Name + " = " + (param1Value ?? "<NULL>");
                    if (param2Name != null)
                    {
                        paramString += ", " + param2Name + " = " + (param2Value ?? "<NULL>");
                        if (param3Name != null)
                        {
                            paramString += ", " + param3Name + " = " + (param3Value ?? "<NULL>");
                            if (param4Name != null)
                            {
                                paramString += ", " + param4Name + " = " + (param4Value ?? "<NULL>");
                                if (param5Name != null)
                                {
                                    paramString += ", " + param5Name + " = " + (param5Value ?? "<NULL>");
                                    if (param6Name != null)
                                    {
                                        paramString += ", " + param6Name + " = " + (param6Value ?? "<NULL>");
                                        if (param7Name != null)
                                        {
                                            paramString += ", " + param7Name + " = " + (param7Value ?? "<NULL>");
                                            if (param8Name != null)
                                            {
                                                paramString += ", " + param8Name + " = " + (param8Value ?? "<NULL>");
                                                if (param9Name != null)
                                                {
                                                    paramString += ", " + param9Name + " = " + (param9Value ?? "<NULL>");
                                                    if (param10Name != null)
                                                    {
                                                        paramString += ", " + param10Name + " = " + (param10Value ?? "<NULL>");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Each Measure parameter takes the updated value when an update has the same name.
                // For example, Measure("id", 5) followed by UpdateParameters("id", 7, "n", 2)
                // gives "id = 7, n = 2".
                if (param1Name != null)
                {
                    paramString += param1Name + " = " + (GetParameterValue(param1Name, param1Value, updateParameters) ?? "<NULL>");
                    if (param2Name != null)
                    {
                        paramString += ", " + param2Name + " = " + (GetParameterValue(param2Name, param2Value, updateParameters) ?? "<NULL>");
                        if (param3Name != null)
                        {
                            paramString += ", " + param3Name + " = " + (GetParameterValue(param3Name, param3Value, updateParameters) ?? "<NULL>");
                            if (param4Name != null)
                            {
                                paramString += ", " + param4Name + " = " + (GetParameterValue(param4Name, param4Value, updateParameters) ?? "<NULL>");
                                if (param5Name != null)
                                {
                                    paramString += ", " + param5Name + " = " + (GetParameterValue(param5Name, param5Value, updateParameters) ?? "<NULL>");
                                    if (param6Name != null)
                                    {
                                        paramString += ", " + param6Name + " = " + (GetParameterValue(param6Name, param6Value, updateParameters) ?? "<NULL>");
                                        if (param7Name != null)
                                        {
                                            paramString += ", " + param7Name + " = " + (GetParameterValue(param7Name, param7Value, updateParameters) ?? "<NULL>");
                                            if (param8Name != null)
                                            {
                                                paramString += ", " + param8Name + " = " + (GetParameterValue(param8Name, param8Value, updateParameters) ?? "<NULL>");
                                                if (param9Name != null)
                                                {
                                                    paramString += ", " + param9Name + " = " + (GetParameterValue(param9Name, param9Value, updateParameters) ?? "<NULL>");
                                                    if (param10Name != null)
                                                    {
                                                        paramString += ", " + param10Name + " = " + (GetParameterValue(param10Name, param10Value, updateParameters) ?? "<NULL>");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Appends the updates that matched no Measure parameter, in their array order, and
                // adds a separator only when text already precedes them.
                for (int i = 0; i < updateParameters.Length; i += 2)
                {
                    string updateParamName = (string)updateParameters[i];
                    object updateParamValue = updateParameters[i + 1];
                    if (updateParamName != null)
                    {
                        paramString += (paramString.Length > 0 ? ", " : string.Empty) + updateParamName.ToString() + " = " + (updateParamValue ?? "<NULL>");
                    }
                }
            }
            return paramString;
        }

        /// <summary>
        /// Returns the value of the first update whose name equals paramName by case-sensitive
        /// ordinal comparison, and nulls that name slot so the trailing loop in GetParameterString
        /// skips it. Returns paramValue when nothing matches. This changes the thread's
        /// _updateParameters array in place, and the pop then replaces that array.
        /// </summary>
        private object GetParameterValue(string paramName, object paramValue, object[] updateParams)
        {
            for (int i = 0; i < updateParams.Length; i += 2)
            {
                string updateParamName = (string)updateParams[i];
                if (updateParamName == null)
                {
                    continue;
                }
                if (paramName.Equals(updateParamName))
                {
                    updateParams[i] = null;
                    return updateParams[i + 1];
                }
            }
            return paramValue;
        }

        /// <inheritdoc/>
        public void Log(string message, Exception ex = null, TraceLevel severity = TraceLevel.Info,
            [CallerMemberName] string methodName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (!this.Enabled)
            {
                return;
            }

            // Passes null in the second argument slot; nothing is sent when there are no
            // subscribers.
            LogAdded?.Invoke(message, null, ex, severity, methodName, callerFilePath, callerLineNumber);
        }

        /// <inheritdoc/>
        public void BeforeLock()
        {
            if (!this.Enabled)
            {
                return;
            }

            // Only records the time; pair it with AfterLock on the same thread, because the
            // timestamp is thread-static.
            lockTimestamp = Stopwatch.GetTimestamp();
        }

        /// <inheritdoc/>
        public void AfterLock([CallerMemberName] string methodName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (!this.Enabled)
            {
                return;
            }

            // Elapsed ticks are converted to nanoseconds with the truncated per-tick factor. With
            // a 10 MHz Stopwatch (100 ns per tick), 25,000 ticks give 2,500,000 ns, which exceeds
            // the default threshold of 1,000,000 ns.
            long diffTimestamp = (Stopwatch.GetTimestamp() - lockTimestamp) * ProfilerMeasurement.NanosecondsPerTick;
            if (diffTimestamp > LockThresholdNanoseconds)
            {
                // A fresh object, not one of the thread's slots, so reporting a lock leaves the
                // open measurements untouched. Its name joins the member name and line number, for
                // example Lock(Save_42).
                ProfilerMeasurement lockMeasurement = new ProfilerMeasurement()
                {
                    MeasurementName = "Lock(" + methodName + "_" + lineNumber + ")",
                    MethodName = methodName,
                    SourceFilePath = callerFilePath,
                    SourceLineNumber = lineNumber,
                };

                // Start and Complete are called back to back only to fill in the path, depth and
                // stop time; the start time and duration are then overwritten with the measured
                // wait.
                lockMeasurement.Start(m_CurrentMeasurement);
                lockMeasurement.Complete();

                // StartTime is close enough to actual start of the
                // lock
                lockMeasurement.StartTime = lockMeasurement.StopTime.Subtract(TimeSpan.FromMilliseconds(diffTimestamp / (long)1e6));
                lockMeasurement.DurationNanoseconds = diffTimestamp;

                // The enclosing current measurement is passed as the parent; it is null when no
                // measurement is open on this thread.
                LockAdded?.Invoke(lockMeasurement, m_CurrentMeasurement);
            }
        }
    }
}
