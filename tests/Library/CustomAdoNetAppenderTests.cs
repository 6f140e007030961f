/*
 * Tests the custom log4net ADO.NET appender, which takes its connection string from a named
 * application-configuration section. Configure builds a log4net XML configuration for a chosen
 * section name, loads it into a fresh repository and returns a logger. The first test needs a
 * reachable PostgreSQL database whose connection string sits under "LogDatabase" in the
 * "logDatabases" section. The second test names a missing section and collects the error that
 * log4net reports internally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;
using log4net;
using log4net.Config;
using log4net.Util;
using Npgsql;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class CustomAdoNetAppenderTests
    {
        /// <summary>
        /// The section name is the only variable part; bufferSize 1 sends each event at once, so a
        /// query right after logging sees the row.
        /// </summary>
        private static ILog Configure(string section)
        {
            var xml = new XmlDocument();
            xml.LoadXml($@"<log4net>
  <appender name=""database"" type=""Torbenix.RenmeVia.Utils.CustomLog4net.CustomAdoNetAppender, Torbenix.RenmeVia.Utils"">
    <bufferSize value=""1"" />
    <connectionType value=""Npgsql.NpgsqlConnection, Npgsql"" />
    <connectionStringAppSettingsSection value=""{section}"" />
    <connectionStringName value=""LogDatabase"" />
    <commandText value=""INSERT INTO torbenix_log (level, message) VALUES (@level, @message)"" />
    <parameter><parameterName value=""@level"" /><dbType value=""String"" /><size value=""10"" /><layout type=""log4net.Layout.PatternLayout"" value=""%level"" /></parameter>
    <parameter><parameterName value=""@message"" /><dbType value=""String"" /><size value=""200"" /><layout type=""log4net.Layout.PatternLayout"" value=""%message"" /></parameter>
  </appender>
  <root><level value=""ALL"" /><appender-ref ref=""database"" /></root>
</log4net>");
            // A GUID-named repository per call keeps appenders from different tests apart.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString("N"));
            XmlConfigurator.Configure(repository, xml.DocumentElement);
            return LogManager.GetLogger(repository.Name, "Torbenix.Tests");
        }

        [Fact]
        public void LogEventsAreWrittenToTheDatabaseNamedInTheSection()
        {
            // The section is cast to NameValueCollection, so the test configuration must declare
            // it with a handler that yields that type.
            var settings = (NameValueCollection)ConfigurationManager.GetSection("logDatabases");
            using (var connection = new NpgsqlConnection(settings["LogDatabase"]))
            {
                connection.Open();
                // IF NOT EXISTS lets the test run again on the same database, and the column sizes
                // match the parameter sizes 10 and 200.
                new NpgsqlCommand("CREATE TABLE IF NOT EXISTS torbenix_log (level varchar(10), message varchar(200))", connection).ExecuteNonQuery();
                // The GUID makes the message unique, so the query finds only this run's row.
                string message = "written " + Guid.NewGuid();

                Configure("logDatabases").Warn(message);

                var query = new NpgsqlCommand("SELECT level FROM torbenix_log WHERE message = @message", connection);
                query.Parameters.AddWithValue("message", message);
                // The %level layout writes the level name, here "WARN".
                Assert.Equal("WARN", query.ExecuteScalar());
            }
        }

        [Fact]
        public void MissingSectionThrowsTheAppendersError()
        {
            var errors = new List<Exception>();
            // log4net reports configuration errors through LogLog instead of throwing, so the
            // handler collects the exceptions it carries.
            LogReceivedEventHandler received = (sender, e) => errors.Add(e.LogLog.Exception);
            LogLog.LogReceived += received;
            try
            {
                Configure("noSuchSection");
            }
            finally
            {
                // The handler is removed in finally so it cannot keep collecting during other
                // tests.
                LogLog.LogReceived -= received;
            }
            // The null-conditional is needed because LogLog entries without an exception add null
            // to the list.
            Assert.Contains(errors, e => e?.Message == "Missing 'noSuchSection' in application configuration file!");
        }
    }
}
