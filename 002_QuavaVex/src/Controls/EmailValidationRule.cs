/*
 * A validation rule for bindings whose Validate accepts any value and returns a valid result with
 * no error content.
 */
using System.Globalization;
using System.Windows.Controls;

namespace QuavaVex.Controls
{
    public class EmailValidationRule : ValidationRule
    {
        public EmailValidationRule()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return new ValidationResult(true, null);
        }
    }
}
