/*
 * Shortens strings longer than 64 characters to their first and last numLeaderingTrailingChars
 * characters joined by dots. With the default of 28, a 100-character input becomes 59 characters.
 */
namespace SolleDex.Util
{
    class StringManipulation
    {
        public static string AddEllipsesInBetweenLongStrings(string input, int numLeaderingTrailingChars = 28)
        {
            if (!string.IsNullOrWhiteSpace(input) && input.Length > 64)
            {
                return input.Substring(0, numLeaderingTrailingChars) + "..." + input.Substring(input.Length - numLeaderingTrailingChars);
            }
            else
            {
                return input;
            }
        }
    }
}
