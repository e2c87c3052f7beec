/*
 * Hosts the IPC service over a net.tcp endpoint on the first port from 8000 to 9000 that no local
 * TCP listener holds, and closes the host on disposal. Start picks the port, adds one endpoint at
 * that port's address and opens the host. A shared lock keeps Start and Dispose from overlapping.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using DordeLix.IPC;

namespace AlbeRix.IPC.Server
{
    public class IPCServer : IDisposable
    {
        public readonly ServiceHost serviceHost;
        private readonly object semaphore = new object();

        public IPCServer(ServiceHost host)
        {
            this.serviceHost = host;
        }

        /// <summary>
        /// Starts the service on the first open port
        /// </summary>
        /// <returns>
        /// The port number that the service is using
        /// </returns>
        public int Start()
        {
            lock (semaphore)
            {
                // The scan runs upward through the inclusive range, so 8000 is tried first.
                int port = FindOpenPort(8000, 9000);
                StartOnPort(port);
                return port;
            }
        }

        public void Dispose()
        {
            lock (semaphore)
            {
                // An already closed host is skipped.
                if (serviceHost.State != CommunicationState.Closed)
                {
                    serviceHost.Close();
                }
            }
        }

        internal void StartOnPort(int port)
        {
            string serviceAddress = IPCServiceConstants.GetServiceAddress(port);
            serviceHost.AddServiceEndpoint(typeof(IPCService), new NetTcpBinding(), serviceAddress);
            serviceHost.Open();
        }

        private int FindOpenPort(int min, int max)
        {
            for (int port = min; port <= max; port++)
            {
                if (IsPortAvailable(port))
                {
                    return port;
                }
            }
            throw new ArgumentOutOfRangeException("Unable to find an open port.");
        }

        private bool IsPortAvailable(int port)
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Only listening sockets count; a port with only active connections is treated as
            // free.
            foreach (var item in ipProperties.GetActiveTcpListeners())
            {
                if (item.Port == port)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
