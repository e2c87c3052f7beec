using System;

namespace DordeLix.IPC
{
    /// <summary>
    /// One stop shop for all the IPC service constants
    /// </summary>
    public static class IPCServiceConstants
    {
        /// <summary>
        /// The URI pattern for the IPC service
        /// </summary>
        private const string SERVICE_URI_PATTERN = "net.tcp://localhost:{0}/{1}" ;

        /// <summary>
        /// The URI of the communication service
        /// </summary>
        private const string SERVICE_PATH = "WorkDriveCommunicationService";

        /// <summary>
        /// URL pattern for opening the browser for workdocs.
        /// </summary>
        private const string WORK_DOCS_SUFFIX_URL_PATTERN = "https://{0}.awsapps.com/workdocs/index.html#/{1}";

        /// <summary>
        /// The url to launch the WorkDocs Drive Guide. 
        /// </summary>
        public const string WORKDOCS_DRIVE_USER_GUIDE =
            "https://docs.bellatia.amazon.com/workdocs/latest/userguide/workdocs_drive_help.html";

        /// <summary>
        /// Given a port, return the IPC service channel to access the service over the port
        /// </summary>
        public static string GetServiceAddress(int portNumber)
        {
            return string.Format(SERVICE_URI_PATTERN, portNumber, SERVICE_PATH);
        }

        public static string GetWorkDocsDocumentUrl(string organization, string docId)
        {
            // The suffix becomes "document/<docId>", placed after the "#/" of the pattern.
            return GetWorkDocsSuffixUrl(organization, string.Format("{0}/{1}", "document", docId));
        }

        public static string GetWorkDocsFolderUrl(string organization, string docId)
        {
            // The folder suffix uses ResourceTypeStr.FOLDER lowercased, giving "folder/<docId>".
            return GetWorkDocsSuffixUrl(organization, string.Format("{0}/{1}", ResourceTypeStr.FOLDER.ToLower(), docId));
        }

        public static string GetWorkDocsSuffixUrl(string organization, string suffix)
        {
            // The organization fills the host label and the suffix fills the fragment; both are
            // inserted as given.
            return string.Format(WORK_DOCS_SUFFIX_URL_PATTERN, organization, suffix);
        }
    }
}
