/*
 * Rejects a bound value whose text is empty, giving the required-field error message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            // Null is swapped for an empty string, so it fails as empty instead of throwing.
            var stringValue = value ?? string.Empty;
            if (stringValue.ToString().Length <= 0)
            {
                result = new ValidationResult(false, GeneralTexts.RequiredFieldErrorMessage);
            }

            return result;
        }
    }
}
