namespace DordeLix.IPC
{
    public static class IPCServiceConstants
    {
        private const string SERVICE_URI_PATTERN = "net.tcp://localhost:{0}/{1}";

        private const string SERVICE_PATH = "WorkDriveCommunicationService";

        public static string GetServiceAddress(int portNumber)
        {
            return string.Format(SERVICE_URI_PATTERN, portNumber, SERVICE_PATH);
        }
    }
}
