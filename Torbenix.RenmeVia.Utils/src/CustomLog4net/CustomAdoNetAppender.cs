using System;
using System.Collections.Specialized;
using System.Configuration;
using log4net.Appender;

namespace Torbenix.RenmeVia.Utils.CustomLog4net
{
    /// <summary>
    /// Custom log4net appender to extend AdoNetAppender with additional settings retrieved from application configuration.
    /// </summary>
    internal class CustomAdoNetAppender : AdoNetAppender
    {
        /// <summary>
        /// Gets/sets the ConnectionStringAppSettingsSection.
        /// </summary>
        public string ConnectionStringAppSettingsSection
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the custom setting for ConnectionStringName.
        /// </summary>
        public new string ConnectionStringName
        {
            get
            {
                return base.ConnectionStringName;
            }
            set
            {
                // ConnectionStringAppSettingsSection must be set before ConnectionStringName, so
                // it has to come first in the appender configuration.
                if (!(ConfigurationManager.GetSection(ConnectionStringAppSettingsSection) is NameValueCollection settingsSection))
                {
                    throw new Exception($"Missing '{ConnectionStringAppSettingsSection}' in application configuration file!");
                }
                base.ConnectionString = settingsSection[value];
                // Clearing the name stops the base appender from looking it up in
                // connectionStrings and keeps the connection string resolved above.
                base.ConnectionStringName = null;
            }
        }
    }
}
