/*
 * Connects a Wintab tablet as a signing device. StartSigning opens a digitizer context whose
 * packet events reach PacketHandler, which turns packets from that context into PenData timed from
 * the first packet. ProcessNewPenData then serializes each sample to JSON and sends it over the
 * server web socket while sending is enabled, and most other commands just close the current
 * context and report success. Two timers, created only when configured, watch the client: the
 * repeating check timer sends an alive check and starts a one-shot response timer, which
 * HandleClientIsAlive stops; if that timer fires, the unexpected disconnection flag takes the
 * current sending state.
 */
using Common.Logging;
using Newtonsoft.Json;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;
using System;
using System.Timers;
using WintabDN;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices
{
    public class WintabController : ISigningDeviceController, IDisposable
    {
        private readonly WebSignatureSocketServer _server;
        /// <summary>
        /// Repeating timer that sends client alive checks; null when the configured interval is not
        /// positive.
        /// </summary>
        private readonly Timer _clientAliveCheckTimer;
        /// <summary>
        /// One-shot timer started after each alive check is sent; null when checks or the timeout
        /// are not configured.
        /// </summary>
        private readonly Timer _clientAliveResponseTimer;
        private bool _bUnexpectedDisconnection;
        /// <summary>
        /// Gate for ProcessNewPenData, set by StartSigning and cleared by CancelSigning.
        /// </summary>
        private bool _bSendPenData;
        /// <summary>
        /// Millisecond timestamp of the first packet since StartSigning or UndoSignature; 0 means
        /// no packet has arrived yet.
        /// </summary>
        private long _nFirstPenDataMilliseconds;
        /// <summary>
        /// The open context; packets from any other context are dropped.
        /// </summary>
        private CWintabContext _context;
        /// <summary>
        /// Packet source of the open context, set by the Open methods and cleared together with the
        /// context.
        /// </summary>
        private CWintabData _data;

        public static ILog LOGGER = LogManager.GetLogger<WintabController>();

        public WintabController(WebSignatureSocketServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            // The settings are in seconds and the Timer takes milliseconds, so 30 becomes 30000;
            // the check timer is started in Connect, not here.
            if (_server.Configuration.ClientAliveCheckIntervalSeconds > 0)
            {
                LOGGER.Info($"Client alive check activated and interval set to {_server.Configuration.ClientAliveCheckIntervalSeconds} seconds.");

                _clientAliveCheckTimer = new Timer(_server.Configuration.ClientAliveCheckIntervalSeconds * 1000);
                _clientAliveCheckTimer.Elapsed += new ElapsedEventHandler(OnCheckClientAlive);
                _clientAliveCheckTimer.AutoReset = true;

                // Without a timeout, alive checks are still sent, but no answer is awaited.
                if (_server.Configuration.ClientAliveTimeoutSeconds > 0)
                {
                    LOGGER.Info($"Client alive check response timeout set to {_server.Configuration.ClientAliveTimeoutSeconds} seconds.");
                    _clientAliveResponseTimer = new Timer(_server.Configuration.ClientAliveTimeoutSeconds * 1000);
                    _clientAliveResponseTimer.Elapsed += new ElapsedEventHandler(OnClientAliveTimeout);
                    _clientAliveResponseTimer.AutoReset = false;
                }
                else
                {
                    LOGGER.Warn($"No timeout configured for active client alive check! Server will never detect a missing client!");
                }
            }
            else
            {
                LOGGER.Info($"No client alive check activated (check interval configured as {_server.Configuration.ClientAliveCheckIntervalSeconds} seconds).");
            }
        }

        public void Dispose()
        {
            LOGGER.Debug("Empty Dispose method called.");
        }

        private bool IsWebSocketAvailable()
        {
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
        /// Takes the default digitizing context with messages enabled, adding the system option
        /// when enable is true. It reverses the output Y extent, opens the context and attaches
        /// PacketHandler through a new _data. Exceptions are only logged, and whatever context was
        /// obtained, or null, is returned.
        /// </summary>
        private CWintabContext OpenQueryDigitizerContext(bool enable)
        {
            CWintabContext wtContext = null;

            try
            {
                wtContext = CWintabInfo.GetDefaultDigitizingContext(ECTXOptionValues.CXO_MESSAGES);

                if (enable)
                    wtContext.Options |= ((uint)ECTXOptionValues.CXO_SYSTEM);

                if (wtContext == null)
                {
                    LOGGER.Error("Failed to get digitizing context");
                }

                wtContext.Name = "Digitizer Context";

                CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_X);
                CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_Y);

                // Negating the output Y extent reverses the direction of the Y axis in reported
                // coordinates.
                wtContext.OutExtY = -wtContext.OutExtY;

                wtContext.Open();

                _data = new CWintabData(wtContext);
                _data.SetWTPacketEventHandler(PacketHandler);
            }
            catch (Exception ex)
            {
                LOGGER.Error("Error in getting digitizer context: " + ex.Message);
            }

            return wtContext;
        }

        /// <summary>
        /// Same steps as OpenQueryDigitizerContext, but for the default system context without
        /// extra options; it also replaces _data as a side effect.
        /// </summary>
        private CWintabContext OpenSystemContext(bool enable)
        {
            CWintabContext wtContext = null;

            try
            {
                wtContext = CWintabInfo.GetDefaultSystemContext(ECTXOptionValues.CXO_NONE);

                if (wtContext == null)
                {
                    LOGGER.Error("Failed to get digitizing context");
                }

                wtContext.Name = "System Context";

                CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_X);
                CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_Y);

                wtContext.OutExtY = -wtContext.OutExtY;

                wtContext.Open();

                _data = new CWintabData(wtContext);
                _data.SetWTPacketEventHandler(PacketHandler);

            }
            catch (Exception ex)
            {
                LOGGER.Error("Error in open digitizer context: " + ex.Message);
            }

            return wtContext;
        }

        private void PacketHandler(object sender, MessageReceivedEventArgs args)
        {
            // For a Wintab packet message, WParam is the packet serial number and LParam the
            // context handle.
            uint pktID = (uint)args.Message.WParam;
            WintabPacket pkt = _data.GetDataPacket((uint)args.Message.LParam, pktID);
            long currentMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            // Times are relative to the first packet: a first packet at 1,000,000 ms gets Time 0,
            // and one at 1,000,015 gets 15.
            if (_nFirstPenDataMilliseconds == 0)
            {
                _nFirstPenDataMilliseconds = currentMilliseconds;
                currentMilliseconds = 0;
            }
            else
            {
                currentMilliseconds -= _nFirstPenDataMilliseconds;
            }
            // After CloseCurrentContext, _context is null and late packets are dropped.
            if (_context != null && pkt.pkContext == (uint)_context.HCtx)
            {
                // Pen and Writing are true for every packet, and Pressure is the raw normal
                // pressure.
                var newData = new PenData()
                {
                    Pressure = pkt.pkNormalPressure,
                    Pen = true,
                    Writing = true,
                    X = pkt.pkX,
                    Y = pkt.pkY,
                    Time = currentMilliseconds
                };

                ProcessNewPenData(newData);
            }
        }

        /// <summary>
        /// Closes the context and detaches the packet handler; errors are only logged, and if Close
        /// throws, both fields keep their values.
        /// </summary>
        private void CloseCurrentContext()
        {
            try
            {
                if (_context != null)
                {
                    _context.Close();
                    _context = null;
                    _data.ClearWTPacketEventHandler();
                    _data = null;
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error("Error closing wintab context:" + ex.ToString());
            }
        }

        /// <summary>
        /// Sends one PenData socket message with a JSON payload per sample; nothing is sent without
        /// a web socket or while sending is disabled.
        /// </summary>
        protected virtual void ProcessNewPenData(PenData penData)
        {
            LOGGER.Trace("ProcessNewPenData...");
            if (!IsWebSocketAvailable())
                return;

            if (!_bSendPenData)
            {
                LOGGER.Debug("Sending pen data via web socket is currently disabled. Send start signing command from client to enable it!");
                return;
            }

            // convert data object to string
            string data = String.Empty;
            try
            {
                data = JsonConvert.SerializeObject(penData);
                LOGGER.Trace($"    PenData is: {data}");
            }
            catch (Exception ex)
            {
                // If serialization fails, the message still goes out, with an empty data string.
                LOGGER.Error($"Exception when serializing pen data:", ex);
            }

            // build and send socket message
            SocketMessage message = new SocketMessage(MessageType.PenData, String.Empty, data);
            _server.WebSocket.SendMessage(message);
        }

        #region ISigningDeviceController-Methods

        CommandResponse ISigningDeviceController.Connect()
        {
            LOGGER.Debug("Empty Connect method called.");
            // Closes any leftover context and starts the client check timer when one is
            // configured.
            CloseCurrentContext();
            _clientAliveCheckTimer?.Start();
            return new CommandResponse(true, "Successfully connected.");
        }

        CommandResponse ISigningDeviceController.PutDocument(byte[] document)
        {
            LOGGER.Debug("Empty PutDocument method called.");
            CloseCurrentContext();
            return new CommandResponse(true, "Command ignored, not applicable.");
        }

        CommandResponse ISigningDeviceController.DisplayImage(string strImageBase64)
        {
            LOGGER.Debug("Empty DisplayImage method called.");
            CloseCurrentContext();
            return new CommandResponse(true, "Command ignored, not applicable.");
        }

        CommandResponse ISigningDeviceController.StartSigning(string strCommandData)
        {
            LOGGER.Debug("StartSigning method called with command data \"" + strCommandData + "\". Checking command handler...");

            // Resets the time base, enables sending and replaces any open context with a new
            // digitizer context; it reports success even if opening failed and null came back.
            _bSendPenData = true;
            _nFirstPenDataMilliseconds = 0;
            CloseCurrentContext();
            _context = OpenQueryDigitizerContext(true);
            return new CommandResponse(true, "Ready for signing.");
        }

        CommandResponse ISigningDeviceController.CancelSigning()
        {
            LOGGER.Debug("CancelSigning method called. Checking command handler...");

            // Disables sending and closes the context, so no further samples are forwarded.
            _bSendPenData = false;
            CloseCurrentContext();
            return new CommandResponse(true, "Signing successfully stopped.");
        }

        CommandResponse ISigningDeviceController.UndoSignature()
        {
            LOGGER.Debug("UndoSignature method called. Checking command handler...");

            // Restarts the time base and closes the context; sending stays enabled, but no packets
            // come until StartSigning opens a new context.
            _nFirstPenDataMilliseconds = 0;
            CloseCurrentContext();
            return new CommandResponse(true, "Signature undo success.");
        }

        CommandResponse ISigningDeviceController.CommitSignature()
        {
            LOGGER.Debug("CommitSignature method called. Checking command handler...");

            // Only closes the context; the sending flag is left as it was.
            CloseCurrentContext();
            return new CommandResponse(true, "Signature successfully committed.");
        }

        CommandResponse ISigningDeviceController.Disconnect()
        {
            LOGGER.Debug("Disconnect method called.");
            CloseCurrentContext();
            return new CommandResponse(true, "Successfully disconnected.");
        }

        void ISigningDeviceController.HandleClientIsAlive()
        {
            LOGGER.Debug("HandleClientIsAlive method called.");
            // A client answer cancels the pending timeout; without a configured timeout, this does
            // nothing.
            _clientAliveResponseTimer?.Stop();
        }

        void ISigningDeviceController.SetNewCheckboxState(string strNotificationData)
        {
            LOGGER.Warn("Unexpected call of empty SetNewCheckboxState method with notification data string \"" + strNotificationData + "\" not applicable for Wintab signing device. Ignoring new checkbox state.");
        }

        void ISigningDeviceController.SetNewTextFieldValue(string strNotificationData)
        {
            LOGGER.Warn("Unexpected call of empty SetNewTextFieldValue method with notification data string \"" + strNotificationData + "\" not applicable for Wintab signing device. Ignoring new text field value.");
        }

        #endregion

        #region ISigningDeviceController-Timer-Methods

        /// <summary>
        /// This runs on a timer thread. A successful send starts the response timer; the client's
        /// answer (HandleClientIsAlive) stops it.
        /// </summary>
        private void OnCheckClientAlive(System.Object source, ElapsedEventArgs e)
        {
            if (!IsWebSocketAvailable())
                return;

            LOGGER.Trace("### Sending client alive check... ###");
            // The response timer starts only when the check message was sent, so a failed send
            // starts no timeout.
            if (_server.WebSocket.SendMessage(new SocketMessage(MessageType.ClientAliveCheck, String.Empty, String.Empty)))
            {
                if (_clientAliveResponseTimer != null)
                {
                    LOGGER.Trace("Starting client alive check response timer.");
                    _clientAliveResponseTimer.Start();
                }
            }
        }

        private void OnClientAliveTimeout(System.Object source, ElapsedEventArgs e)
        {
            LOGGER.Warn("Client is dead! Resetting sign pad.");
            // Records whether the client went silent while pen data sending was enabled.
            _bUnexpectedDisconnection = _bSendPenData;
        }
        #endregion
    }
}
