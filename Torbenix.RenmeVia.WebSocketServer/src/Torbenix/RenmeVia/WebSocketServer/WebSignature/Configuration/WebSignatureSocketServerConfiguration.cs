/*
 * Top-level configuration section for the signature web socket server. It holds the listening port
 * and whether the socket is secure, the signing device type, nested signature pad and PDF signing
 * elements, and the client liveness timing. Each property passes its PascalCase name to the base
 * class's ReadSetting and WriteSetting helpers. Every attribute is optional and falls back to its
 * declared default when missing. The nested elements expose only getters, so they are filled from
 * the file.
 */
using System.Configuration;

using Common.Logging;

using Torbenix.RenmeVia.Utils.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration
{
    /// <summary>
    /// Selects the kind of signing device in use; None is the section's default.
    /// </summary>
    public enum SigningDeviceType
    {
        None,
        SignatureDisplay,
        SignaturePad,
        Touchpad,
        NativeOverlay,
        LocalCertificate,
        Dynamic,
        Wintab,
    }

    public class WebSignatureSocketServerConfiguration : ConfigurationSectionBase
    {
        /// <summary>
        /// Class-wide logger obtained from Common.Logging and keyed to this type.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger<WebSignatureSocketServerConfiguration>();

        /// <summary>
        /// Defaults to 3000 when the attribute is omitted. Because the type is ushort, the value is
        /// limited to the range 0 to 65535.
        /// </summary>
        [ConfigurationProperty("webSocketPort", DefaultValue = (ushort)3000, IsRequired = false)]
        public ushort WebSocketPort
        {
            get { return ReadSetting<ushort>("WebSocketPort"); }
            set { WriteSetting(value, "WebSocketPort"); }
        }

        [ConfigurationProperty("webSocketSecure", DefaultValue = false, IsRequired = false)]
        public bool WebSocketSecure
        {
            get { return ReadSetting<bool>("WebSocketSecure"); }
            set { WriteSetting(value, "WebSocketSecure"); }
        }

        [ConfigurationProperty("signingDeviceType", DefaultValue = SigningDeviceType.None, IsRequired = false)]
        public SigningDeviceType SigningDeviceType
        {
            get { return ReadSetting<SigningDeviceType>("SigningDeviceType"); }
            set { WriteSetting(value, "SigningDeviceType"); }
        }

        [ConfigurationProperty("signaturePadSettings", DefaultValue = null, IsRequired = false)]
        public SignaturePadSettings SignaturePadSettings
        {
            get { return (ReadSetting<SignaturePadSettings>("SignaturePadSettings")); }
        }

        [ConfigurationProperty("pdfSigningSettings", DefaultValue = null, IsRequired = false)]
        public PdfSigningSettings PdfSigningSettings
        {
            get { return (ReadSetting<PdfSigningSettings>("PdfSigningSettings")); }
        }

        /// <summary>
        /// Both liveness values default to zero seconds. They are floats, so fractional seconds are
        /// accepted.
        /// </summary>
        [ConfigurationProperty("clientAliveCheckIntervalSeconds", DefaultValue = 0f, IsRequired = false)]
        public float ClientAliveCheckIntervalSeconds
        {
            get { return ReadSetting<float>("ClientAliveCheckIntervalSeconds"); }
            set { WriteSetting(value, "ClientAliveCheckIntervalSeconds"); }
        }

        [ConfigurationProperty("clientAliveTimeoutSeconds", DefaultValue = 0f, IsRequired = false)]
        public float ClientAliveTimeoutSeconds
        {
            get { return ReadSetting<float>("ClientAliveTimeoutSeconds"); }
            set { WriteSetting(value, "ClientAliveTimeoutSeconds"); }
        }
    }
}
