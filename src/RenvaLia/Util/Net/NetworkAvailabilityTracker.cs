using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using RenvaLia.FeatureManager.FeatureFetcher;
using IxbeRex;
using IxbeRex.Metrics;
using log4net;

namespace RenvaLia.Util.Net
{

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class NetworkAvailabilityTracker : PeriodicAvailabilityTracker
    {
        private const string WMI_POWER_MANAGEMENT_EVENT_CLASS = "Win32_PowerManagementEvent";
        private const string MANAGEMENT_SCOPE_PATH = @"root\CIMV2";
        private ManagementEventWatcher managementEventWatcher;

        private readonly TimeSpan suspendResumeTimeout;

        private Stopwatch suspendedStateElapsedtTime;
        private readonly IMetricsReporter metricsReporter;
        
        public static readonly IImmutableSet<UnavailableReason> UNAVAILABLE_NETWORK = ImmutableHashSet.Create(UnavailableReason.NO_NETWORK_CONNECTION);

        internal PowerState PowerState { private get; set; } = PowerState.Undefined;

        // After POST_RESUME_NETWORK_CHECK_DELAY, a check will be executed to determine network connectivity and
        // availability of required workdocs domains & endpoints
        internal TimeSpan PostResumeNetworkCheckDelay { private get; set; } = Constants.POST_RESUME_NETWORK_CHECK_DELAY;

        public NetworkAvailabilityTracker(IMetricsReporter metricsReporter,
                                          IAvailabilityDecider networkAvailabilityDecider,
                                          TimeSpan dueTime,
                                          TimeSpan period,
                                          TimeSpan suspendResumeTimeout) : base(networkAvailabilityDecider,
                                                                                dueTime,
                                                                                period)
        {
            
            this.metricsReporter = metricsReporter;

            this.suspendResumeTimeout = suspendResumeTimeout;
        }
        
        public override void Start()
        {
            base.Start();
            
            InitializePowerEvents();
        }

        public override void Dispose() 
        {
            base.Dispose();
            
            managementEventWatcher?.Stop();
            
            // The timer is disposed in the parent class
        }
 
        /// <summary>
        ///     The timer does not have the ability to pause, as we dont know when the events are going to happen.
        ///     However, to work around this, we will use Change method with max # of minutes a sys is allowed to move into
        ///     suspend mode before we resume the network connetivity checks
        ///     Caveat: However - this can initiate multiple checks once wake up if machine suspend is greater than suspendResumeTimeout.
        /// </summary>
        private void PauseTimer()
        {
            // Do not pause timer via a 'change' to infinity, as this is not guaranteed to clear
            // all existing work-item timer tasks. So, the existing timer tasks could still execute,
            // whereby allowing networkAvailablityDecider to process checks (even if the machine is sleep);
            // thereby causing CORE to get to the VOLUME mount point
            timer.Change(suspendResumeTimeout, period);
        }
        
        /// <summary>
        /// Sets timer to total of x min delay, to give enough time for network to resume and jit work done to start (client started)
        /// since machine wakes up, before initiating network checks
        /// </summary>
        private void ResumeTimer()
        {
            timer.Change(PostResumeNetworkCheckDelay, period);
        }

        /// <summary>
        ///     Initializes a wmiEventWatch to listen and act on WinOS Suspend & Resume state
        /// </summary>
        private void InitializePowerEvents()
        {
            var watchQuery = new WqlEventQuery(WMI_POWER_MANAGEMENT_EVENT_CLASS);
            var scope      = new ManagementScope(MANAGEMENT_SCOPE_PATH);

            managementEventWatcher                =  new ManagementEventWatcher(scope, watchQuery);
            managementEventWatcher.EventArrived   += PowerEventArrivedHandler;
            managementEventWatcher.Start();
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkAvailabilityTracker));

        /// <summary>
        ///     Event Handler to listen for WMI EventArrived event raised on switching to suspend or
        ///     resume states
        ///     PowerEventArrivedHandler: Workaround/ dumb-down to avoid NPE due to ptr issues (events existing after
        ///     sleep states)
        ///     This effectively throttles the # of sleep vs resume events sent to the handler,
        ///     which caused intermittent ptr/NPE on the call from the native thread to the managed thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static object powerEventArrivedLock = new object();
        
        private void PowerEventArrivedHandler(object sender, EventArrivedEventArgs e)
        {
            lock (powerEventArrivedLock)
            {
                int eventType = -1;
                
                var metricsReport = metricsReporter.CreateReport("PowerEvent");
                if (e == null || e.NewEvent == null)
                { 
                    LOG.Error("PowerEventArrive failed, null event sent to handler.");
                    metricsReport.AddFailure("SystemSuspendResume");   
                    return;
                }
            
                eventType = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);

                try
                {
                    PowerEventArrived((PowerState)eventType, metricsReport);
                }
                catch (Exception exception)
                {
                    LOG.Error($"PowerEventArrive handler failed for power state {eventType} " +
                              $"and event name {((PowerState)eventType)}.", exception);
                    metricsReport.AddFailure("SystemSuspendResume", exception);   
                }
                finally
                {
                    e.NewEvent.Dispose();           
                }
            }
        }

        internal PowerState PowerEventArrived(PowerState eventType, MetricsReport metricsReport)
        {
            switch (eventType)
            {
                // sleep event received, and either no sleep event is pending or the time since the pending one
                // exceeds suspendResumeTimeout, ie, assume that the resume event was missed, then, suspend again
                case PowerState.Suspended:
                    if (PowerState != PowerState.Suspended
                        || (suspendedStateElapsedtTime != null && suspendedStateElapsedtTime.Elapsed > suspendResumeTimeout))
                    {
                        if (!FeatureManager.IsFeatureEnabled(FeatureName.NetworkTrackerWmiEvent))
                        {
                            PowerState = PowerState.Undefined;
                            LOG.Info($"NetworkAvailabilityTracker receiving network event {eventType} but NetworkTrackerWmiEvent disabled, taking no action.");
                            return PowerState;
                        }

                        suspendedStateElapsedtTime = Stopwatch.StartNew();

                        this.PauseTimer();

                        // Update network availabilty to unsupported DUE TO SUSPEND
                        this.Update(UNAVAILABLE_NETWORK);
                        PowerState = PowerState.Suspended;
                        LOG.Info("Machine entering suspended state, pausing PeriodicAvailabilityTracker(SocketDecider) " +
                                 $"timer for max time: {suspendResumeTimeout}.");
                        metricsReport.AddCount("SystemSuspend", 1);
                    }

                    break;

                // resume event, ensure a sleep event was sent to the handler before performing a resume event
                case PowerState.Resumed:
                    if (this.PowerState == PowerState.Suspended)
                    {
                        // this will throttle the start of timer (to initiate network connectivity checks)
                        this.ResumeTimer();

                        suspendedStateElapsedtTime = null;
                        PowerState                 = PowerState.Resumed;
                        LOG.Info("Machine entering resumed state, resuming PeriodicAvailabilityTracker(SocketDecider) " +
                                 $"timer.");
                        metricsReport.AddCount("SystemResume", 1);
                    }

                    break;
            }

            return this.PowerState;
        }
    }
}
