/*
 * WPF validation rule that accepts a dotted IPv4 address or empty text. Any non-string value,
 * including null, fails with the "Field cannot be empty." message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace BravoLin.Views
{
    public class ValidIpValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is string ipAddress)
            {
                string pattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
                bool isValid = Regex.IsMatch(ipAddress, pattern);

                // Empty text counts as valid, so the field is optional, but whitespace alone still
                // fails.
                if(ipAddress == "")
                {
                    isValid = true;
                }

                if (!isValid)
                {
                    return new ValidationResult(false, "Invalid IP address format.");
                }
                else
                {
                    return ValidationResult.ValidResult;
                }
            }

            return new ValidationResult(false, "Field cannot be empty.");
        }
    }
}
