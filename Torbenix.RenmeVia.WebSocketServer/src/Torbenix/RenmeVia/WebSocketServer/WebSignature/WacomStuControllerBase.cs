using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using Common.Logging;
using Newtonsoft.Json;
using Torbenix.RenmeVia.Utils.General;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;
using Timer = System.Timers.Timer;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature
{
    namespace SigningDevices
    {
        /// <summary>
        ///     Base class for controlling Wacom signature tablets of the STU series with the official Wacom STU SDK v.2.
        /// </summary>
        internal partial class WacomStuController : ISigningDeviceController, IDisposable
        {
            #region Constructors and destructor

            /// <summary>
            ///     Sets up a new Wacom STU controller object.
            /// </summary>
            /// <param name="server">
            ///     Web socket server.
            /// </param>
            /// <exception cref="ArgumentNullException">
            ///     Thrown if given web signature object is <c>null</c>.
            /// </exception>
            public WacomStuController(WebSignatureSocketServer server)
            {
                // The server reference is mandatory because every outgoing message and all timer
                // and pad settings are read through it. The constructor only creates and wires the
                // timers; none of them is started here.
                _server = server ?? throw new ArgumentNullException(nameof(server));
                // Both bases keep a {0} placeholder that ShowImageOnSignPad(string, string) later
                // fills with "_" plus the pad's model name, or with nothing when no pad
                // information is known, so a model M resolves to Images\IdleImageM-style names
                // such as IdleImage_M.bmp.
                _strIdleImageFileNameBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images\\IdleImage{0}.bmp");
                _strDisconnectedImageFileNameBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images\\DisconnectedImage{0}.bmp");

                // Set up timer for client alive check if requested in configuration settings:
                if (_server.Configuration.ClientAliveCheckIntervalSeconds > 0)
                {
                    LOGGER.Info(string.Format("Client alive check activated and interval set to {0} seconds.", _server.Configuration.ClientAliveCheckIntervalSeconds));
                    // The configured seconds become the millisecond interval the timer expects,
                    // for example 30 seconds gives 30000 ms. AutoReset keeps the check repeating
                    // until Disconnect stops it.
                    _clientAliveCheckTimer = new Timer(_server.Configuration.ClientAliveCheckIntervalSeconds * 1000.0f);
                    _clientAliveCheckTimer.Elapsed += OnCheckClientAlive;
                    _clientAliveCheckTimer.AutoReset = true;

                    // Do not forget to set up timeout time as well:
                    if (_server.Configuration.ClientAliveTimeoutSeconds > 0)
                    {
                        LOGGER.Info(string.Format("Client alive check response timeout set to {0} seconds.", _server.Configuration.ClientAliveTimeoutSeconds));
                        // This reply timer is one-shot: OnCheckClientAlive starts it after each
                        // successful heartbeat send and HandleClientIsAlive stops it, so it only
                        // elapses when no reply arrives within the timeout and then
                        // OnClientAliveTimeout tears down the session.
                        _clientAliveResponseTimer = new Timer(_server.Configuration.ClientAliveTimeoutSeconds * 1000.0f);
                        _clientAliveResponseTimer.Elapsed += OnClientAliveTimeout;
                        _clientAliveResponseTimer.AutoReset = false;
                    }
                    else
                    {
                        // In this branch the heartbeat is still sent, but with no reply timer
                        // HandleClientIsAlive just logs and returns and nothing ever reacts to a
                        // silent client.
                        LOGGER.Warn("No timeout configured for active client alive check! Server will never detect a missing client!");
                    }
                }
                else
                {
                    LOGGER.Info(string.Format("No client alive check activated (check interval configured as {0} seconds).", _server.Configuration.ClientAliveCheckIntervalSeconds));
                }

                // Set up timer for sign pad connection check, if requested in configuration settings:
                if (_server.Configuration.SignaturePadSettings.ConnectionCheckIntervalSeconds > 0)
                {
                    LOGGER.Info(string.Format("Sign pad connection check activated and interval set to {0} seconds.", _server.Configuration.SignaturePadSettings.ConnectionCheckIntervalSeconds));
                    // The pad probe repeats every interval and calls IsSignPadAvailable;
                    // OnCheckSignPadConnected stops it after the first failed probe, so a lost pad
                    // is reported once.
                    _signPadConnectionCheckTimer = new Timer(_server.Configuration.SignaturePadSettings.ConnectionCheckIntervalSeconds * 1000.0f);
                    _signPadConnectionCheckTimer.Elapsed += OnCheckSignPadConnected;
                    _signPadConnectionCheckTimer.AutoReset = true;
                }
                else
                {
                    LOGGER.Info(string.Format("No sign pad connection check activated (check interval configured as {0} seconds).", _server.Configuration.SignaturePadSettings.ConnectionCheckIntervalSeconds));
                }

                // Puts every pad-related field into its "no pad connected" state; a pad only
                // becomes usable after a later connect request fills these fields in.
                InitializeController();
            }

            /// <summary>
            ///     Frees up resources of this controller and the sign pad when signing web socket server exits.
            /// </summary>
            public void Dispose()
            {
                // Order matters: the unexpected-disconnection flag must be set before Disconnect
                // so it shows the "disconnected" image, and the pad must be released before the
                // timers are disposed because Disconnect still stops them.
                LOGGER.Debug("Disposing of WacomStuController...");
                if (SignPad != null && SignPad.isConnected())
                {
                    _bUnexpectedDisconnection = true;
                    // Passing false for the idle image just clears the screen, since Disconnect
                    // immediately draws its own image afterwards.
                    StopSigning(false, false);
                    Disconnect();
                }
                else
                {
                    LOGGER.Debug("    No sign pad connected anyway.");
                }

                // Each timer field is null when its interval was configured as zero or less, hence
                // the separate null checks.
                if (_clientAliveCheckTimer != null)
                {
                    _clientAliveCheckTimer.Dispose();
                }

                if (_clientAliveResponseTimer != null)
                {
                    _clientAliveResponseTimer.Dispose();
                }

                if (_signPadConnectionCheckTimer != null)
                {
                    _signPadConnectionCheckTimer.Dispose();
                }

                LOGGER.Debug("WacomStuController cleanup finished.");
            }

            /// <summary>
            ///     Initializes this controller and sets or resets all internal state variables to their initial values.
            /// </summary>
            private void InitializeController()
            {
                // Called from the constructor and at the end of every successful Disconnect, so
                // after a disconnect the stored document, pad objects, USB device and current pad
                // image are all gone and must be supplied again.
                CurrentDocument = null;
                SignPad = null;
                SignPadCapability = null;
                SignPadInfo = null;
                _usbDevice = null;
                _displayPoints = new SizeF(0.0f, 0.0f);
                _currentSignPadImageBinary = null;
                _currentSignPadImageSize = null;
            }

            #endregion

            #region Implementation of daughter class methods

            protected CommandResponse Disconnect()
            {
                // Explicit interface members cannot be called by name on this, so the cast routes
                // derived-class and internal callers such as Dispose and OnClientAliveTimeout to
                // the single interface implementation below.
                return ((ISigningDeviceController)this).Disconnect();
            }

            #endregion

            #region Implementation of ISigningDeviceController

            CommandResponse ISigningDeviceController.Connect()
            {
                // Connection handling lives in HandleConnectRequest; this explicit member only
                // forwards to it.
                return HandleConnectRequest();
            }

            CommandResponse ISigningDeviceController.Disconnect()
            {
                // Sequence is: verify the pad still answers, draw the farewell image while the
                // link is still open, close the link, stop the timers, notify the client, then
                // reset all state. A failed availability check returns early without stopping any
                // timer.
                LOGGER.Debug("Disconnect method called.");

                // First check if a sign pad is already connected:
                if (!IsSignPadAvailable("Disconnect"))
                {
                    return new CommandResponse(false, "No sign pad connected!");
                }

                try
                {
                    LOGGER.Debug("A sign pad is currently connected. Disconnecting it as requested.");
                    // The image must be written before SignPad.disconnect because nothing can be
                    // sent to the pad afterwards. _bUnexpectedDisconnection is true only after
                    // Dispose or a client timeout during active signing.
                    if (_bUnexpectedDisconnection)
                    {
                        ShowDisconnectedImageOnSignPad();
                    }
                    else
                    {
                        ShowIdleImageOnSignPad();
                    }

                    SignPad.disconnect();

                    // Stop timer for sign pad connection check if we have one:
                    if (_signPadConnectionCheckTimer != null)
                    {
                        // The connection-lost notice is tied to having a connection check timer,
                        // so with the probe disabled the client receives no TabletConnectionLost
                        // message from here.
                        LOGGER.Debug("Stopping sign pad connection check timer.");
                        _signPadConnectionCheckTimer.Stop();


                        // Inform client about the lost connection unless suppressed:
                        if (!_bSuppressConnectionLostMessage)
                        {
                            _server.WebSocket.SendMessage(new SocketMessage(MessageType.TabletConnectionLost, "", ""));
                        }

                    }

                    // Stop timer for client alive check if we have one:
                    if (_clientAliveCheckTimer != null)
                    {
                        LOGGER.Debug("Stopping client alive check timer.");
                        _clientAliveCheckTimer.Stop();
                    }

                    // Stop timer for client alive response check if we have one:
                    if (_clientAliveResponseTimer != null)
                    {
                        LOGGER.Debug("Also stopping client alive response timer.");
                        _clientAliveResponseTimer.Stop();
                    }

                    // Clearing the state also drops the stored document and _usbDevice, so the
                    // next StartSigning needs a new PutDocument and a new connection.
                    InitializeController();

                    return new CommandResponse(true, "Sign pad successfully disconnected.");
                }
                catch (Exception e)
                {
                    // Any SDK exception, including one from drawing the image, lands here before
                    // InitializeController runs, so the state is left as it was.
                    LOGGER.Error("Exception in Disconnect method!", e);
                    return new CommandResponse(false, "ERROR DISCONNECTING: " + e.Message);
                }
                finally
                {
                    LOGGER.Debug("Leaving Disconnect method.");
                }
            }

            CommandResponse ISigningDeviceController.PutDocument(byte[] document)
            {
                return HandleReceivedDocument(document);
            }

            protected virtual CommandResponse HandleReceivedDocument(byte[] document)
            {
                // The array is kept as passed, not copied. A null argument is a valid way to
                // remove a previously stored document and still answers with success.
                CurrentDocument = document;
                if (CurrentDocument == null)
                {
                    LOGGER.Debug(string.Format("{0} called with null document! Document removed in SignPadController.", nameof(ISigningDeviceController.PutDocument)));
                    return new CommandResponse(true, "No document provided! Possibly stored document removed.");
                }

                LOGGER.Debug(string.Format("{0} called with document of {1} bytes length. Document stored in SignPadController.", nameof(ISigningDeviceController.PutDocument), document.Length));
                return new CommandResponse(true, string.Format("Document stored. Length is {0} bytes.", document.Length));
            }

            CommandResponse ISigningDeviceController.StartSigning(string strCommandData)
            {
                return HandleStartSigningCommand(strCommandData);
            }

            protected virtual CommandResponse HandleStartSigningCommand(string strCommandData)
            {
                // Validation happens in stages, each returning a failed CommandResponse: pad
                // availability, non-empty command text, JSON parsing, a non-null result, and then
                // a usable pad image. Only when the image is on the pad are inking and pen data
                // forwarding switched on.
                LOGGER.Debug("StartSigning method called with command data \"" + strCommandData + "\".");

                // First of all check if a sign pad is already connected:
                if (!IsSignPadAvailable(nameof(ISigningDeviceController.StartSigning)))
                {
                    return new CommandResponse(false, "No sign pad connected!");
                }

                // Make sure we have valid signing data:
                StartSigningData data = null;
                try
                {
                    // Checked before deserializing so an empty string produces a clear error
                    // instead of a parse result.
                    if (string.IsNullOrEmpty(strCommandData))
                    {
                        string strError = "Calling StartSigning method without any command data! Signing is not possible!";
                        LOGGER.Error(strError);
                        return new CommandResponse(false, strError);
                    }

                    // Json.NET returns null for the JSON literal null rather than throwing, which
                    // is why the null check follows in the next block.
                    data = JsonConvert.DeserializeObject<StartSigningData>(strCommandData);
                    LOGGER.Debug("Command data successfully deserialized.");
                }
                catch (Exception e)
                {
                    string strDataTypeName = typeof(StartSigningData).AssemblyQualifiedName;
                    LOGGER.Error("Exception when interpreting received data \"" + strCommandData
                                                               + "\" of start signing command as JSON representation of " + strDataTypeName + "! Command ignored.", e);
                    return new CommandResponse(false, "Invalid command data format! Command data must be a valid JSON representation of " + strDataTypeName + "!");
                }

                try
                {
                    // Reaching here with null means the text parsed but described no object, for
                    // example the literal null.
                    if (data == null)
                    {
                        LOGGER.Error("No document detail image coordinates specified by web signature! Signing is not possible.");
                        return new CommandResponse(false, "No document detail image coordinates specified by web signature! Signing is not possible.");
                    }

                    LOGGER.Debug("Sign pad and signing data are available. Determining the sign pad image to display...");
                    // The previous pad image is discarded first so a failure below never leaves
                    // UndoSignature redrawing an image from an earlier signing.
                    _currentSignPadImageBinary = null;
                    _currentSignPadImageSize = null;

                    // If a display image is specified in the command data, use it, otherwise create a sign pad image from the document details using signature field:
                    if (!string.IsNullOrEmpty(data.DisplayImage))
                    {
                        LOGGER.Debug("Display image found in StartSigning data. Deserializing it...");
                        try
                        {
                            // A supplied display image wins over rendering from the document; its
                            // size stays null, so ShowImageOnSignPad scales it to fit the whole
                            // screen.
                            _currentSignPadImageBinary = Convert.FromBase64String(data.DisplayImage);
                            LOGGER.Debug("Display image successfully deserialized.");
                        }
                        catch (Exception e)
                        {
                            LOGGER.Error("Exception when parsing the following display image from base64 encoding: " + data.DisplayImage, e);
                            return new CommandResponse(false, "Invalid display image encoding!");
                        }
                    }
                    else
                    {
                        LOGGER.Debug("No display image specified in start signing data. Creating sign pad image from document detail...");
                        // Passing false draws a black signature field border. The out size makes
                        // ShowImageOnSignPad clip rather than fit, keeping the detail at its
                        // rendered pixel scale.
                        _currentSignPadImageBinary = CreateCroppedDocumentImage(data, false, out _currentSignPadImageSize);
                        if (_currentSignPadImageBinary == null)
                        {
                            LOGGER.Error("Could not create document detail image for sign pad! Signing is not possible. Command data was: " + strCommandData);
                            return new CommandResponse(false, "Could not create document detail image for sign pad! Signing is not possible.");
                        }
                    }

                    // Show sign pad image before starting signing, takes image size and rotation setting into account:
                    if (!ShowImageOnSignPad(_currentSignPadImageBinary, _currentSignPadImageSize, data.RotateActiveSignatureImage))
                    {
                        // Both the image and its size are already stored at this point, so a
                        // failed display still leaves them for UndoSignature to retry.
                        return new CommandResponse(false, "Error displaying background image on sign pad! Signing is not possible.");
                    }

                    // Enable ink recording on STU so that the PenData event is called for write steps:
                    LOGGER.Debug("Turning inking mode on.");
                    // Inking is enabled only after the image is shown, so strokes are drawn on top
                    // of the document detail rather than being wiped by the image write.
                    SignPad.setInkingMode(1);

                    // Start sending of penData to client:
                    _bSendPenData = true;

                    // Keep rotation parameter for pen data:
                    _bRotatePenData = data.RotateActiveSignatureImage;
                    // The flag serves two readers: OnPenData mirrors coordinates with it, and
                    // UndoSignature passes it to ShowImageOnSignPad to rotate the stored, still
                    // unrotated image again.
                    if (_bRotatePenData)
                    {
                        LOGGER.Debug("Rotating pen data as requested.");
                    }

                    // Make sure first pen data ever is 0, but afterwards use the current milliset ticks count:
                    _nFirstPenDataMilliseconds = 0;

                    return new CommandResponse(true, "Ready for signing.");
                }
                catch (Exception e)
                {
                    // Runtime failures of the SDK calls above are returned with their raw message
                    // to the client.
                    LOGGER.Error("Exception in StartSigning method with command data: " + strCommandData, e);
                    return new CommandResponse(false, e.Message);
                }
                finally
                {
                    LOGGER.Debug("Leaving StartSigning method.");
                }
            }

            CommandResponse ISigningDeviceController.CancelSigning()
            {
                // Cancel and commit differ only in the second argument; both end with the idle
                // image on the pad.
                LOGGER.Debug("CancelSigning method called. Stopping signing on pad...");
                return StopSigning(true, false);
            }

            CommandResponse ISigningDeviceController.CommitSignature()
            {
                LOGGER.Debug("CommitSignature method called. Stopping signing on pad...");
                return StopSigning(true, true);
            }

            protected virtual CommandResponse StopSigning(bool bShowIdleImage, bool bSignatureCommitted = false)
            {
                // Unlike Disconnect this keeps the connection and the timers running; it only ends
                // the signing mode and resets the per-signing fields.
                LOGGER.Debug("StopSigning method called.");

                // First of all check if a sign pad is already connected:
                if (!IsSignPadAvailable(nameof(StopSigning)))
                {
                    return new CommandResponse(false, "No sign pad connected!");
                }

                try
                {
                    // Forwarding is switched off before inking so late samples arriving while
                    // inking shuts down are dropped in ProcessNewPenData instead of being sent.
                    LOGGER.Debug("Sign pad is available. Turning inking mode off.");

                    // Stop sending data to client:
                    _bSendPenData = false;
                    _bRotatePenData = false;

                    // Next stop real time signing on sign pad and clear screen afterwards:
                    SignPad.setInkingMode(0);

                    // Clear current image
                    _currentSignPadImageBinary = null;
                    // Clearing the stored image means a later UndoSignature without a new
                    // StartSigning only clears the screen.
                    _currentSignPadImageSize = null;

                    if (bShowIdleImage)
                    {
                        ShowIdleImageOnSignPad();
                    }
                    else
                    {
                        LOGGER.Debug("No display of idle image requested. Just clearing sign pad screen.");
                        // With bShowIdleImage false the screen is left blank; Dispose and the
                        // client timeout use this because Disconnect draws the next image.
                        SignPad.setClearScreen();
                    }

                    return new CommandResponse(true, "Signing successfully stopped.");
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception in StopSigning method!", e);
                    return new CommandResponse(false, "ERROR STOPPING SIGNING: " + e.Message);
                }
                finally
                {
                    LOGGER.Debug("Leaving StopSigning method.");
                }
            }

            CommandResponse ISigningDeviceController.UndoSignature()
            {
                // Undo keeps signing active: it redraws the stored pad image (rotating it again
                // when pen data rotation is on) to erase the strokes, and resets the first-sample
                // time so the next stroke's time coordinate starts at 0 again.
                LOGGER.Debug("UndoSignature method called. Clearing sign pad screen...");

                // First of all check if a sign pad is already connected:
                if (!IsSignPadAvailable(nameof(ISigningDeviceController.CommitSignature)))
                {
                    return new CommandResponse(false, "No sign pad connected!");
                }

                try
                {
                    // The stored image is unrotated raw data, so _bRotatePenData doubles as the
                    // rotation request to match what StartSigning displayed.
                    if (_currentSignPadImageBinary != null)
                    {
                        // Restore image currently displayed on the client to sign pad, since this tells the user what is going to be signed:
                        LOGGER.Debug("Current sign pad image available. Displaying it again...");
                        if (!ShowImageOnSignPad(_currentSignPadImageBinary, _currentSignPadImageSize, _bRotatePenData))
                        {
                            return new CommandResponse(false, "Error displaying background image on sign pad! Signing is not possible.");
                        }
                    }
                    else
                    {
                        LOGGER.Warn("No sign pad image available. Just clearing screen!");
                        SignPad.setClearScreen();
                    }

                    // Make sure first pen data ever is 0, but afterwards use the current milliset ticks count:
                    _nFirstPenDataMilliseconds = 0;

                    return new CommandResponse(true, "Signature successfully committed.");
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception in CommitSignature method!", e);
                    return new CommandResponse(false, "ERROR UNDOING SIGNATURE: " + e.Message);
                }
                finally
                {
                    LOGGER.Debug("Leaving CommitSignature method.");
                }
            }

            CommandResponse ISigningDeviceController.DisplayImage(string strImageBase64)
            {
                return HandleDisplayImageCommand(strImageBase64);
            }

            protected virtual CommandResponse HandleDisplayImageCommand(string strImageBase64)
            {
                // Shows an arbitrary base64 image outside the signing flow; it neither changes
                // inking nor replaces the stored signing image used by UndoSignature.
                LOGGER.Debug("DisplayImage method called with command data \"" + strImageBase64 + "\".");

                // First of all check if a sign pad is already connected:
                if (!IsSignPadAvailable(nameof(ISigningDeviceController.DisplayImage)))
                {
                    return new CommandResponse(false, "No sign pad connected!");
                }

                try
                {
                    // Make sure we have valid display layout data:
                    if (string.IsNullOrEmpty(strImageBase64))
                    {
                        LOGGER.Error("DisplayImage method called without command data! Cannot display an image!");
                        return new CommandResponse(false, "No display layout data provided!");
                    }

                    // Get image binary data:
                    byte[] imageData;
                    try
                    {
                        // Decoding errors get their own response so the client can tell bad base64
                        // from a display failure.
                        imageData = Convert.FromBase64String(strImageBase64);
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error("Exception when decoding display image from base64: " + strImageBase64, e);
                        return new CommandResponse(false, "Invalid display image format!");
                    }

                    // Show image on sign pad:
                    if (!ShowImageOnSignPad(imageData, null))
                    {
                        // A null size makes ShowImageOnSignPad use fit scaling to the full pad
                        // screen without rotation.
                        return new CommandResponse(false, "Error displaying specified image on sign pad!");
                    }

                    return new CommandResponse(true, "Image successfully sent to sign pad.");
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception in DisplayImage method with command data: " + strImageBase64, e);
                    return new CommandResponse(false, e.Message);
                }
                finally
                {
                    LOGGER.Debug("Leaving DisplayImage method.");
                }
            }

            public void SetNewCheckboxState(string strNotificationData)
            {
                // These notifications have no effect on this device type; they are only logged.
                LOGGER.Warn("Unexpected call of empty SetNewCheckboxState method with notification data string \"" + strNotificationData + "\" not applicable for Wacom STUs as signing device. Ignoring new checkbox state.");
            }

            public void SetNewTextFieldValue(string strNotificationData)
            {
                LOGGER.Warn("Unexpected call of empty SetNewTextFieldValue method with notification data string \"" + strNotificationData + "\" not applicable for Wacom STUs as signing device. Ignoring new text field value.");
            }

            #endregion

            #region Implementation of utility methods

            public void HandleClientIsAlive()
            {
                // With no reply timeout configured there is nothing to cancel, so the reply is
                // only logged.
                if (_clientAliveResponseTimer == null)
                {
                    LOGGER.Warn("Ignoring client alive response since we have no timeout set anyway.");
                    return;
                }

                // Just cancel response timer:
                _clientAliveResponseTimer.Stop();
                LOGGER.Trace("### Client confirmed alive check. ###");
            }

            #endregion

            #region Private helper methods

            protected bool CancelSigningOnClient()
            {
                // These four helpers tell the client to perform a signing step, each sending one
                // Command message through SendSimpleCommandMessage.
                return SendSimpleCommandMessage(Command.CANCEL_SIGNING);
            }

            protected bool UndoSignatureOnClient()
            {
                return SendSimpleCommandMessage(Command.UNDO_SIGNATURE);
            }

            protected bool CommitSignatureOnClient()
            {
                return SendSimpleCommandMessage(Command.COMMIT_SIGNATURE);
            }

            protected bool StartNextSignatureOnClient()
            {
                return SendSimpleCommandMessage(Command.START_SIGNING);
            }

            private bool SendSimpleCommandMessage(Command command)
            {
                // The command's enum name travels as the message text with no payload; false is
                // returned without sending when the server or its socket is missing.
                LOGGER.Info(string.Format("Sending \"{0}\" message to client...", command));
                if (!IsWebSocketAvailable())
                {
                    return false;
                }

                return _server.WebSocket.SendMessage(new SocketMessage(MessageType.Command, command.ToString(), null));
            }

            private wgssSTU.IErrorCode TrySignPadConnection(ref string strErrorMessage)
            {
                // (re)set the SignPad object:
                SignPad = new wgssSTU.Tablet();

                // A fresh Tablet object replaces any previous one on every attempt. The result is
                // the SDK error code of the last connect call, or null when the mode could not
                // even attempt a connection.
                switch (_server.Configuration.SignaturePadSettings.ConnectionMode)
                {
                    case SignPadConnectionMode.ComFix:
                        LOGGER.Info("Trying to connect to a local STU sign pad using a configured COM port number...");
                        // Port numbers below 1 cannot form a COM name, so the attempt stops here
                        // with an error text for the caller.
                        if (_server.Configuration.SignaturePadSettings.ComPortSettings.PortNumber < 1)
                        {
                            strErrorMessage = string.Format(
                                "Sign pad connection mode \"{0}\" requires a specified positive COM port number! Value \"{1}\" is invalid.",
                                _server.Configuration.SignaturePadSettings.ConnectionMode,
                                _server.Configuration.SignaturePadSettings.ComPortSettings.PortNumber);
                            LOGGER.Error(strErrorMessage);
                            return null;
                        }

                        string strPort = "COM" + _server.Configuration.SignaturePadSettings.ComPortSettings.PortNumber;
                        // Windows only resolves COM1 to COM9 by plain name; higher ports need the
                        // device namespace prefix, so port 12 becomes \\.\COM12 while port 3 stays
                        // COM3.
                        if (_server.Configuration.SignaturePadSettings.ComPortSettings.PortNumber > 9)
                        {
                            strPort = @"\\.\" + strPort;
                        }

                        LOGGER.Info(string.Format("Configured port is {0} with baud rate {1}. Connecting...", strPort, _server.Configuration.SignaturePadSettings.ComPortSettings.BaudRate));
                        // Fixed mode makes exactly one attempt and hands its error code back
                        // unchanged.
                        return SignPad.serialConnect(strPort, _server.Configuration.SignaturePadSettings.ComPortSettings.BaudRate, true);

                    case SignPadConnectionMode.ComAuto:
                        LOGGER.Info(
                            string.Format("Trying to connect to a local STU sign pad using COM port detection and baud rate {0}...",
                                _server.Configuration.SignaturePadSettings.ComPortSettings.BaudRate));
                        // Every serial port the system reports is tried in the order returned, all
                        // at the same configured baud rate.
                        string[] portNames = SerialPort.GetPortNames();
                        LOGGER.Debug(string.Format("{0} serial port(s) detected on this computer: {1}", portNames.Length, string.Join(", ", portNames)));
                        foreach (string strPortName in portNames)
                        {
                            LOGGER.Debug("Trying " + strPortName + "...");
                            wgssSTU.IErrorCode code = SignPad.serialConnect(strPortName, _server.Configuration.SignaturePadSettings.ComPortSettings.BaudRate, true);
                            // An error code value of 0 is treated as success; the first such port
                            // wins and later ports are not tried.
                            if (code.value == 0)
                            {
                                LOGGER.Info("    Sign pad detected on port " + strPortName + ". Stopping search.");
                                return code;
                            }

                            LOGGER.Debug("    No STU sign pad found on port " + strPortName + ".");
                        }

                        LOGGER.Error("No sign pad detected on any COM port!");
                        // If no port answered, the loop falls through to the common null return.
                        break;

                    case SignPadConnectionMode.Usb:
                        LOGGER.Info("Trying to connect to a local STU sign pad via USB. Looking for USB devices...");
                        wgssSTU.UsbDevices usbDevices = new wgssSTU.UsbDevices();
                        LOGGER.Debug(string.Format("{0} STU USB device(s) found.", usbDevices.Count));
                        // The loop counts from 1 only for readable log numbering and reads element
                        // i - 1.
                        for (int i = 1; i <= usbDevices.Count; i++)
                        {
                            wgssSTU.IUsbDevice usbDevice = usbDevices[i - 1];
                            LOGGER.DebugFormat("Device {0}: Product ID: {1}, Vendor ID: {2}, Device Release Number: {3}, File Name: {4}, Bulk File Name: {5}",
                                i,
                                usbDevice.idProduct,
                                usbDevice.idVendor,
                                usbDevice.bcdDevice,
                                usbDevice.fileName,
                                usbDevice.bulkFileName);
                        }

                        // The exclusive flag is passed straight to usbConnect; with several
                        // tablets attached, only the first listed one is used.
                        bool bExclusively = _server.Configuration.SignaturePadSettings.ExclusiveUsbLock;
                        if (usbDevices.Count > 0)
                        {
                            LOGGER.Debug("Trying to connect " + (bExclusively ? "" : "non-") + "exclusively to first USB device found...");
                            // Keeping the device object lets ShowImageOnSignPad read its product
                            // ID later to choose color encoding.
                            _usbDevice = usbDevices[0];
                        }
                        else
                        {
                            strErrorMessage = "No USB devices found to connect to!";
                            LOGGER.Error(strErrorMessage);
                            return null;
                        }

                        return SignPad.usbConnect(_usbDevice, bExclusively);

                    default:
                        break;
                }

                // Unknown connection modes reach this return without setting an error message.
                return null;
            }

            protected bool IsSignPadAvailable(string strCallingMethod)
            {
                // Availability means three things in turn: a Tablet object exists, the SDK reports
                // it connected, and a status query succeeds; the status call serves as a live
                // probe, and any exception from it counts as a lost pad.
                if (SignPad == null)
                {
                    LOGGER.Error("Calling " + strCallingMethod + " method without existing sign pad object! Try connecting first.");
                }
                else if (!SignPad.isConnected())
                {
                    LOGGER.Error("Calling " + strCallingMethod + " method without connected sign pad! Call connect method first.");
                }
                else
                {
                    try
                    {
                        wgssSTU.IStatus status = SignPad.getStatus();
                        LOGGER.Trace("Sign pad status is \"" + Enum.GetName(typeof(wgssSTU.statusCode), status.statusCode) + "\".");
                        return true;
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error("Could not get sign pad status. Assuming disconnection!", e);
                    }
                }

                return false;
            }

            /// <summary>
            ///     Creates a image from the specified document detail coordinates also applying a red frame.
            /// </summary>
            /// <param name="data">
            ///     StartSigningData containing detail image parameters.
            /// </param>
            /// <param name="colorSignatureFieldBorder">
            ///     Set to <c>true</c>, if signature field border should be colored, i.e. for pad image.
            /// </param>
            /// <param name="imagePixels">
            ///     Pixel size of the image returned.
            /// </param>
            /// <returns>
            ///     Image of document detail or <c>null</c>, if no document available or no size specified.
            /// </returns>
            protected virtual byte[] CreateCroppedDocumentImage(StartSigningData data, bool colorSignatureFieldBorder, out Size? imagePixels)
            {
                // Renders the requested page at a resolution where one document point maps onto
                // pad pixels, cuts out a pad-sized detail, shades the signature field and returns
                // PNG bytes with the detail's pixel size; null means no document, an invalid page
                // size or a drawing failure.
                LOGGER.Debug("Creating cropped document image for sign pad...");
                imagePixels = null;

                // Create page image with sign pad horizontal resolution first:
                int nDpiXResult = (int)(SignPadCapability.screenWidth / _displayPoints.Width * UnitsConverter.POINTS_PER_INCH);
                // Dpi follows from pad pixels per displayed point times points per inch; for
                // example an 800-pixel screen showing 400 points wide gives 800 / 400 * 72 = 144
                // dpi. The height is computed the same way on its own axis.
                int nDpiYResult = (int)(SignPadCapability.screenHeight / _displayPoints.Height * UnitsConverter.POINTS_PER_INCH);
                // The using block disposes the page image on every return path, including the
                // early null returns.
                using (Image pageImage = CreateImageFromDocumentPage(data.PageNumber, nDpiXResult, nDpiYResult))
                {
                    if (pageImage == null)
                    {
                        return null;
                    }

                    try
                    {
                        LOGGER.Debug("    Calculating page detail and signature field coordinates...");
                        Rectangle imageRectangle;
                        Rectangle signatureRectangle;
                        // On false both rectangles are empty and nothing is drawn.
                        if (!CalculateImageAndSignatureRectangles(data, pageImage, out imageRectangle, out signatureRectangle))
                        {
                            return null;
                        }

                        byte[] imageBinary = null;
                        LOGGER.Debug("    Detail image size and offsets now known. Cropping page image accordingly...");
                        // Copying into a Bitmap gives access to Clone with a crop rectangle; the
                        // crop keeps the page image's pixel format.
                        using (Bitmap bitmap = new Bitmap(pageImage))
                        // Create a clone of the portion of this Bitmap defined by detail rectangle:
                        using (Image cloneImage = bitmap.Clone(imageRectangle, bitmap.PixelFormat))
                        using (MemoryStream imageStream = new MemoryStream())
                        {
                            // Draw a (red) detail frame into this image:
                            using (Graphics g = Graphics.FromImage(cloneImage))
                            {
                                LOGGER.Debug("    Detail image created. Drawing signature field into image...");
                                // The field is filled with light gray at alpha 100 out of 255 so
                                // the document text underneath stays visible.
                                using (var brush = new SolidBrush(Color.FromArgb(100, Color.LightGray)))
                                    g.FillRectangle(brush, signatureRectangle);
                                bool bSignatureRequired = data.SignatureRequired;
                                // A colored border is chosen only on request: red for a required
                                // signature, light green otherwise; with the request off, as in
                                // StartSigning, the border is black. The pen is 2 pixels wide.
                                using (var pen = new Pen(colorSignatureFieldBorder ? (bSignatureRequired ? Color.Red : Color.LightGreen) : Color.Black, 2.0f))
                                    g.DrawRectangle(pen, signatureRectangle);

                                LOGGER.Debug("    Saving modified detail image with signature field...");
                                g.Save();
                            }

                            LOGGER.Debug("    Creating image byte stream in PNG format...");
                            // The size is taken from the cropped image, which can be smaller than
                            // the pad screen after border clipping.
                            imagePixels = cloneImage.Size;
                            cloneImage.Save(imageStream, ImageFormat.Png);
                            imageBinary = imageStream.ToArray();
                        }

                        LOGGER.Debug("    Document detail image successfully created.");
                        return imageBinary;
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error("Exception when creating document detail image!", e);
                        return null;
                    }
                }
            }

            private bool ShowIdleImageOnSignPad()
            {
                // Both wrappers share the model-name file lookup below and differ only in which
                // file base and log label they use.
                return ShowImageOnSignPad(_strIdleImageFileNameBase, "idle image");
            }

            private bool ShowDisconnectedImageOnSignPad()
            {
                return ShowImageOnSignPad(_strDisconnectedImageFileNameBase, "\"disconnected\" image");
            }

            private bool ShowImageOnSignPad(string strFileNameBase, string strImageName)
            {
                // Without pad information the placeholder becomes empty, so the generic file
                // without model suffix is used.
                string strModelNameExtension = SignPadInfo != null ? "_" + SignPadInfo.modelName : "";
                string strImageFileName = string.Format(strFileNameBase, strModelNameExtension);
                try
                {
                    LOGGER.Debug("Reading " + strImageName + " for sign pad from file \"" + strImageFileName + "\" according to model name...");
                    // Missing or unreadable files end in the catch and return false; the bytes are
                    // never rotated and are sized by fit scaling.
                    return ShowImageOnSignPad(File.ReadAllBytes(strImageFileName), null, false, strImageFileName);
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception when preparing " + strImageName + " from file \"" + strImageFileName + "\"!", e);
                    return false;
                }
            }

            protected bool ShowImageOnSignPad(byte[] imageBinary, Size? imagePixels = null, bool bRotateItFirst = false, string strImageFileName = null)
            {
                // Central display routine: optional 180-degree rotation, choice of color and
                // encoding mode, conversion to the pad format with the SDK's ProtocolHelper, then
                // writeImage. Each stage returns false on failure after logging, so callers only
                // see success or failure.
                if (SignPad == null)
                {
                    LOGGER.Error("Calling ShowImageOnSignPad method with SignPad object null! Method not executed. Call connect method first.");
                    return false;
                }

                if (SignPadCapability == null)
                {
                    LOGGER.Error("Calling ShowImageOnSignPad method with SignPadCapability object null! Method not executed. Call connect method first.");
                    return false;
                }

                LOGGER.Debug("Showing image on sign pad...");

                // Rotate it native here if requested:
                if (bRotateItFirst)
                {
                    try
                    {
                        // The bytes are decoded, turned upside down and re-encoded as PNG, so the
                        // same input rotated twice is back to its original orientation.
                        LOGGER.Debug("Rotating it first as requested...");
                        using (MemoryStream inStream = new MemoryStream(imageBinary))
                        using (MemoryStream outStream = new MemoryStream())
                        {
                            using Image imageForSigning = Image.FromStream(inStream);
                            imageForSigning.RotateFlip(RotateFlipType.Rotate180FlipNone);

                            // Save as PNG again before sending it to sign pad:
                            imageForSigning.Save(outStream, ImageFormat.Png);
                            imageBinary = outStream.ToArray();
                        }

                        LOGGER.Debug("Image rotation successful.");
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error("Exception when trying to rotate pad image!", e);
                        return false;
                    }
                }

                // Prepare file name part for log messages:
                if (strImageFileName != null)
                {
                    // From here on the variable only holds a quoted name or an empty string for
                    // log texts.
                    strImageFileName = " \"" + strImageFileName + "\"";
                }
                else
                {
                    strImageFileName = "";
                }

                // Use color images and 16 bit bulk encoding for USB sign pads of the known color models that support writing,
                // otherwise stick to raw encoding mode and without color:
                bool bColorImages = SignPad.supportsWrite() // Only devices that support writing can support colors
                                    && _usbDevice != null
                                    && (_usbDevice.idProduct == 168
                                        || _usbDevice.idProduct == 165
                                        || _usbDevice.idProduct == 163);
                // Color is used only when the pad supports writing, was connected over USB and has
                // one of the three listed product IDs; serial pads always get the monochrome path.
                // The mode byte is passed to writeImage unchanged: 18 with color, 0 otherwise.
                byte nEncodingMode;
                if (bColorImages)
                {
                    LOGGER.Debug(string.Format("    Product ID is {0} and sign pad supports writing => using color and encoding mode 16bit 565 and bulk encoding for sign pad image.",
                        _usbDevice.idProduct));
                    nEncodingMode = 18;
                }
                else
                {
                    LOGGER.Debug("    Sign pad needs raw encoding mode and no color for sign pad image." +
                                 (_usbDevice != null ? string.Format(" (USB Product ID is {0}).", _usbDevice.idProduct) : ""));
                    nEncodingMode = 0;
                }

                // Convert view image into the sign pad format:
                byte[] encoded = null;
                try
                {
                    wgssSTU.ProtocolHelper helper = new wgssSTU.ProtocolHelper();
                    LOGGER.Debug(string.Format("    Preparing {0}coloured sign pad image for screen width {1} and height {2} pixels...",
                        bColorImages ? "" : "un", SignPadCapability.screenWidth, SignPadCapability.screenHeight));
                    // With a known size the image is clipped at its own pixel size; without one
                    // the pad screen size is used and the image is scaled to fit. Either way the
                    // output is laid out for the full pad screen.
                    uint nPixelWidth = (uint)(imagePixels.HasValue ? imagePixels.Value.Width : SignPadCapability.screenWidth);
                    uint nPixelHeight = (uint)(imagePixels.HasValue ? imagePixels.Value.Height : SignPadCapability.screenHeight);
                    wgssSTU.Scale scale = imagePixels.HasValue ? wgssSTU.Scale.Scale_Clip : wgssSTU.Scale.Scale_Fit;
                    encoded = (byte[])helper.resizeAndFlatten(
                        imageBinary,
                        0,
                        0,
                        nPixelWidth,
                        nPixelHeight,
                        SignPadCapability.screenWidth,
                        SignPadCapability.screenHeight,
                        bColorImages,
                        scale,
                        0,
                        0);
                    LOGGER.Debug(string.Format("    Image successfully prepared with size of {0} bytes.", encoded.Length));
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception when preparing sign pad image" + strImageFileName + "!", e);
                    return false;
                }

                // A null result from the helper is treated as a failure rather than sending an
                // empty image.
                if (encoded != null)
                {
                    try
                    {
                        LOGGER.Debug("    Sending image to sign pad...");
                        // Writing replaces whatever the pad currently shows, including any ink
                        // drawn so far.
                        SignPad.writeImage(nEncodingMode, encoded);
                        LOGGER.Debug("    Image successfully sent to sign pad.");
                    }
                    catch (Exception e)
                    {
                        LOGGER.Error("Exception when sending image" + strImageFileName + " to sign pad!", e);
                        return false;
                    }
                }
                else
                {
                    LOGGER.Warn("Image" + strImageFileName + " not available! Not sending it to sign pad.");
                    return false;
                }

                return true;
            }

            private void OnGetReportException(wgssSTU.ITabletEventsException pException)
            {
                // The report exception is fetched inside a try block so whatever the SDK call
                // throws is logged rather than escaping the event handler.
                LOGGER.Debug("TabletException received.");
                try
                {
                    pException.getException();
                }
                catch (Exception e)
                {
                    LOGGER.Error("TabletException!", e);
                }
            }

            private void OnPenData(wgssSTU.IPenData wacomPenData)
            {
                // Turns one raw SDK sample into the client's PenData: time relative to the first
                // sample, pressure scaled to 0..1 of the maximum, pen and switch flags, and
                // coordinates optionally mirrored.
                LOGGER.Trace("OnPenData...");
                if (wacomPenData == null)
                {
                    LOGGER.Warn("Ignoring empty pen data object!");
                    return;
                }

                // Calculate milliseconds from pen data start:
                long nMilliSecondsTicks = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                // Zero marks "no sample yet": the first sample stores its absolute time and
                // reports 0, later ones report the difference, for example 1000000 stored and a
                // sample at 1000015 gives Time 15. StartSigning and UndoSignature reset this field
                // to 0.
                if (_nFirstPenDataMilliseconds == 0)
                {
                    _nFirstPenDataMilliseconds = nMilliSecondsTicks;
                    nMilliSecondsTicks = 0;
                }
                else
                {
                    nMilliSecondsTicks -= _nFirstPenDataMilliseconds;
                }

                // Pressure is divided by _nActualMaxPressure, so with the default 1024 a raw value
                // of 512 becomes 0.5. Writing is true whenever the switch field is above 0.
                PenData penData = new PenData
                {
                    Pressure = (float)wacomPenData.pressure / _nActualMaxPressure,
                    Pen = wacomPenData.rdy,
                    Writing = (wacomPenData.sw > 0),
                    X = wacomPenData.x,
                    Y = wacomPenData.y,
                    Time = nMilliSecondsTicks
                };

                // Rotate data here, too, if requested
                if (_bRotatePenData)
                {
                    // Mirroring both axes around the tablet maximum matches the 180-degree image
                    // rotation; with tabletMaxX 9600 a raw X of 100 becomes 9500.
                    penData.X = SignPadCapability.tabletMaxX - penData.X;
                    penData.Y = SignPadCapability.tabletMaxY - penData.Y;
                }

                // Processing is virtual so derived types can intercept each finished sample.
                ProcessNewPenData(penData);
            }

            protected virtual void ProcessNewPenData(PenData penData)
            {
                // Samples are dropped unless a socket exists and StartSigning has enabled
                // forwarding, so pen movement outside a signing session never reaches the client.
                LOGGER.Trace("ProcessNewPenData...");

                if (!IsWebSocketAvailable())
                {
                    return;
                }

                if (!_bSendPenData)
                {
                    LOGGER.Debug("Sending pen data via web socket is currently disabled. Send start signing command from client to enable it!");
                    return;
                }

                string penDataString = string.Empty;
                try
                {
                    // A serialization failure is logged and the message is still sent, carrying
                    // the empty string initialized above.
                    penDataString = JsonConvert.SerializeObject(penData);
                    LOGGER.Trace("    PenData is: " + penDataString +
                                 (_bRotatePenData ? string.Format(", was rotated using maximum tablet coordinates of {0}/{1}.", SignPadCapability.tabletMaxX, SignPadCapability.tabletMaxY) : ", no rotation applied."));
                }
                catch (Exception e)
                {
                    LOGGER.Error("Exception when serializing pen data:", e);
                }

                _server.WebSocket.SendMessage(new SocketMessage(MessageType.PenData, "", penDataString), false);
            }
            
            private void OnPenDataEncrypted(wgssSTU.IPenDataEncrypted penDataEncrypted)
            {
                // Each encrypted report carries two samples; they are passed on in order as if
                // they had arrived separately.
                LOGGER.Trace("Two encrypted pen data objects received.");
                OnPenData(penDataEncrypted.penData1);
                OnPenData(penDataEncrypted.penData2);
            }

            private void OnCheckClientAlive(object source, ElapsedEventArgs e)
            {
                // Send basic object, we do not need a payload.
                if (!IsWebSocketAvailable())
                {
                    return;
                }

                // Runs on a timer thread at every check interval; the heartbeat carries no
                // payload.
                LOGGER.Trace("### Sending client alive check... ###");
                // The reply timer is started only after a successful send, so a failed send never
                // counts as a missing reply.
                if (_server.WebSocket.SendMessage(new SocketMessage(MessageType.ClientAliveCheck, "", ""), false))
                {
                    // Start timer for response:
                    if (_clientAliveResponseTimer != null)
                    {
                        LOGGER.Trace("Starting client alive check response timer.");
                        _clientAliveResponseTimer.Start();
                    }
                }
            }

            private void OnClientAliveTimeout(object source, ElapsedEventArgs e)
            {
                // Fires once per missed reply. The disconnected image is shown only if signing was
                // active at that moment; otherwise Disconnect shows the idle image.
                LOGGER.Warn("Client is dead! Resetting sign pad.");
                _bUnexpectedDisconnection = _bSendPenData;
                // Clearing the screen first stops signing mode, then Disconnect draws its image,
                // stops all timers, and resets the state.
                StopSigning(false, false);
                Disconnect();
            }

            private void OnCheckSignPadConnected(object source, ElapsedEventArgs e)
            {
                // A successful probe changes nothing; the timer keeps running.
                if (IsSignPadAvailable("sign pad connection check"))
                {
                    LOGGER.Trace("Sign pad connection confirmed.");
                    return;
                }

                // After a failed probe the pad is not disconnected or reset here; the timer stops
                // so the client is told only once.
                LOGGER.Warn("Sign pad connection lost!");
                // Stop timer for sign pad connection check:
                if (_signPadConnectionCheckTimer != null)
                {
                    LOGGER.Debug("Stopping sign pad connection check timer.");
                    _signPadConnectionCheckTimer.Stop();

                    // Inform client signing stopped:
                    _server.WebSocket.SendMessage(new SocketMessage(MessageType.TabletConnectionLost, "", ""));
                }
            }

            protected virtual bool IsWebSocketAvailable()
            {
                // Both the server and its WebSocket must exist; each missing piece logs its own
                // error and returns false.
                if (_server == null)
                {
                    LOGGER.Error("Web signature object not set! WebSocket not available! Cannot send data to web signature!");
                    return false;
                }

                if (_server.WebSocket == null)
                {
                    LOGGER.Error("Web socket object not set in socket server! Cannot send data to web signature!");
                    return false;
                }

                return true;
            }

            /// <summary>
            ///     Create image of current document using according to given target resolution.
            /// </summary>
            /// <param name="nPageNumber">
            ///     1-based page number of document page to use for image.
            /// </param>
            /// <param name="nTargetWidthPixels">
            ///     Required horizontal width of target image in pixels.
            /// </param>
            /// <returns>
            ///     Image of current document or <c>null</c>, if no document is available.
            /// </returns>
            protected Image CreateImageFromDocumentPage(int nPageNumber, int nTargetWidthPixels)
            {
                // Derives a single dpi from the wanted pixel width and the page width in points,
                // then renders with that dpi on both axes. For a 595-point page and 1240 target
                // pixels: 1240 / 595 * 72 ≈ 150.05, truncated to 150 dpi.
                LOGGER.Debug($"    Creating document image from whole page {nPageNumber} for a target width of {nTargetWidthPixels} pixels...");
                if (CurrentDocument == null)
                {
                    LOGGER.Warn("    Not able to create a document image, since no document is available!");
                    return null;
                }

                // The page size comes from the stored PDF bytes for the 1-based page number.
                SizeF pageSizePoints = General.GetPageSize(CurrentDocument, nPageNumber);

                // one point is 1/72 inch!
                int nDpi = (int)(nTargetWidthPixels / pageSizePoints.Width * UnitsConverter.POINTS_PER_INCH);

                return CreateImageFromDocumentPage(nPageNumber, nDpi, nDpi);
            }

            /// <summary>
            ///     Create image of current document using according to given target resolution.
            /// </summary>
            /// <param name="nPageNumber">
            ///     1-based page number of document page to use for image.
            /// </param>
            /// <param name="nDpiX">
            ///     Required horizontal resolution in dpi for target image.
            /// </param>
            /// <param name="nDpiY">
            ///     Required horizontal resolution in dpi for target image.
            /// </param>
            /// <returns>
            ///     Image of current document or <c>null</c>, if no document is available.
            /// </returns>
            protected Image CreateImageFromDocumentPage(int nPageNumber, int nDpiX, int nDpiY)
            {
                // Returns null instead of throwing, both when no document is stored and when
                // rendering fails, so callers only need a null check.
                LOGGER.Debug($"    Creating document image from whole page {nPageNumber} applying {nDpiX} dpi horizontally and {nDpiY} dpi vertically...");
                if (CurrentDocument == null)
                {
                    LOGGER.Warn("    Not able to create a document image, since no document is available!");
                    return null;
                }

                try
                {
                    // The caller owns the returned image and must dispose it, as
                    // CreateCroppedDocumentImage does with its using block.
                    return General.CreatePageImage(CurrentDocument, nPageNumber, nDpiX, nDpiY);
                }
                catch (Exception e)
                {
                    LOGGER.Error($"Exception when creating an image from page {nPageNumber} of current document!", e);
                    return null;
                }
            }

            /// <summary>
            ///     Calculates image and signature rectangles in pixel coordinates of PDF page image.
            /// </summary>
            /// <param name="data">
            ///     Input parameters for calculation:
            ///     - image rectangle is defined by page and image point coordinates and object display size on sign pad,
            ///     - signature rectangle is defined by signature rectangle in points within page.
            /// </param>
            /// <param name="pageImage">
            ///     Input image that was created based on resolution settings to match horizontal resolution between sign pad and page point coordinates.
            /// </param>
            /// <param name="pageDetailPixels">
            ///     Resulting rectangle of detail image in page in pixel coordinates, i.e. used to crop page image into a detail image,
            ///     if overhangs were detected, returned coordinates are adapted accordingly.
            /// </param>
            /// <param name="signatureFieldPixels">
            ///     Resulting rectangle of signature field within detail image of page in pixel coordinates.
            /// </param>
            /// <returns>
            ///     <c>true</c>, if calculation successful, <c>false</c> otherwise (in this case returned rectangles are 0 in all coordinates).
            /// </returns>
            private bool CalculateImageAndSignatureRectangles(StartSigningData data, Image pageImage, out Rectangle pageDetailPixels, out Rectangle signatureFieldPixels)
            {
                // Converts the point-based layout from the client into pixel rectangles on the
                // rendered page: the detail rectangle in page pixels, and the signature field
                // relative to the detail's top-left corner.
                Size pageImageSize = pageImage.Size;
                LOGGER.Debug(string.Format("        Page size is (width: {0}, height: {1}) points, page image size is (width: {2}, height: {3}) pixels.",
                    data.PageWidthPoints, data.PageHeightPoints,
                    pageImageSize.Width, pageImageSize.Height));
                // A zero page dimension would make the pixel-per-point ratios below divide by
                // zero, so both rectangles are emptied and false returned.
                if (data.PageWidthPoints == 0 || data.PageHeightPoints == 0)
                {
                    LOGGER.Error(string.Format("Cannot create cropped document image for sign pad since one or both of the PagePoint properties (Width: {0}, Height: {1}) in StartSigningData object is 0!",
                        data.PageWidthPoints, data.PageHeightPoints));
                    signatureFieldPixels = pageDetailPixels = new Rectangle(0, 0, 0, 0);
                    return false;
                }

                // The ratios are pixels per point on each axis; a 1190-pixel-wide image of a
                // 595-point page gives 2, so a point offset of 100 becomes 200 pixels.
                double dPageImagePointWidthRatio = pageImageSize.Width / data.PageWidthPoints;
                double dPageImagePointHeightRatio = pageImageSize.Height / data.PageHeightPoints;
                LOGGER.Debug(string.Format("        Point to pixel ratio on document page is (x: {0}, y: {1})",
                    dPageImagePointWidthRatio, dPageImagePointHeightRatio));

                // Calculate detail rectangle coordinates including signature field within total page image *in pixel coordinates*:
                pageDetailPixels = new Rectangle(
                    Convert.ToInt32(data.ImageOffsetPointsX * dPageImagePointWidthRatio),
                    Convert.ToInt32(data.ImageOffsetPointsY * dPageImagePointHeightRatio),
                    SignPadCapability.screenWidth,
                    SignPadCapability.screenHeight);
                LOGGER.Debug(string.Format("        Document detail coordinates on page image calculated as (x: {0}, y: {1}, width: {2}, height: {3}) pixels. Now looking for overhangs at the page borders...",
                    pageDetailPixels.X, pageDetailPixels.Y,
                    pageDetailPixels.Width, pageDetailPixels.Height));
                // The detail always starts pad-screen sized; clipping shrinks it wherever it
                // extends beyond the page image, which is why the returned image size can be
                // smaller than the screen.
                ClipRectangleOverhangs(pageImage, ref pageDetailPixels);

                // Signature field coordinates relative to the detail image:
                signatureFieldPixels = new Rectangle(
                    Convert.ToInt32((data.SignatureOffsetPointsX - data.ImageOffsetPointsX) * dPageImagePointWidthRatio),
                    Convert.ToInt32((data.SignatureOffsetPointsY - data.ImageOffsetPointsY) * dPageImagePointHeightRatio),
                    Convert.ToInt32(data.SignatureWidthPoints * dPageImagePointWidthRatio),
                    Convert.ToInt32(data.SignatureHeightPoints * dPageImagePointHeightRatio));
                // The field is positioned relative to the detail origin, so subtracting the image
                // offset in points first gives its place inside the cropped image; with ratio 2, a
                // field at 150 points and an image at 100 points lands at 100 pixels.
                LOGGER.Debug(string.Format("        Signature field coordinates within sign pad image calculated as (x: {0}, y: {1}, width: {2}, height: {3}) pixels. Now looking for overhangs at the page borders...",
                    signatureFieldPixels.X, signatureFieldPixels.Y,
                    signatureFieldPixels.Width, signatureFieldPixels.Height));
                // The field rectangle is clipped against the page image's dimensions as well.
                ClipRectangleOverhangs(pageImage, ref signatureFieldPixels);

                return true;
            }

            private void ClipRectangleOverhangs(Image pageImage, ref Rectangle rectangle)
            {
                // Each edge is checked on its own and the left and top corrections run before the
                // right and bottom ones, so a rectangle hanging over both sides ends inside the
                // page. Widths and heights never go below 0.
                bool bCorrectionsApplied = false;

                // Check horizontal left:
                if (rectangle.X < 0)
                {
                    LOGGER.Warn($"        Area lies at least partly outside left page border and is clipped! Original horizontal position: {rectangle.X} pixels!");
                    // Shrinking by the negative offset keeps the right edge in place; X -20 with
                    // width 320 becomes X 0 with width 300.
                    rectangle.Width += rectangle.X;
                    if (rectangle.Width < 0)
                    {
                        rectangle.Width = 0;
                    }

                    rectangle.X = 0;
                    LOGGER.Warn($"        Horizontal area origin corrected to {rectangle.X} pixels, width to {rectangle.Width} pixels.");
                    bCorrectionsApplied = true;
                }

                // Check horizontal right:
                if (rectangle.X + rectangle.Width > pageImage.Width)
                {
                    LOGGER.Warn(
                        $"        Area lies at least partly outside right page border and is clipped! Original horizontal position: {rectangle.X} pixels, area width: {rectangle.Width} pixels, page width: {pageImage.Width} pixels.");
                    // The width is cut to end at the page border; X 500 with width 320 on a
                    // 700-pixel page becomes width 200, and an X beyond the page gives width 0.
                    rectangle.Width = pageImage.Width - rectangle.X;
                    if (rectangle.Width < 0)
                    {
                        rectangle.Width = 0;
                    }

                    LOGGER.Warn($"        Area width corrected to {rectangle.Width} pixels.");
                    bCorrectionsApplied = true;
                }

                // Check vertical up:
                if (rectangle.Y < 0)
                {
                    LOGGER.Warn($"        Area lies at least partly outside upper page border and is clipped! Original vertical position: {rectangle.Y} pixels!");
                    // Same as the left edge, vertically: the bottom edge stays put while the
                    // origin moves to 0.
                    rectangle.Height += rectangle.Y;
                    if (rectangle.Height < 0)
                    {
                        rectangle.Height = 0;
                    }

                    rectangle.Y = 0;
                    LOGGER.Warn($"        Vertical area origin corrected to {rectangle.Y} pixels, height to {rectangle.Height} pixels.");
                    bCorrectionsApplied = true;
                }

                // Check vertical down:
                if (rectangle.Y + rectangle.Height > pageImage.Height)
                {
                    LOGGER.Warn(
                        $"        Area lies at least partly outside lower page border and is clipped! Original vertical position: {rectangle.Y} pixels, area height: {rectangle.Height} pixels, page height: {pageImage.Height} pixels.");
                    // The height is cut to end at the bottom border, falling to 0 when the
                    // rectangle starts below the page.
                    rectangle.Height = pageImage.Height - rectangle.Y;
                    if (rectangle.Height < 0)
                    {
                        rectangle.Height = 0;
                    }

                    LOGGER.Warn($"        Area height corrected to {rectangle.Height} pixels.");
                    bCorrectionsApplied = true;
                }

                LOGGER.Debug("        Overhang check completed with" + (bCorrectionsApplied ? "" : "out any") + " overhangs detected.");
            }

            #endregion

            #region Private variables

            /// <summary>
            /// One logger is shared by all instances of this class.
            /// </summary>
            public static ILog LOGGER = LogManager.GetLogger<WacomStuController>();

            /// <summary>
            /// Gives access to configuration and to the web socket used for every outgoing message.
            /// </summary>
            private readonly WebSignatureSocketServer _server;
            /// <summary>
            /// File name patterns with a {0} slot for the model suffix, resolved under the
            /// application's base directory.
            /// </summary>
            private readonly string _strIdleImageFileNameBase;
            private readonly string _strDisconnectedImageFileNameBase;

            /// <summary>
            /// These four are set back to null by InitializeController; the pad objects must be
            /// filled in by a connection before any pad command succeeds.
            /// </summary>
            protected wgssSTU.Tablet SignPad { get; private set; }
            protected wgssSTU.ICapability SignPadCapability { get; private set; }
            protected wgssSTU.IInformation SignPadInfo { get; private set; }
            protected byte[] CurrentDocument { get; private set; }

            /// <summary>
            ///     Timer class for client alive check.
            /// </summary>
            private readonly Timer _clientAliveCheckTimer;

            /// <summary>
            ///     Timer class for client alive check response check.
            /// </summary>
            private readonly Timer _clientAliveResponseTimer;

            /// <summary>
            ///     Timer class for periodically checking sign pad connection.
            /// </summary>
            private readonly Timer _signPadConnectionCheckTimer;

            /// <summary>
            ///     Default maximum pressure of 1024 pressure levels (0..1023) applicable to most STUs.
            /// </summary>
            private const int DEFAULT_MAX_PRESSURE = 1024;

            /// <summary>
            /// Pad display size in document points; CreateCroppedDocumentImage divides the pad's
            /// pixel size by it to get the render dpi, and InitializeController resets it.
            /// </summary>
            private SizeF _displayPoints;

            /// <summary>
            ///     When sign pad returns pen data during active signing, also send it over the web socket if this is set to <c>true</c>.
            /// </summary>
            private bool _bSendPenData;

            /// <summary>
            ///     Keep status indicating if pen data are to be rotated by 180 degrees.
            /// </summary>
            private bool _bRotatePenData;

            /// <summary>
            ///     Keep status indicating if disconnect was external by unplugging the tablet USB cable or unexpectedly otherwise.
            /// </summary>
            private bool _bUnexpectedDisconnection;

            /// <summary>
            ///     Keep image currently being displayed on sign pad.
            /// </summary>
            private byte[] _currentSignPadImageBinary;

            /// <summary>
            ///     Keep pixel image dimensions of current sign pad image.
            /// </summary>
            private Size? _currentSignPadImageSize;

            /// <summary>
            ///     Keep time of first pen data send for calculating time coordinate.
            /// </summary>
            private long _nFirstPenDataMilliseconds;

            /// <summary>
            /// Divisor that scales raw pen pressure into 0..1 in OnPenData; it starts at the
            /// default maximum.
            /// </summary>
            private int _nActualMaxPressure = DEFAULT_MAX_PRESSURE;

            /// <summary>
            ///     If set to <c>true</c>, no ConnectionLost message is sent.
            /// </summary>
            private bool _bSuppressConnectionLostMessage;

            /// <summary>
            /// Holds the USB device the pad was connected through; InitializeController clears it,
            /// and while it is null ShowImageOnSignPad always chooses monochrome raw encoding.
            /// </summary>
            private wgssSTU.IUsbDevice _usbDevice;

            #endregion
        }
    }
}
