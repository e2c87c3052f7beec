/*
 * Builds browser URLs for documents and folders. The organization name goes into the host and a
 * "type/id" suffix goes after the hash.
 */
using System.Security.AccessControl;

namespace IxbeRex.IPC
{
    public static class IPCServiceUtils
    {
        private const string WORK_DOCS_SUFFIX_URL_PATTERN = "https://{0}.awsapps.com/workdocs/index.html#/{1}";

        public const string WORKDOCS_DRIVE_USER_GUIDE = "https://docs.bellatia.amazon.com/workdocs/latest/userguide/workdocs_drive_help.html";

        public static string GetWorkDocsDocumentUrl(string organization, string docId) {
            // docId "abc" gives the suffix "document/abc"; the folder variant gives "folder/abc".
            return GetWorkDocsSuffixUrl(organization, string.Format("{0}/{1}", "document", docId));
        }

        public static string GetWorkDocsFolderUrl(string organization, string docId) {
            return GetWorkDocsSuffixUrl(organization, string.Format("{0}/{1}", "folder", docId));
        }

        public static string GetWorkDocsSuffixUrl(string organization, string suffix) {
            // Neither value is escaped, so both must already be safe to place in a host name and a
            // URL fragment.
            return string.Format(WORK_DOCS_SUFFIX_URL_PATTERN, organization, suffix);
        }
    }
}
