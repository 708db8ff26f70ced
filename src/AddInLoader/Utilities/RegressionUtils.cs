using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AddInLoader.Utilities
{
    /// <summary>
    /// Settings for regression testing.
    /// </summary>
    public class RegressionSettings
    {
        /// <summary>
        /// List of assembly names that should be excluded from core assembly validations.
        /// </summary>
        public List<string> ExcludedAssemblies { get; set; }
    }

    /// <summary>
    /// Utilities for regression testing purposes.
    /// It allows specifying assemblies that should be excluded from core assembly validations during regression tests.
    /// The exclusion list is read from a JSON file located in the directory given by the JournalDirectory property.
    /// </summary>
    internal static class RegressionUtils
    {
        private const string RegressionSettingsFileName = "RevitCoreAssemblyValidationExclusions.json";
        /// <summary>
        /// Flag indicating whether to run core Assembly validations. 
        /// </summary>
        internal static bool RunCoreAssemblyValidations { get; set; }

        /// <summary>
        /// The directory containing the journal file, used to locate regression settings.
        /// </summary>
        internal static string JournalDirectory { get; set; }

        /// <summary>
        /// Reads the RevitCoreAssemblyValidationExclusions.json file and returns the list of excluded assemblies.
        /// </summary>
        /// <returns>List of assembly names to exclude from validation.</returns>
        internal static List<string> GetAssembliesExcludedFromValidation()
        {
            try
            {
                if (string.IsNullOrEmpty(JournalDirectory))
                {
                    return new List<string>();
                }

                string settingsFilePath = Path.Combine(JournalDirectory, RegressionSettingsFileName);
                
                if (!File.Exists(settingsFilePath))
                {
                    return new List<string>();
                }

                string jsonContent = File.ReadAllText(settingsFilePath, System.Text.Encoding.UTF8);
                RegressionSettings settings = JsonSerializer.Deserialize<RegressionSettings>(jsonContent);
                
                return settings?.ExcludedAssemblies ?? new List<string>();
            }
            catch (Exception)
            {
                // If any error occurs while reading the settings file, return empty list
                // This ensures the regression tests can continue without exclusions
                return new List<string>();
            }
        }
    }
}
