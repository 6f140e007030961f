/*
 * Writes a temporary .config file that declares the torbenix.renmeVia section group with
 * ApplicationSettings as its type, and optionally the webSignatureSocketServer section of a given
 * type. It then opens the file through OpenMappedExeConfiguration and returns the group. The tests
 * cover values read from the XML, defaults for values it leaves out, writing through a property, a
 * section declared with the wrong type, and a section that is declared but absent or not declared
 * at all; in the last cases the defaults (port 3000, device None) still come back.
 */
using System;
using System.Configuration;
using System.IO;
using Torbenix.RenmeVia.Utils.Configuration;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class ConfigurationTests
    {
        private static ApplicationSettings Load(string sectionType, string section)
        {
            // A new GUID name per call keeps each test's file apart from the others.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            // When sectionType is null, no section line is written, so the group declares nothing.
            File.WriteAllText(path, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""torbenix.renmeVia"" type=""{typeof(ApplicationSettings).AssemblyQualifiedName}"">
      {(sectionType == null ? "" : $@"<section name=""webSignatureSocketServer"" type=""{sectionType}"" />")}
    </sectionGroup>
  </configSections>
  <torbenix.renmeVia>{section}</torbenix.renmeVia>
</configuration>");
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            // The returned group is cast to ApplicationSettings, the type declared for it in the
            // XML.
            return (ApplicationSettings)configuration.GetSectionGroup(ApplicationSettings.GROUP_NAME);
        }

        [Fact]
        public void SettingsAreReadAndWrittenByPropertyName()
        {
            var settings = Load(typeof(WebSignatureSocketServerConfiguration).AssemblyQualifiedName,
                @"<webSignatureSocketServer webSocketPort=""3100"" signingDeviceType=""Wintab""><signaturePadSettings connectionMode=""ComFix""><comPortSettings portNumber=""4"" /></signaturePadSettings></webSignatureSocketServer>");
            Assert.True(settings.Validate());
            var server = settings.WebSignatureSocketServer;
            Assert.Equal(3100, server.WebSocketPort);
            Assert.Equal(SigningDeviceType.Wintab, server.SigningDeviceType);
            Assert.Equal(SignPadConnectionMode.ComFix, server.SignaturePadSettings.ConnectionMode);
            Assert.Equal(4, server.SignaturePadSettings.ComPortSettings.PortNumber);
            // The baud rate is not in the XML, so this value comes from the default.
            Assert.Equal(132000u, server.SignaturePadSettings.ComPortSettings.BaudRate);

            // The setter stores the value in the loaded section, and the getter reads it back.
            server.WebSocketPort = 4000;
            Assert.Equal(4000, server.WebSocketPort);
        }

        [Fact]
        public void MistypedSectionGivesFreshDefaults()
        {
            // The section is declared as an AppSettingsSection, yet WebSignatureSocketServer gives
            // default settings instead of failing.
            var settings = Load(typeof(AppSettingsSection).AssemblyQualifiedName, "<webSignatureSocketServer />");
            var server = settings.WebSignatureSocketServer;
            Assert.Equal(3000, server.WebSocketPort);
            Assert.Equal(SigningDeviceType.None, server.SigningDeviceType);
        }

        [Fact]
        public void MissingRequiredSectionFailsValidation()
        {
            // The section is declared but absent from the XML: Validate fails, while the
            // properties still give defaults.
            var settings = Load(typeof(WebSignatureSocketServerConfiguration).AssemblyQualifiedName, "");
            Assert.False(settings.Validate());
            Assert.Equal(3000, settings.WebSignatureSocketServer.WebSocketPort);

            // not even declared in the group
            settings = Load(null, "");
            Assert.False(settings.Validate());
            Assert.Equal(3000, settings.WebSignatureSocketServer.WebSocketPort);
        }
    }
}
