using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using Common.Logging;

namespace Torbenix.RenmeVia.Utils.Configuration
{
  /// <summary>
  /// <para>
  /// Provides helper methods for accessing and validating configuration.
  /// </para>
  /// </summary>
  public static class ConfigurationHelpers
  {
    #region fields

    /// <summary>
    /// <para>
    /// The static logger instance.
    /// </para>
    /// </summary>
    private static readonly ILog LOGGER = LogManager.GetLogger(typeof(ConfigurationHelpers));

    #endregion

    #region methods

    /// <summary>
    /// Returns the section with the specified name from the defined section group and, if not defined or the exact type doesn't match the specified generic type,
    /// a new instance of the specified type.
    /// </summary>
    /// <typeparam name="T">The type of the section.</typeparam>
    /// <param name="group">The section group to retrieve the section from.</param>
    /// <param name="sectionPropertyName">
    /// <para>
    /// The (case sensitive) name of the section property to read.
    /// </para>
    /// <para>
    /// Instead of specifying this explicitly, it is a good repractice to omit this parameter and use the 
    /// associated <see cref="CallerMemberNameAttribute"/> instead. This allows using the refactor support of your IDE
    /// to change all usages in case you need to change the name of the property.
    /// </para>
    /// </param>
    /// <returns>The read (or newly created in case of an error) section.</returns>
    public static T GetSection<T>(this ConfigurationSectionGroup group, [CallerMemberName]string sectionPropertyName = null) where T : ConfigurationSection, new()
    {
      try
      {
        // Every step below runs inside the try, so a missing property, a missing attribute or a
        // failed conversion all end in the catch and yield a fresh default section.
        LOGGER.Debug($@"Trying to read configuration section ""{sectionPropertyName}"" from ""{group.Name}"" as {typeof(T)}...");
        // Reflection looks up the property on the group's runtime type by its exact,
        // case-sensitive name; a null name or no match gives null, and the next line then throws.
        var sectionProperty = group.GetType().GetProperty(sectionPropertyName);
        var sectionPropertyAttribute = sectionProperty.GetCustomAttribute<ConfigurationPropertyAttribute>();
        LOGGER.Debug(@"    Section has element name """ + sectionPropertyAttribute.Name + @""".");
        // The section is looked up by the element name from the attribute, not by the property
        // name, so the two may differ. If the stored section does not match T, the conversion
        // throws and the catch supplies new T(); a section the group does not declare gives new T() too.
        var section = (T)Convert.ChangeType(group.Sections[sectionPropertyAttribute.Name], typeof(T)) ?? new T();
        LOGGER.Debug("    => OK.");
        return section;
      }
      catch (Exception ex)
      {
        // Do not rethrow! Block configuration errors from crashing program execution!!
        // The exception goes into the text: a logger that reads all its properties fails on Mono's ConfigurationErrorsException.Errors.
        LOGGER.Error($@"Exception when trying to read configuration section ""{sectionPropertyName}"" from {group.Name} as {typeof(T)}: {ex}");
        // A new T() carries only the defaults declared on its configuration properties, so callers
        // never receive null from this method.
        return new T();
      }
    }


    /// <summary>
    /// <para>
    /// Reads the current application's configuration setting with the specified name as the specified type using the specified read method
    /// returning the generic type's default value in case of failure (e.g. setting missing or no conversion possible).
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type of the setting.</typeparam>
    /// <param name="readMethod">
    /// <para>
    /// The method implementation to use to read the configuration setting. The method must return either a string
    /// or an element derived from <see cref="ConfigurationElement"/>.
    /// </para>
    /// </param>
    /// <param name="propertyName">
    /// <para>
    /// The (casesensitive) name of the property handling the configuration setting.
    /// </para>
    /// <para>
    /// Instead of specifying this explicitly, it is a good repractice to omit this parameter and use the 
    /// associated <see cref="System.Runtime.CompilerServices.CallerMemberNameAttribute"/> instead. This allows using the refactor support of your IDE
    /// to change the defined property name and all usages automatically and safely.
    /// </para>
    /// </param>
    /// <returns>
    /// <para>
    /// The read value.
    /// </para>
    /// </returns>
    public static T ReadSetting<T>(Func<object> readMethod, string propertyName)
    {
      try
      {
        LOGGER.Debug($@"Accessing configuration property ""{propertyName}"" as {typeof(T)}...");
        // The cast throws when the read value is not a T, for example a string read as an int; the
        // catch then returns default(T) rather than converting.
        var value = (T)readMethod();

        // Configuration elements are not printed, since their ToString gives little useful text;
        // only simple values are written to the log.
        if (typeof(ConfigurationElement).IsAssignableFrom(typeof(T)))
        {
          LOGGER.Debug("    => OK.");
        }
        else
        {
          LOGGER.Debug($@"    => OK. Value is ""{value}"".");
        }

        return value;
      }
      catch (Exception ex)
      {
        // Do not rethrow! Block configuration errors from crashing program execution!!
        LOGGER.Warn($@"Exception when trying to access value of configuration property ""{propertyName}"" as {typeof(T)}! Using type default value ""{default(T)}"". {ex}");
        // For reference types this is null and for value types it is zero or false, so callers
        // cannot tell a missing setting from one that holds the default.
        return default(T);
      }
    }


    /// <summary>
    /// <para>Returns the name of the element defed as property for the specified property using the <see cref="ConfigurationPropertyAttribute"/>.</para>
    /// <para>Abstracting the actual name defined in the attribute allows later changing it only in once place; by renaming the actual property.</para>
    /// </summary>
    /// <param name="element">The element to access the specified property on.</param>
    /// <param name="propertyName">
    /// <para>
    /// The name of the property providing the configuration artefact (element or element attribte).
    /// </para>
    /// <para>
    /// You can use the <see cref="CallerMemberNameAttribute"/> instead to reduce redundancy (or to have compile time validation of the 
    /// passed value to safely support refactoring: rename a property and all usages will be renamed automatically).
    /// </para>
    /// </param>
    /// <returns>The name of the element defed as property de the <see cref="ConfigurationPropertyAttribute"/>.</returns>
    public static string GetSettingName(ConfigurationElement element, string propertyName)
    {
      var pi = element.GetType().GetProperty(propertyName);
      // A property name with no matching property gives an empty setting name. The warning text
      // speaks of a missing attribute, but this branch is reached only when the property itself is
      // absent.
      if (pi == null)
      {
        LOGGER.Warn($@"Property ""{propertyName}"" has no {typeof(ConfigurationPropertyAttribute)}.");
        return string.Empty;
      }

      // When the property exists but has no ConfigurationPropertyAttribute, this is null and the
      // next line throws; callers in ReadSetting catch that, but WriteSetting does not.
      var elementPropertyAttribute = pi.GetCustomAttribute<ConfigurationPropertyAttribute>();
      LOGGER.Debug(@"    Property """ + propertyName + @""" has configuration element name """ + elementPropertyAttribute.Name + @""".");
      return elementPropertyAttribute.Name;
    }


    /// <summary>
    /// <para>Validates the specified application settings by checking all declared configuration sections
    /// and, recursively, their configuration elements.</para>
    /// </summary>
    /// <param name="applicationSettings">The validated application settings.</param>
    /// <returns><c>true</c> in case the application settings are valid, <c>false</c> otherwise.</returns>
    public static bool Validate(this ConfigurationSectionGroup applicationSettings)
    {
      LOGGER.Info("Validating application settings...");

      if (applicationSettings == null)
      {
        LOGGER.Error("Application settings missing completely! Configuration validation failed!");
        return false;
      }

      var result = true;

      // validation configuration elements and objects

      var sectionPropertyInfos = applicationSettings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

      // Only public instance properties declared on the group's own type are checked; inherited
      // ones are skipped.
      foreach (var sectionPropertyInfo in sectionPropertyInfos)
      {
        LOGGER.Debug($@"    Checking configuration section ""{sectionPropertyInfo.Name}""...");

        var sectionPropertyAttribute = sectionPropertyInfo.GetCustomAttribute<ConfigurationPropertyAttribute>();
        if (sectionPropertyAttribute == null)
        {
          LOGGER.Debug("        Property has no configuration property attribute. Skipping it.");
          continue;
        }
        LOGGER.Debug(@"        Section has element name """ + sectionPropertyAttribute.Name + @""".");

        // get value
        try
        {
          var element = applicationSettings.Sections[sectionPropertyAttribute.Name];
          // A section that is declared but absent from the file still comes back as an object, so
          // IsPresent is needed to tell the two apart.
          if (element == null || !element.ElementInformation.IsPresent)
          {
            if (sectionPropertyAttribute.IsRequired)
            {
              LOGGER.Error(@"Required configuration section """ + sectionPropertyAttribute.Name + @""" is missing! Application configuration is invalid!");
              result = false;
              // The loop stops at the first missing required section, so later sections are
              // neither checked nor logged.
              break;
            }

            LOGGER.Info(@"    No configuration section """ + sectionPropertyAttribute.Name + @""" defined. Will use default values.");
            continue;
          }

          // Eight spaces of indentation line up nested log messages under the section's entry.
          if (!ValidateElement(element, 8))
          {
            LOGGER.Error(@"Elements validation failed! Configuration section """ + sectionPropertyAttribute.Name + @""" is invalid!");
            result = false;
            break;
          }

          LOGGER.Info(@"    Configuration section """ + sectionPropertyAttribute.Name + @""" is valid.");
        }
        catch (Exception ex)
        {
          // Do not rethrow! Block configuration errors from crashing program execution!!
          LOGGER.Error(@"Exception when trying to read configuration section """ + sectionPropertyAttribute.Name + @"""! Section is not valid: " + ex);
          // An exception marks the result invalid but, unlike the branches above, does not stop
          // the loop, so the remaining sections are still checked.
          result = false;
        }
      }

      LOGGER.Info("Application settings validation " + (result ? "successfully passed." : "failed!"));
      return result;
    }


    /// <summary>
    /// <para>Recursively validates the children of the specified configuration element.</para>
    /// </summary>
    /// <param name="element">The element to validate.</param>
    /// <param name="logMessageIndentation">
    /// <para>
    /// The indentation for logging messages.
    /// </para>
    /// </param>
    /// <returns>
    /// <para><c>true</c> in case the specified <paramref name="element"/> is valid, <c>false</c> otherwise.</para>
    /// <para>
    /// The method looks for simple elements only. That is, an element counts as valid, when:
    /// </para>
    /// <para>
    /// - All its Child-Properties pass this validation (read: recursively calls itself to validate every searched element's properties).
    /// </para>
    /// <para>- Or the property is optional (ConfigurationPropertyAttribute.IsRequired == false) and missing.</para>
    /// <para>- Or the property is a simple value (basically string or int32, think of it as a configuration element attribte) and is present.</para>
    /// <para>
    /// The method does not and cannot look for simple attributes directly.
    /// </para>
    /// </returns>
    private static bool ValidateElement(ConfigurationElement element, int logMessageIndentation)
    {
      LOGGER.Debug($@"{new string(' ', logMessageIndentation)}Validating element children...");
      var result = true;
      foreach (PropertyInformation pi in element.ElementInformation.Properties)
      {
        LOGGER.Debug($@"{new string(' ', logMessageIndentation + 4)}Checking configuration element ""{pi.Name}""...");
        // Simple values such as strings or numbers are always accepted here; they are not checked
        // for presence.
        if (!(pi.Value is ConfigurationElement subElement))
        {
          LOGGER.Debug($@"{new string(' ', logMessageIndentation + 8)}Element has simple value ""{pi.Value}"" => OK.");
          continue;
        }

        if (!subElement.ElementInformation.IsPresent)
        {
          if (pi.IsRequired)
          {
            LOGGER.Error(@"Required configuration element """ + pi.Name + @""" is not defined! Application configuration is invalid!");
            // The loop goes on after a failure so that every missing required element is logged in
            // one pass.
            result = false;
          }
          else
          {
            LOGGER.Debug($@"{new string(' ', logMessageIndentation + 8)}Element is missing but not required => OK.");
          }

          continue;
        }

        // recursively check element
        result &= ValidateElement(subElement, logMessageIndentation + 8);
      }
      return result;
    }


    #endregion
  }
}
