/*
 * Builds LocalOnlyDecider predicates that recognise office lock and temporary files. Most of them
 * look only at the file name, and one also checks the name of the parent folder. Each factory
 * returns a new lambda over a case-insensitive Regex that is created once as a static field.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

namespace RenvaLia.TempFiles
{
    public static class LocalOnlyDeciders
    {
        private static readonly Regex MS_WORD_TILDE_PATTERN = new Regex(@"^~\$[^\.]*\.docx$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches names such as ~WRA1234 or ~wrs0001: one letter from the listed set followed by
        /// exactly four digits, with no extension.
        /// </summary>
        private static readonly Regex MS_WORD_TEMP_PATTERN = new Regex(@"^~WR(A|C|D|F|I|L|M|O|S|V)\d{4}$", RegexOptions.IgnoreCase);
        private static readonly Regex MS_PPT_TILDE_PATTERN = new Regex(@"^~\$[^\.]*\.pptx$", RegexOptions.IgnoreCase);
        /// <summary>
        /// On its own this matches any .pptx name whose stem has no dot, such as Deck.pptx, so
        /// MsPptTempFile also requires the parent-folder test.
        /// </summary>
        private static readonly Regex MS_PPT_TEMP_PATTERN = new Regex(@"^[^\.]*\.pptx$", RegexOptions.IgnoreCase);
        private static readonly Regex MS_EXCEL_TILDE_PATTERN = new Regex(@"^~\$[^\.]*\.xlsx$", RegexOptions.IgnoreCase);

        public static LocalOnlyDecider MsWordTildeFile()
        {
            return p => MS_WORD_TILDE_PATTERN.IsMatch(Path.GetFileName(p));
        }

        public static LocalOnlyDecider MsWordTempFile()
        {
            return p => MS_WORD_TEMP_PATTERN.IsMatch(Path.GetFileName(p));
        }

        public static LocalOnlyDecider MsPptTildeFile()
        {
            return p => MS_PPT_TILDE_PATTERN.IsMatch(Path.GetFileName(p));
        }

        public static LocalOnlyDecider MsPptTempFile()
        {
            return p =>
            {
                var fileName = Path.GetFileName(p);
                var parentDirName = Path.GetFileName(Path.GetDirectoryName(p));
                // For C:\x\Deck.pptx.tmp\Deck.pptx, the parent name Deck.pptx.tmp starts with
                // Deck.pptx, so the file counts as temporary. A bare file name gives an empty
                // parent name, which fails the prefix test, and the null check covers paths whose
                // directory part is null, such as a root.
                return MS_PPT_TEMP_PATTERN.IsMatch(fileName) && parentDirName != null && parentDirName.StartsWith(fileName, StringComparison.Ordinal);
            };
        }

        public static LocalOnlyDecider MsExcelTildeFile()
        {
            return p => MS_EXCEL_TILDE_PATTERN.IsMatch(Path.GetFileName(p));
        }
    }
}
