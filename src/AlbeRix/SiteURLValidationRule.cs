using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using IxbeRex.Assets;

namespace AlbeRix
{
    /// <summary>
    /// A site is named by its alias, the first label of its URL (https://alias.awsapps.com).
    /// </summary>
    public class SiteURLValidationRule : ValidationRule
    {
        private static readonly Regex SITE_ALIAS = new Regex("^[a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?$");

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return SITE_ALIAS.IsMatch(value as string ?? "")
                ? ValidationResult.ValidResult
                : new ValidationResult(false, StringResources.Login_Site_InvalidIdError);
        }
    }
}
