using System.Configuration;
using System.Runtime.CompilerServices;


namespace Torbenix.RenmeVia.Utils.Configuration
{
    /// <summary>
    /// Abstract base template for framework separate app/web.config setting handling.
    /// </summary>
    public abstract class ConfigurationElementBase : ConfigurationElement
    {
        /// <summary>
        /// Retrieves a setting of general type. If null is obtained, attempts handling for known specific returned type.
        /// </summary>
        /// <typeparam name="T">Expected return type.</typeparam>
        /// <param name="propertyName">If not specified, CallerMemberName attribute of C# will automatically return the name of the calling setting retrieval property of the respective configuration class.</param>
        /// <returns>Setting value.</returns>
        public T ReadSetting<T>([CallerMemberName] string propertyName = null)
        {
            // The delegate postpones the indexer lookup, so the helper decides how a null or
            // missing value is handled.
            return ConfigurationHelpers.ReadSetting<T>(() => this[ConfigurationHelpers.GetSettingName(this, propertyName)], propertyName);
        }

        /// <summary>
        /// Sets a setting of general type.
        /// </summary>
        /// <typeparam name="T">Setting type.</typeparam>
        /// <param name="value">The setting value.</param>
        /// <param name="propertyName">If not specified, CallerMemberName attribute of C# will automatically return the name of the calling setting retrieval property of the respective configuration class.</param>
        public void WriteSetting<T>(T value, [CallerMemberName] string propertyName = null)
        {
            this[ConfigurationHelpers.GetSettingName(this, propertyName)] = value;
        }
    }
}
