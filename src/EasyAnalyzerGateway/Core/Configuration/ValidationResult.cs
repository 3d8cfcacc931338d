/*
 * Carries the outcome of a configuration check as an array of error messages. The result is valid
 * exactly when that array is empty.
 */
namespace EasyAnalyzerGateway.Core.Configuration
{
    /// <summary>
    /// Результат проверки конфигурации: список ошибок, пустой при успехе.
    /// </summary>
    public class ValidationResult
    {
        private ValidationResult(string[] errors)
        {
            Errors = errors;
        }

        public bool IsValid => Errors.Length == 0;

        public string[] Errors { get; }

        public static ValidationResult Success()
        {
            return new ValidationResult(new string[0]);
        }

        public static ValidationResult Failure(params string[] errors)
        {
            // A null array, or Failure() with no arguments, gives an empty list, so the result
            // counts as valid.
            return new ValidationResult(errors ?? new string[0]);
        }
    }
}
