/*
 * Configuration element for a serial port connection; each accessor passes its PascalCase name to
 * the base class's ReadSetting and WriteSetting helpers.
 */
using System.Configuration;
using Torbenix.RenmeVia.Utils.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration
{
    public class ComPortSettings : ConfigurationElementBase
    {
        /// <summary>
        /// Marked required, so System.Configuration reports an error when the attribute is missing,
        /// even though a zero default is declared.
        /// </summary>
        [ConfigurationProperty("portNumber", DefaultValue = (ushort)0, IsRequired = true)]
        public ushort PortNumber
        {
            get { return ReadSetting<ushort>("PortNumber"); }
            set { WriteSetting(value, "PortNumber"); }
        }
        
        [ConfigurationProperty("baudRate", DefaultValue = (uint)132000, IsRequired = false)]
        public uint BaudRate
        {
            get { return ReadSetting<uint>("BaudRate"); }
            set { WriteSetting(value, "BaudRate"); }
        }
    }
}
