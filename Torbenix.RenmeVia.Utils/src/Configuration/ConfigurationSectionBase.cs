using System.Configuration;
using System.Runtime.CompilerServices;

namespace Torbenix.RenmeVia.Utils.Configuration
{
  /// <summary>
  /// <para>
  /// Base class for all configuration sections allowing to read values defined in the section's element definition using naming conventions.
  /// </para>
  /// </summary>
  public abstract class ConfigurationSectionBase : ConfigurationSection
  {
    #region methods

    /// <summary>
    /// <para>
    /// Reads the configuration setting property with the specified name as the specified type.
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type of the setting.</typeparam>
    /// <param name="propertyName">
    /// <para>
    /// The (casesensitive) name of the property handling the configuration setting.
    /// </para>
    /// <para>
    /// Instead of specifying this explicitly, it is a good repractice to omit this parameter and use the 
    /// associated <see cref="CallerMemberNameAttribute"/> instead. This allows using the refactor support of your IDE
    /// to safely change the defined property name and all usages automatically.
    /// </para>
    /// </param>
    /// <returns>
    /// <para>
    /// The read value.
    /// </para>
    /// </returns>
    public T ReadSetting<T>([CallerMemberName]string propertyName = null)
    {
      // The lambda defers the indexer access, so a failure in name lookup or reading happens
      // inside ReadSetting's try and becomes default(T).
      return ConfigurationHelpers.ReadSetting<T>(() => this[ConfigurationHelpers.GetSettingName(this, propertyName)], propertyName);
    }


    /// <summary>
    /// <para>
    /// Writes the passed value to the configuration setting property with the specified name.
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type of the passed <paramref name="value"/>.</typeparam>
    /// <param name="value">The value to write to the configuration file.</param>
    /// <param name="propertyName">
    /// <para>
    /// The (casesensitive) name of the property handling the configuration setting.
    /// </para>
    /// <para>
    /// Instead of specifying this explicitly, it is a good repractice to omit this parameter and use the 
    /// associated <see cref="CallerMemberNameAttribute"/> instead. This allows using the refactor support of your IDE
    /// to safely change the defined property name and all usages automatically.
    /// </para>
    /// </param>
    public void WriteSetting<T>(T value, [CallerMemberName]string propertyName = null)
    {
      // use property's name as defined per ConfigurationProperyAttribute instead of "propertyName"!
      this[ConfigurationHelpers.GetSettingName(this, propertyName)] = value;
    }


    #endregion
  }
}
