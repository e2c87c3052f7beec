/*
 * Builds WCF client proxies for an IBaseIPCService contract, using a server port and a mount point
 * read from a metadata file. Each public Instantiate overload fills in defaults and ends in the
 * private overload. The defaults are a 10-second operation timeout, the path from the constants
 * and the separator "-:-". The private overload reads the file, formats the local net.tcp address
 * and creates a channel-factory proxy. IsIPCOpen then reports whether such a proxy's channel can
 * still be used.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IxbeRex.IPC.Service.Base;

namespace DordeLix.IPC.Client
{
    public class IPCServiceClientFactory
    {
        internal static readonly TimeSpan DEFAULT_OPERATION_TIMEOUT = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Open and close always get a fixed 1 second. Only the per-call send timeout follows the
        /// caller's operationTimeout.
        /// </summary>
        private static NetTcpBinding createNetTcpBinding(TimeSpan sendTimeout)
        {
            return new NetTcpBinding
            {
                OpenTimeout = TimeSpan.FromSeconds(1),
                CloseTimeout = TimeSpan.FromSeconds(1),
                SendTimeout = sendTimeout
            };
        }

        /// <returns>an IPC client to the communication service</returns>
        public static S Instantiate<S>()
            where S : IBaseIPCService
        {
            return Instantiate<S>(DEFAULT_OPERATION_TIMEOUT, IxbeRex.Constants.IPC_METADATA_FILE_PATH);
        }

        /// <param name="operationTimeout">operation timeout</param>
        /// <returns>an IPC client to the communication service</returns>
        public static S Instantiate<S>(TimeSpan operationTimeout)
            where S : IBaseIPCService
        {
            return Instantiate<S>(operationTimeout, IxbeRex.Constants.IPC_METADATA_FILE_PATH);
        }

        /// <param name="ipcMetadataSeparator">ipc metadata separator</param>
        /// <returns>an IPC client to the communication service</returns>
        public static S Instantiate<S>(string ipcMetadataFilePath, string ipcMetadataSeparator = "-:-")
            where S : IBaseIPCService
        {
            return Instantiate<S>(DEFAULT_OPERATION_TIMEOUT, ipcMetadataFilePath, ipcMetadataSeparator);
        }

        /// <param name="operationTimeout">operation timeout</param>
        /// <param name="ipcMetadataSeparator">ipc metadata separator</param>
        /// <returns>an IPC client to the communication service</returns>
        public static S Instantiate<S>(TimeSpan operationTimeout, string ipcMetadataFilePath, string ipcMetadataSeparator = "-:-")
            where S : IBaseIPCService
        {
            // This overload drops the mount point read from the file. Callers that need it use the
            // out-parameter overload below.
            string mountPoint;
            return Instantiate<S>(ipcMetadataFilePath, ipcMetadataSeparator, createNetTcpBinding(operationTimeout),
                out mountPoint);
        }

        public static S Instantiate<S>(out string mountPoint)
            where S : IBaseIPCService
        {
            return Instantiate<S>(IxbeRex.Constants.IPC_METADATA_FILE_PATH, "-:-",
                createNetTcpBinding(DEFAULT_OPERATION_TIMEOUT), out mountPoint);
        }

        /// <param name="netTcpBinding">configures the connection timeouts and guarantees ordered message</param>
        private static S Instantiate<S>(string ipcMetadataFilePath, string ipcMetadataSeparator,
            NetTcpBinding netTcpBinding, out string mountPoint)
            where S : IBaseIPCService
        {
            int port;
            ReadIPCMetadata(ipcMetadataFilePath, ipcMetadataSeparator, out port, out mountPoint);

            string serviceUri = IPCServiceConstants.GetServiceAddress(port);
            // The returned proxy also implements IChannel and IClientChannel, which IsIPCOpen and
            // callers that close the channel rely on. Creating it opens no connection, so a wrong
            // port only shows up on the first call.
            return ChannelFactory<S>.CreateChannel(netTcpBinding, new EndpointAddress(serviceUri));
        }

        private static void ReadIPCMetadata(string ipcMetadataFilePath, string ipcMetadataSeparator, out int port,
            out string mountPoint)
        {
            string ipcMetaDataPath = ipcMetadataFilePath;
            if (File.Exists(ipcMetaDataPath))
            {
                string ipcMetadata = File.ReadAllText(ipcMetaDataPath);
                // Only the first separator splits the text, and everything after it becomes the
                // mount point, even if it contains more separators. A file with no separator is
                // reported the same way as a missing file.
                int splitPoint = ipcMetadata.IndexOf(ipcMetadataSeparator, StringComparison.Ordinal);
                if (splitPoint == -1)
                {
                    throw new InvalidOperationException("InterProcess Communication Service not running...");
                }

                // int.Parse throws FormatException if the text before the separator is not a
                // number. For example, "-:-M" leaves an empty port string.
                port = int.Parse(ipcMetadata.Substring(0, splitPoint));
                mountPoint = ipcMetadata.Substring(splitPoint + ipcMetadataSeparator.Length);
            }
            else
            {
                throw new InvalidOperationException("InterProcess Communication Service not running...");
            }
        }

        public static bool IsIPCOpen(IBaseIPCService client)
        {
            if (client == null || !(client is IChannel))
            {
                return false;
            }

            IChannel channel = client as IChannel;

            // Only Created, Opening and Opened count as open. A proxy that has not made its first
            // call yet is therefore reported as open.
            return channel.State != CommunicationState.Closed && channel.State != CommunicationState.Closing &&
                   channel.State != CommunicationState.Faulted;
        }
    }

}
