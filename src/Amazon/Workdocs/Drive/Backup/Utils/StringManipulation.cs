/*
 * Shortens long strings for display by keeping their start and end with "..." between.
 */
namespace Amazon.Workdocs.Drive.Backup.Utils
{
    public class StringManipulation
    {
        public static string AddEllipsesInBetweenLongStrings(string input, int numLeaderingTrailingChars = 28)
        {
            if (!string.IsNullOrWhiteSpace(input))
            {
                // Only strings longer than 64 characters change; with the default of 28 the result
                // is 28 + 3 + 28 = 59 characters. Null or whitespace input is returned as given.
                if (input.Length > 64)
                {
                    return
                        input.Substring(0, numLeaderingTrailingChars) +
                        "..." +
                        input.Substring(input.Length - numLeaderingTrailingChars, numLeaderingTrailingChars);
                }
            }
            return input;
        }
    }
}
