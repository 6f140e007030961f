/*
 * Describes how a signature pad is reached: the connection mode, USB locking, a periodic
 * connection check interval, an extended controller flag and a nested ComPortSettings element. The
 * server section exposes it through its signaturePadSettings property.
 */
using System.Configuration;
using Torbenix.RenmeVia.Utils.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration
{
    /// <summary>
    /// Names the ways a pad can be connected; the connectionMode attribute defaults to Usb.
    /// </summary>
    public enum SignPadConnectionMode
    {
        Usb,
        ComFix,
        ComAuto
    }

    public class SignaturePadSettings : ConfigurationElementBase
    {
        /// <summary>
        /// Marked required, so System.Configuration reports an error when connectionMode is
        /// missing, even though a Usb default is declared.
        /// </summary>
        [ConfigurationProperty("connectionMode", DefaultValue = SignPadConnectionMode.Usb, IsRequired = true)]
        public SignPadConnectionMode ConnectionMode
        {
            get { return ReadSetting<SignPadConnectionMode>("ConnectionMode"); }
            set { WriteSetting(value, "ConnectionMode"); }
        }

        [ConfigurationProperty("exclusiveUsbLock", DefaultValue = false, IsRequired = false)]
        public bool ExclusiveUsbLock
        {
            get { return ReadSetting<bool>("ExclusiveUsbLock"); }
            set { WriteSetting(value, "ExclusiveUsbLock"); }
        }

        /// <summary>
        /// Zero by default. The value is in seconds and is held as a float, so fractional intervals
        /// can be written.
        /// </summary>
        [ConfigurationProperty("connectionCheckIntervalSeconds", DefaultValue = 0f, IsRequired = false)]
        public float ConnectionCheckIntervalSeconds
        {
            get { return ReadSetting<float>("ConnectionCheckIntervalSeconds"); }
            set { WriteSetting(value, "ConnectionCheckIntervalSeconds"); }
        }

        /// <summary>
        /// Has no setter, so the nested element comes only from the configuration file and cannot
        /// be assigned through this property.
        /// </summary>
        [ConfigurationProperty("comPortSettings", DefaultValue = null, IsRequired = false)]
        public ComPortSettings ComPortSettings
        {
            get { return (ReadSetting<ComPortSettings>("ComPortSettings")); }
        }

        [ConfigurationProperty("extendedPadController", DefaultValue = false, IsRequired = false)]
        public bool ExtendedPadController
        {
            get { return ReadSetting<bool>("ExtendedPadController"); }
            set { WriteSetting(value, "ExtendedPadController"); }
        }
    }
}
