/*
 * Hosts a Fleck WebSocket server for the web signature front end. It parses incoming JSON text
 * frames as SocketMessage objects and routes them by type to a handler. Commands go either to the
 * signing device controller exposed by the WebSignatureSocketServer or to the server's own core
 * methods. Each command's JSON CommandResponse is sent back on the connection the request arrived
 * on. SendMessage and SendBinary push unsolicited data to the most recently opened connection.
 * Every signing-device call first checks that the server currently holds a controller, because
 * with a dynamic device type the CONNECT command creates it from the type the client sends.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using System.Security.Authentication;
using Common.Logging;
using Fleck;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;
using System.Security.Cryptography.X509Certificates;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature
{
  /// <summary>
  /// Owns the listening Fleck server and the latest client connection; listening starts in the
  /// constructor and stops in Dispose.
  /// </summary>
  internal class SocketController : IDisposable
  {
    public static ILog LOGGER = LogManager.GetLogger<SocketController>();
    private readonly WebSignatureSocketServer _server;
    /// <summary>
    /// Overwritten by every newly accepted connection, so it always points at the latest client;
    /// while no client has connected it is null, and SendMessage and SendBinary then return false.
    /// </summary>
    private IWebSocketConnection _connection;
    private Fleck.WebSocketServer _socket;
    /// <summary>
    /// One shared failure response, returned by HandleSigningDeviceCommand whenever _server has no
    /// signing device controller.
    /// </summary>
    private readonly CommandResponse _signingDeviceControllerNotAvailableResult = new CommandResponse(false, "Signing device controller not available!");

    public SocketController(IPAddress ipAddress, int nPort, WebSignatureSocketServer server, X509Certificate2 certificate = null)
    {
      // FleckLog.LogAction is static, so this redirect of Fleck's internal logging applies to the
      // whole process and is replaced each time a SocketController is built; Fleck's Debug level
      // maps to Trace, and any level not listed maps to Info.
      FleckLog.LogAction = (level, message, ex) =>
      {
        message = "[FleckLog]: " + message;
        switch (level)
        {
          case Fleck.LogLevel.Debug:
            SocketController.LOGGER.Trace(message, ex);
            break;
          case Fleck.LogLevel.Warn:
            SocketController.LOGGER.Warn(message, ex);
            break;
          case Fleck.LogLevel.Error:
            SocketController.LOGGER.Error(message, ex);
            break;
          default:
            SocketController.LOGGER.Info(message, ex);
            break;
        }
      };
      // The message handlers dereference _server without rechecking, so a null server is rejected
      // here.
      this._server = server != null ? server : throw new ArgumentNullException("server");
      string strScheme = "ws";
      if (certificate != null)
        strScheme += "s";
      string uri = strScheme + "://" + ipAddress.ToString() + ":" + nPort.ToString();
      SocketController.LOGGER.Info("Trying to create new web socket using " + uri + "...");
      // TLS is limited to versions 1.1 and 1.2, and Certificate stays null for plain ws.
      this._socket = new Fleck.WebSocketServer(uri, true)
      {
        Certificate = certificate,
        EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12
      };
      SocketController.LOGGER.Debug("Configuring web socket...");
      // Start begins listening and runs this callback once per accepted connection; the handlers
      // capture that connection, so replies still reach the sender after _connection has moved on
      // to a newer client.
      this._socket.Start(connection =>
      {
        connection.OnOpen = () => SocketController.LOGGER.Info("Opening socket connection from " + SocketController.GetClientSocketInfo(connection) + ".");
        connection.OnClose = () => SocketController.LOGGER.Info("Closing socket connection from " + SocketController.GetClientSocketInfo(connection) + ".");
        connection.OnMessage = message => this.HandleIncomingMessage(message, connection);
        connection.OnBinary = binary => this.HandleIncomingBinary(binary, connection);
        this._connection = connection;
      });
      SocketController.LOGGER.Info("Web socket successfully created and configured.");
    }

    /// <summary>
    /// Closes the underlying listener socket before disposing the Fleck server; setting _socket to
    /// null makes later calls return at once.
    /// </summary>
    public void Dispose()
    {
      if (this._socket == null)
        return;
      SocketController.LOGGER.Debug("Disposing of web socket.");
      this._socket.ListenerSocket.Close();
      this._socket.Dispose();
      this._socket = null;
    }

    /// <summary>
    /// Serializes the message to JSON and sends it as a text frame to _connection, returning true
    /// only when Send finishes without an exception. With bDoUncriticalLogging false, the banner
    /// and progress logs are skipped, but errors are still logged.
    /// </summary>
    public bool SendMessage(SocketMessage message, bool bDoUncriticalLogging = true)
    {
      if (bDoUncriticalLogging)
        SocketController.LOGGER.Info("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ OUTGOING MESSAGE ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
      string strSerializedMessage = string.Empty;
      try
      {
        if (bDoUncriticalLogging)
          SocketController.LOGGER.Debug("Got message to send. Serializing it...");
        strSerializedMessage = JsonConvert.SerializeObject(message);
      }
      catch (Exception ex)
      {
        // The error log prints "null" for the message fields when message itself is null, so the
        // log call does not throw.
        SocketController.LOGGER.ErrorFormat("Exception when serializing message for sending to client on {0}.!\r\nMessage was \"{1}\" (Type: {2})!", ex, new object[3]
        {
          SocketController.GetClientSocketInfo(this._connection),
          message == null ? "null" : message.Message,
          message == null ? "null" : message.TypeString
        });
        return false;
      }
      if (this._connection != null)
      {
        try
        {
          if (bDoUncriticalLogging)
            SocketController.LOGGER.Info("Sending message \"" + strSerializedMessage + "\" to web socket client on " + SocketController.GetClientSocketInfo(this._connection) + "...");
          this._connection.Send(strSerializedMessage);
          if (bDoUncriticalLogging)
            SocketController.LOGGER.Info("Message successfully sent to client.");
          return true;
        }
        catch (Exception ex)
        {
          SocketController.LOGGER.Error("Exception when sending message to client on " + SocketController.GetClientSocketInfo(this._connection) + "!\r\nMessage was \"" + strSerializedMessage + "\"!", ex);
        }
      }
      else
        SocketController.LOGGER.Error("Message not sent to client, since socket has not been opened! (Message: " + strSerializedMessage + ")");
      return false;
    }

    /// <summary>
    /// Sends raw bytes as a binary frame to _connection. Null data, a missing connection or a send
    /// exception each return false; only a completed Send returns true.
    /// </summary>
    public bool SendBinary(byte[] binary)
    {
      SocketController.LOGGER.Info("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ OUTGOING BINARY ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
      if (binary == null)
      {
        SocketController.LOGGER.Error("Trying to send null binary data to web socket! Ignoring send request.");
        return false;
      }
      if (this._connection == null)
      {
        SocketController.LOGGER.Error("Binary data not sent to client, since socket has not been opened!");
      }
      else
      {
        try
        {
          SocketController.LOGGER.Info(string.Format("Sending binary data of length {0} to web socket client on {1}...", binary.Length, SocketController.GetClientSocketInfo(this._connection)));
          this._connection.Send(binary);
          SocketController.LOGGER.Info("Binary data successfully sent to client.");
          return true;
        }
        catch (Exception ex)
        {
          SocketController.LOGGER.Error("Exception when sending binary data to client on " + SocketController.GetClientSocketInfo(this._connection) + "!", ex);
        }
      }
      return false;
    }

    /// <summary>
    /// Handles text frames. The frame is deserialized into a SocketMessage, and either a thrown
    /// exception or a null result sends a failure CommandResponse back on socketUsed. A valid
    /// message is then dispatched on its Type.
    /// </summary>
    private void HandleIncomingMessage(string strMessage, IWebSocketConnection socketUsed)
    {
      SocketController.LOGGER.Info("---------------------------------------------- INCOMING MESSAGE ----------------------------------------------");
      SocketController.LOGGER.Debug("Incoming message from client on " + SocketController.GetClientSocketInfo(socketUsed) + ": " + strMessage);
      SocketMessage socketMessage = null;
      // Used only to name the expected type in log and error text.
      string assemblyQualifiedName = typeof (SocketMessage).AssemblyQualifiedName;
      try
      {
        socketMessage = JsonConvert.DeserializeObject<SocketMessage>(strMessage);
        if (socketMessage == null)
          SocketController.LOGGER.Error("Deserializing incoming message \"" + strMessage + "\" as JSON representation of " + assemblyQualifiedName + " resulted in null object! Message ignored.");
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error("Exception when interpreting received message \"" + strMessage + "\" as JSON representation of " + assemblyQualifiedName + "! Message ignored.", ex);
      }
      if (socketMessage == null)
      {
        SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, "Invalid message format! Message must be a valid JSON representation of " + assemblyQualifiedName + "!"));
      }
      else
      {
        // Alive checks and notifications send no reply. Only commands and rejected messages get a
        // CommandResponse.
        switch (socketMessage.Type)
        {
          case MessageType.ClientAliveCheck:
            SocketController.LOGGER.Info("Client alive check response received. Notifying SigningDeviceController.");
            if (this.IsSigningDeviceControllerAvailable())
            {
              this._server.SigningDevice.HandleClientIsAlive();
              break;
            }
            SocketController.LOGGER.Warn("SigningDeviceController not available! Not propagating client alive check response!");
            break;
          case MessageType.Command:
            this.HandleIncomingCommand(socketMessage, socketUsed);
            break;
          case MessageType.Notification:
            this.HandleIncomingNotification(socketMessage, socketUsed);
            break;
          default:
            // Covers any Type outside the three handled values; the client gets the same text as
            // the log, listing the accepted type names.
            string message = string.Format("Invalid message type \"{0}\" received! Message ignored. Currently, only messages of type \"{1}\", \"{2}\" and \"{3}\" can be sent to the WebSocketServer.", socketMessage.TypeString, Enum.GetName(typeof (MessageType), MessageType.Command), Enum.GetName(typeof (MessageType), MessageType.Notification), Enum.GetName(typeof (MessageType), MessageType.ClientAliveCheck));
            SocketController.LOGGER.ErrorFormat(message, Array.Empty<object>());
            SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, message));
            break;
        }
      }
    }

    /// <summary>
    /// Resolves message.Message to a Command enum name and routes it by its numeric position.
    /// Values above SIGNING_DEVICE_COMMAND_BASE are run through the signing device, and all others
    /// go to core methods on _server. Unparsable text gets an "INVALID COMMAND" failure reply.
    /// </summary>
    private void HandleIncomingCommand(SocketMessage message, IWebSocketConnection socketUsed)
    {
      Command command;
      // Enum.TryParse is case-sensitive here and also accepts numeric text, so "5" parses to
      // whatever value 5 is, defined or not.
      if (!Enum.TryParse<Command>(message.Message, out command))
      {
        SocketController.LOGGER.Error("Invalid command received: \"" + message.Message + "\"! Ignoring it.");
        SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, "INVALID COMMAND \"" + message.Message + "\"!"));
      }
      else
      {
        CommandResponse commandResponse = null;
        // The routing depends on enum order, so a device command must be declared after
        // SIGNING_DEVICE_COMMAND_BASE and a core command before or at it.
        if (command > Command.SIGNING_DEVICE_COMMAND_BASE)
        {
          SocketController.LOGGER.Info(string.Format("{0} command received. Trying to handle it by signing device...", command));
          switch (command)
          {
            case Command.CONNECT:
              // With the Dynamic setting, message.Data must carry a SigningDeviceType name, such
              // as one of that enum's members, before any controller exists to connect.
              if (this._server.Configuration.SigningDeviceType == WebSignature.Configuration.SigningDeviceType.Dynamic)
              {
                SocketController.LOGGER.Info("  We have a dynamic signing device type setting. Checking actual device type to use...");
                WebSignature.Configuration.SigningDeviceType signingDeviceType;
                if (string.IsNullOrEmpty(message.Data) || !Enum.TryParse<WebSignature.Configuration.SigningDeviceType>(message.Data, out signingDeviceType))
                {
                  SocketController.LOGGER.Error("Cannot parse \"" + message.Data + "\" as valid signing device type! Valid type is required since SigningDeviceType is set as Dynamic in application settings!");
                  commandResponse = new CommandResponse(false, "Signing device type must be specified in connect command when having dynamic signing device type as application setting!");
                  // This break leaves the outer switch with the error response set, so Connect is
                  // never attempted.
                  break;
                }
                // Must run before HandleSigningDeviceCommand below, because that call checks
                // _server.SigningDevice and would otherwise return the "not available" response.
                this._server.InstantiateSigningDeviceController(signingDeviceType);
              }
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.Connect());
              break;
            case Command.START_SIGNING:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.StartSigning(message.Data));
              break;
            case Command.CANCEL_SIGNING:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.CancelSigning());
              break;
            case Command.UNDO_SIGNATURE:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.UndoSignature());
              break;
            case Command.COMMIT_SIGNATURE:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.CommitSignature());
              break;
            case Command.DISPLAY_IMAGE:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.DisplayImage(message.Data));
              break;
            case Command.DISCONNECT:
              commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.Disconnect());
              break;
            default:
              SocketController.LOGGER.Error(string.Format("Unhandled command received: \"{0}\"! Ignoring it.", command));
              commandResponse = new CommandResponse(false, string.Format("Command \"{0}\" not handled by server!", command));
              break;
          }
        }
        else
        {
          SocketController.LOGGER.Info(string.Format("{0} command received. Trying to handle it by core module...", command));
          // This switch has no default, so a command with no matching case leaves commandResponse
          // null; that is logged below and nothing is sent.
          switch (command)
          {
            case Command.GET_PDFJS_BASE_DIRECTORY:
              commandResponse = this._server.GetPdfjsBaseDirectory();
              break;
            case Command.GET_DOCUMENT:
              commandResponse = this._server.GetDocument();
              break;
            case Command.GET_CONFIGURATION:
              commandResponse = this._server.GetConfiguration();
              break;
            case Command.GET_SIGNING_DISPLAY_LAYOUT:
              commandResponse = this._server.GetSigningDisplayLayout(message.Data);
              break;
            case Command.TOGGLE_SECOND_SCREEN:
              commandResponse = this._server.ToggleSecondScreen();
              break;
            case Command.RESET_ALL_SIGNATURES:
              commandResponse = this._server.ResetAllSignatures();
              break;
            case Command.PRINT_DOCUMENT:
              commandResponse = this._server.PrintDocument(message.Data);
              break;
            case Command.SAVE_FIELDS_DATA:
              commandResponse = this._server.SaveFieldsData(message.Data);
              break;
            case Command.FINALIZE_DOCUMENT:
              commandResponse = this._server.FinalizeDocument(message.Data);
              break;
            case Command.QUIT_APPLICATION:
              commandResponse = this._server.QuitApplication(message.Data);
              break;
          }
        }
        // A null response means no reply goes to the client, only an Info log.
        if (commandResponse == null)
        {
          SocketController.LOGGER.Info("Command returned no response.");
        }
        else
        {
          // Stamps the reply with the command's enum name, e.g. "CONNECT", before it is
          // serialized.
          commandResponse.Command = command.ToString();
          SocketController.SendCommandResponse(socketUsed, commandResponse);
        }
      }
    }

    /// <summary>
    /// Parses message.Message as a Notification name and forwards the data to the signing device.
    /// Unknown names are only logged, and the client never gets a reply.
    /// </summary>
    private void HandleIncomingNotification(SocketMessage message, IWebSocketConnection socketUsed)
    {
      Notification notification;
      if (!Enum.TryParse<Notification>(message.Message, out notification))
      {
        SocketController.LOGGER.Error("Invalid notification received: \"" + message.Message + "\"! Ignoring it.");
      }
      else
      {
        switch (notification)
        {
          case Notification.CHANGED_CHECKBOX_STATE:
            this.HandleSigningDeviceNotification(() => this._server.SigningDevice.SetNewCheckboxState(message.Data));
            break;
          case Notification.CHANGED_TEXTFIELD_VALUE:
            this.HandleSigningDeviceNotification(() => this._server.SigningDevice.SetNewTextFieldValue(message.Data));
            break;
          default:
            SocketController.LOGGER.Error(string.Format("Unhandled notification received: \"{0}\"! Ignoring it.", notification));
            break;
        }
      }
    }

    /// <summary>
    /// Every binary frame is treated as a document upload. The bytes go to
    /// SigningDevice.PutDocument, and the reply is labelled PUT_DOCUMENT.
    /// </summary>
    private void HandleIncomingBinary(byte[] binary, IWebSocketConnection socketUsed)
    {
      SocketController.LOGGER.Info("---------------------------------------------- INCOMING BINARY ----------------------------------------------");
      SocketController.LOGGER.Debug("Incoming binary data from client on " + SocketController.GetClientSocketInfo(socketUsed) + ". Propagating to SigningDeviceController as PDF document...");
      CommandResponse commandResponse = this.HandleSigningDeviceCommand(() => this._server.SigningDevice.PutDocument(binary));
      if (commandResponse == null)
      {
        SocketController.LOGGER.Info("Command returned no response.");
      }
      else
      {
        commandResponse.Command = Command.PUT_DOCUMENT.ToString();
        SocketController.SendCommandResponse(socketUsed, commandResponse);
      }
    }

    /// <summary>
    /// The handler runs only when a controller exists. Otherwise the shared
    /// _signingDeviceControllerNotAvailableResult instance comes back, and its Command field is
    /// then overwritten by whichever caller stamps it.
    /// </summary>
    private CommandResponse HandleSigningDeviceCommand(Func<CommandResponse> commandHandler)
    {
      return !this.IsSigningDeviceControllerAvailable() ? this._signingDeviceControllerNotAvailableResult : commandHandler();
    }

    private void HandleSigningDeviceNotification(Action notificationHandler)
    {
      if (this.IsSigningDeviceControllerAvailable())
        notificationHandler();
      else
        SocketController.LOGGER.Warn("Not handling a signing device notification, since no signing device controller is available!");
    }

    /// <summary>
    /// Formats "ip:port" for logs, falling back to "unknown socket" when the connection or its
    /// ConnectionInfo is null, so logging never throws here.
    /// </summary>
    private static string GetClientSocketInfo(IWebSocketConnection socket)
    {
      return socket != null && socket.ConnectionInfo != null ? string.Format("{0}:{1}", socket.ConnectionInfo.ClientIpAddress, socket.ConnectionInfo.ClientPort) : "unknown socket";
    }

    /// <summary>
    /// Null _server is logged as an error. A missing SigningDevice is logged only at Debug level,
    /// because with a dynamic device type that is expected before CONNECT.
    /// </summary>
    private bool IsSigningDeviceControllerAvailable()
    {
      if (this._server == null)
      {
        SocketController.LOGGER.Error("Application object not set in FleckSocket instance!");
        return false;
      }
      if (this._server.SigningDevice != null)
        return true;
      SocketController.LOGGER.Debug("SigningDeviceController object not set in FleckSocket's application instance. Maybe a dynamic signing device.");
      return false;
    }

    /// <summary>
    /// Serializes the response and sends it on the given connection. Failures in either step are
    /// logged and swallowed, so callers never see an exception or a result.
    /// </summary>
    private static void SendCommandResponse(IWebSocketConnection socketUsed, CommandResponse commandResponse)
    {
      string message = string.Empty;
      try
      {
        SocketController.LOGGER.Debug("Serializing command response...");
        message = JsonConvert.SerializeObject(commandResponse);
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error(string.Format("Exception when serializing the following command response:\r\nSuccess = {0}, Message = \"{1}\", Data = \"{2}\"!", commandResponse.Success, commandResponse.Message, commandResponse.Data), ex);
      }
      try
      {
        SocketController.LOGGER.Info("Command response is \"" + message + "\". Sending it back to client on " + SocketController.GetClientSocketInfo(socketUsed) + "...");
        socketUsed.Send(message);
        SocketController.LOGGER.Info("Command response successfully sent back to client.");
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error("Exception when sending command response back to client on " + SocketController.GetClientSocketInfo(socketUsed) + ".!\r\nCommand response is \"" + message + "\"!", ex);
      }
    }
  }
}
