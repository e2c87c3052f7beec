using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace DordeLix.IPC.Client
{
    /// <summary>
    /// Provides the CLIENTs of the IPC service. 
    /// </summary>
    public class IPCServiceClientFactory
    {
        /// <summary>
        /// The path to the shared data in App Data
        /// </summary>
        private const string WORKDRIVE_ROOT_RELATIVE_PATH = "Amazon\\ZalmeFenClient";

        /// <summary>
        /// Folder name containing session data
        /// </summary>
        private const string SESSION_FOLDER_NAME = "session";

        /// <summary>
        /// The metadata file name which contains the IPC Port
        /// </summary>
        private const string IPC_METADATA_FILE_NAME = "ipc-port-and-drive-letter";

        /// <summary>
        /// The absolute path to the WorkDrive App Data folder
        /// </summary>
        private static readonly string APP_DATA_PATH =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                WORKDRIVE_ROOT_RELATIVE_PATH);

        /// <summary>
        /// Location of the session data
        /// </summary>
        private static readonly string SESSION_DATA_PATH =
            Path.Combine(APP_DATA_PATH, SESSION_FOLDER_NAME);

        /// <summary>
        /// The IPC metadata file.
        /// </summary>
        private static readonly string IPC_METADATA_FILE = Path.Combine(SESSION_DATA_PATH, IPC_METADATA_FILE_NAME);

        /// <summary>
        /// The NETTCP binding used to initialize the underlying WCF channel. 
        /// </summary>
        private static readonly NetTcpBinding NET_TCP_BINDING = new NetTcpBinding()
        {
            OpenTimeout = TimeSpan.FromSeconds(1),
            CloseTimeout = TimeSpan.FromSeconds(1),
            SendTimeout = TimeSpan.FromSeconds(10)
        };


        /// <summary>
        /// Instantiate and return the client service
        /// </summary>
        public static IPCService Instantiate()
        {
            // This overload reads the drive letter and then discards it.
            char driveLetter;
            return Instantiate(out driveLetter);
        }

        /// <summary>
        /// Instantiate and return the client service and return the assigned drive letter
        /// </summary>
        public static IPCService Instantiate(out char driveLetter)
        {
            return Instantiate(IPC_METADATA_FILE, out driveLetter);
        }

        /// <summary>
        /// Instantiate the client service, using the given ipc metadata file path and retruns the drive letter assigned
        /// </summary>
        public static IPCService Instantiate(string ipcMetadataFilePath, out char driveLetter)
        {
                int port;
                // The file holds "port:letter". For example, "8800:Z" gives port 8800 and drive
                // 'Z'.
                ReadIPCMetadata(ipcMetadataFilePath, out port, out driveLetter);

                string serviceAddress = IPCServiceConstants.GetServiceAddress(port);
                // CreateChannel does not connect. The channel opens on the first call, bounded by
                // the binding's 1 s open and 10 s send timeouts. The caller owns the returned
                // proxy and closes or aborts it through its channel interfaces.
                return ChannelFactory<IPCService>.CreateChannel(NET_TCP_BINDING, new EndpointAddress(serviceAddress));
         
        }

        /// <summary>
        /// Reads IPC metadata.
        /// </summary>
        /// <param name="ipcMetadataFilePath"></param>
        /// <param name="port"></param>
        /// <exception cref="InvalidOperationException">If the metadataFile cannot be read.</exception>
        private static void ReadIPCMetadata(string ipcMetadataFilePath, out int port, out char driveLetter)
        {
            // A missing file is reported the same way as a file without a colon, as the service
            // not running.
            if (File.Exists(ipcMetadataFilePath))
            {
                string ipcMetaData = File.ReadAllText(ipcMetadataFilePath);
                // Splits on the first colon only. Int32.Parse and Char.Parse throw FormatException
                // rather than InvalidOperationException, so the text after the colon must be
                // exactly one character; a trailing newline or space fails.
                int index = ipcMetaData.IndexOf(":");
                if (index == -1)
                {
                    throw new InvalidOperationException("InterProcess Communication Service not running...");
                }

                port = Int32.Parse(ipcMetaData.Substring(0, index));
                driveLetter = Char.Parse(ipcMetaData.Substring(index + 1));
            }
            else
            {
                throw new InvalidOperationException("InterProcess Communication Service not running...");
            }
        }

        /// <summary>
        /// Returns the state of the channel.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static bool IsIPCOpen(IPCService client)
        {
            // A null client, or one that is not a WCF channel, is reported as closed.
            if (client == null || !(client is IChannel))
            {
                return false;
            }

            IChannel channel = client as IChannel;

            // Created, Opening and Opened all count as open, so a proxy fresh from Instantiate
            // that has not connected yet returns true.
            return channel.State != CommunicationState.Closed &&
                   channel.State != CommunicationState.Closing &&
                   channel.State != CommunicationState.Faulted;
        }
    }
}
