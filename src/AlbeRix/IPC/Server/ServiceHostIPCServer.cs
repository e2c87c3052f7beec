/*
 * Hosts one service object of type S over net.tcp on the first free local port from 8000 to 9000,
 * and returns the port it chose. Start picks the port and opens the host, and StartOnPort can also
 * be called directly with a known port. Dispose closes the host. Start and Dispose take the same
 * lock, so they never run at the same time.
 */
using System;
using System.ServiceModel;
using DordeLix.IPC;
using IxbeRex.IPC.Service.Base;
using IxbeRex.Native;
using log4net;

namespace AlbeRix.IPC.Server
{
    public sealed class ServiceHostIPCServer<S> : DordeLix.IPC.Server.IPCServer<S, int>, IDisposable where S : IBaseIPCService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceHostIPCServer<S>));

        private readonly INativeOperations nativeOperations;
        /// <summary>
        /// Built in the constructor from the given instance, so every client call is served by that
        /// same object. Endpoints are only added later, in StartOnPort.
        /// </summary>
        private readonly ServiceHost serviceHost;

        public S Service { get; }

        private readonly object semaphore = new object();

        public ServiceHostIPCServer(INativeOperations nativeOperations, S singletonInstance)
        {
            this.nativeOperations = nativeOperations;
            Service = singletonInstance;
            serviceHost = new ServiceHost(singletonInstance);
        }

        public int Start()
        {
            lock (semaphore)
            {
                // Both ends of the range are included, and ports are tried in ascending order. If
                // 8000 is taken and 8001 is free, 8001 is returned. If all 1001 ports are taken,
                // FindOpenPort throws.
                int openPort = FindOpenPort(8000, 9000);
                StartOnPort(openPort);
                return openPort;
            }
        }

        public void Dispose()
        {
            lock (semaphore)
            {
                if (serviceHost.State == CommunicationState.Faulted)
                {
                    LOG.Debug("serviceHost.State is Faulted when attempting to Dispose");
                }

                // Close is skipped on a faulted host because WCF throws when Close is called on a
                // faulted communication object. That state is only logged above.
                if (serviceHost.State != CommunicationState.Closed
                    && serviceHost.State != CommunicationState.Faulted)
                {
                    serviceHost.Close();
                }
            }
        }

        private int FindOpenPort(int min, int max)
        {
            for (int port = min; port <= max; port++)
            {
                if (nativeOperations.IsPortAvailable(port))
                {
                    return port;
                }
            }

            throw new ArgumentOutOfRangeException("Unable to find an open port.");
        }

        //NOTE: WARN don't expose port number for others apps to read and connect
        public void StartOnPort(int port)
        {
            string serviceUri = IPCServiceConstants.GetServiceAddress(port);

            serviceHost.AddServiceEndpoint(typeof(S), new NetTcpBinding(), serviceUri);
            serviceHost.Open();
        }

        public CommunicationState State()
        {
            return serviceHost.State;
        }
    }
}
