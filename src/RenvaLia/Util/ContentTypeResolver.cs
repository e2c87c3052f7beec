using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace RenvaLia.Util
{
    public class ContentTypeResolver
    {
        /// <summary>
        /// Case-insensitive match on names such as ~WRD0001.tmp or ~wrl1234.TMP: a prefix, D or L,
        /// exactly four digits, and .tmp.
        /// </summary>
        private static Regex WORD_TEMP_FILE_PATTERN = new Regex(@"^~WR(D|L)\d{4}\.tmp$",RegexOptions.IgnoreCase);
        public const string DEFAULT_CONTENT_TYPE = "application/octet-stream";
        public const string WORD_CONTENT_TYPE = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

        //Extension to MimeMapping was added to support missing custom types. Long term fix to the issue is to invest in native web page preview of docs.
        //Design can be simplified post that.
        internal static readonly Dictionary<string, string> custom_mappings = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
          {".md", "text/markdown"},
          {".rtf", "application/rtf"},
          {".csv", "text/csv"},
          {".ppa", "application/vnd.ms-powerpoint"},
          {".xhtml", "application/xhtml+xml"},
          {".xslt", "application/xslt+xml"},
          {".odt", "application/vnd.oasis.opendocument.text"},
          {".js", "application/javascript"},
          {".sh", "application/x-sh"},
          {".py", "application/x-python"},
          {".scm", "application/vnd.lotus-screencam"},
          {".smil", "application/smil+xml"},
          {".c","text/x-c" },
          {".cpp","text/x-c++"},
          {".mk","text/x-makefile"},
          {".java","text/x-java-source"},
          {".pl","text/x-perl-script"},
          {".rb","text/x-ruby-script"},
          {".php","text/php"},
          {".dwg","image/vnd.dwg"},
          {".dxf","image/vnd.dxf"},
          {".mp4","video/mp4"},
          {".3gp","video/3gpp"},
          {".m4a","audio/mp4"},
          {".m4v","video/mp4"},
        };

        public static string GetContentType(string fileName)
        {
            // The order of the lookups sets priority: the temp-name rule, then custom_mappings,
            // then the framework table. Each later step runs only while the result is still the
            // default type.
            var contentType = GetContentTypeCustomRules(fileName);
            //Get Additional Mappings
            if (DEFAULT_CONTENT_TYPE.Equals(contentType))
            {
                contentType = GetCustomMimeMapping(fileName);
            }
            //Use MIMEType from Framework
            if (DEFAULT_CONTENT_TYPE.Equals(contentType))
            {
                contentType = MimeMapping.GetMimeMapping(fileName);
            }

            return contentType ?? DEFAULT_CONTENT_TYPE;
        }

        /// <summary>
        /// fileName must not be null: Regex.IsMatch throws on null before any later check runs.
        /// </summary>
        private static string GetContentTypeCustomRules(string fileName)
        {
            if (WORD_TEMP_FILE_PATTERN.IsMatch(fileName))
            {
                return WORD_CONTENT_TYPE;
            }
            return DEFAULT_CONTENT_TYPE;
        }

        private static string GetCustomMimeMapping(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return DEFAULT_CONTENT_TYPE;
            }
            // Each dot starts a candidate suffix, scanning from the left. All keys hold one dot,
            // so only the final extension can match. For "notes.tar.MD", ".tar.MD" misses and
            // ".MD" finds text/markdown, since the comparer ignores case.
            for (int i=0; i<fileName.Length; i++)
            {
                string contentType;
                if (fileName[i] == '.' && custom_mappings.TryGetValue(fileName.Substring(i), out contentType))
                {
                    return contentType;
                }
            }

            return DEFAULT_CONTENT_TYPE;
        }


    }
}
