/*
 * Runs the signing server. The constructor builds the signing device controller the configuration
 * names, fetches a TLS certificate if the socket is to be secure, and opens a SocketController on
 * the loopback address with this object as its message handler. Commands arriving on the socket
 * reach the internal methods below, and each passes to the inherited HandleSocketCommand the
 * handler delegate a hosting application assigned. InstantiateSigningDeviceController can also be
 * called later to swap the device, and Dispose releases the device before the socket.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Common.Logging;

using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature
{
    /// <summary>
    /// The WebSocket signing server: owns the socket and the signing device controller, and answers
    /// the core commands through the handlers a hosting application registers.
    /// </summary>
    public class WebSignatureSocketServer : SocketMessageHandler, IDisposable
    {
        private static readonly ILog LOGGER = LogManager.GetLogger<WebSignatureSocketServer>();

        public WebSignatureSocketServerConfiguration Configuration { get; }

        internal SocketController WebSocket { get; private set; }

        internal ISigningDeviceController SigningDevice { get; private set; }

        public QueryCommandHandler GetPdfjsBaseDirectoryHandler { get; set; }

        public QueryCommandHandler GetDocumentHandler { get; set; }

        public QueryCommandHandler GetConfigurationHandler { get; set; }

        public QueryCommandHandlerWithArguments GetSigningDisplayLayoutHandler { get; set; }

        public SimpleCommandHandler ToggleSecondScreenHandler { get; set; }

        public SimpleCommandHandler ResetAllSignaturesHandler { get; set; }

        public SaveCommandHandler PrintDocumentHandler { get; set; }

        public SaveCommandHandler SaveFieldsDataHandler { get; set; }

        public SaveCommandHandler FinalizeDocumentHandler { get; set; }

        public SaveCommandHandler QuitApplicationHandler { get; set; }

        public WebSignatureSocketServer(WebSignatureSocketServerConfiguration configuration)
        {
            // Configuration is assigned first because the device setup reads its
            // SignaturePadSettings and the socket needs its port.
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            InstantiateSigningDeviceController(Configuration.SigningDeviceType);
            // A certificate that cannot be found also yields null, the same value passed for an
            // insecure socket.
            X509Certificate2 certificate = Configuration.WebSocketSecure ? FindServerCertificate("localhost") : null;
            // Binding to IPAddress.Loopback accepts only connections from the local machine.
            WebSocket = new SocketController(IPAddress.Loopback, Configuration.WebSocketPort, this, certificate);
        }

        /// <summary>
        /// Replaces the current signing device controller by one for the specified type; None (and
        /// Dynamic, which waits for CONNECT) leaves no device.
        /// </summary>
        internal void InstantiateSigningDeviceController(SigningDeviceType type)
        {
            // The old controller is disposed and the property cleared first. As a result, None,
            // Dynamic, an unsupported type or a throwing constructor leave no controller rather
            // than a disposed one.
            SigningDevice?.Dispose();
            SigningDevice = null;
            LOGGER.Info($"Instantiating signing device controller for {type}...");
            switch (type)
            {
                case SigningDeviceType.None:
                case SigningDeviceType.Dynamic:
                    LOGGER.Info("No signing device controller used.");
                    break;
                case SigningDeviceType.Wintab:
                    SigningDevice = new WintabController(this);
                    break;
                case SigningDeviceType.SignaturePad:
                    // The ExtendedPadController setting chooses between the extended and the plain
                    // Wacom STU controller.
                    SigningDevice = Configuration.SignaturePadSettings.ExtendedPadController
                        ? new ExtendedWacomStuController(this)
                        : new WacomStuController(this);
                    break;
                default:
                    // An unknown type is only logged: no exception is thrown and no device is set.
                    LOGGER.Error($"Signing device type {type} is not supported!");
                    break;
            }
        }

        private static X509Certificate2 FindServerCertificate(string host)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Looks for the subject "CN=localhost" in the current user's personal store, which
                // is opened read-only. With validOnly false, certificates that fail validation are
                // returned too, and of several matches the first is taken.
                var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + host, false);
                if (found.Count > 0)
                    return found[0];
            }
            LOGGER.Error($"No certificate with subject \"CN={host}\" found in the current user's personal store! Secure web socket not available!");
            return null;
        }

        /// <summary>
        /// Each forwarder hands its handler to the inherited HandleSocketCommand, together with the
        /// client's data string unchanged for the commands that carry data.
        /// </summary>
        internal CommandResponse GetPdfjsBaseDirectory() => HandleSocketCommand(GetPdfjsBaseDirectoryHandler);

        internal CommandResponse GetDocument() => HandleSocketCommand(GetDocumentHandler);

        internal CommandResponse GetConfiguration() => HandleSocketCommand(GetConfigurationHandler);

        internal CommandResponse GetSigningDisplayLayout(string strData) => HandleSocketCommand(GetSigningDisplayLayoutHandler, strData);

        internal CommandResponse ToggleSecondScreen() => HandleSocketCommand(ToggleSecondScreenHandler);

        internal CommandResponse ResetAllSignatures() => HandleSocketCommand(ResetAllSignaturesHandler);

        internal CommandResponse PrintDocument(string strData) => HandleSocketCommand(PrintDocumentHandler, strData);

        internal CommandResponse SaveFieldsData(string strData) => HandleSocketCommand(SaveFieldsDataHandler, strData);

        internal CommandResponse FinalizeDocument(string strData) => HandleSocketCommand(FinalizeDocumentHandler, strData);

        internal CommandResponse QuitApplication(string strData) => HandleSocketCommand(QuitApplicationHandler, strData);

        public void Dispose()
        {
            // Both members are cleared after disposal, so calling Dispose again does nothing more.
            SigningDevice?.Dispose();
            SigningDevice = null;
            WebSocket?.Dispose();
            WebSocket = null;
        }
    }
}
