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
  internal class SocketController : IDisposable
  {
    public static ILog LOGGER = LogManager.GetLogger<SocketController>();
    private readonly WebSignatureSocketServer _server;
    private IWebSocketConnection _connection;
    private Fleck.WebSocketServer _socket;
    private readonly CommandResponse _signingDeviceControllerNotAvailableResult = new CommandResponse(false, "Signing device controller not available!");

    public SocketController(IPAddress ipAddress, int nPort, WebSignatureSocketServer server, X509Certificate2 certificate = null)
    {
      FleckLog.LogAction = (Action<Fleck.LogLevel, string, Exception>) ((level, message, ex) =>
      {
        message = "[FleckLog]: " + message;
        switch (level)
        {
          case Fleck.LogLevel.Debug:
            SocketController.LOGGER.Trace((object) message, ex);
            break;
          case Fleck.LogLevel.Warn:
            SocketController.LOGGER.Warn((object) message, ex);
            break;
          case Fleck.LogLevel.Error:
            SocketController.LOGGER.Error((object) message, ex);
            break;
          default:
            SocketController.LOGGER.Info((object) message, ex);
            break;
        }
      });
      this._server = server != null ? server : throw new ArgumentNullException("server");
      string str = "ws";
      if (certificate != null)
        str += "s";
      string uri = str + "://" + ipAddress.ToString() + ":" + nPort.ToString();
      SocketController.LOGGER.Info((object) ("Trying to create new web socket using " + uri + "..."));
      this._socket = new Fleck.WebSocketServer(uri, true)
      {
        Certificate = certificate,
        EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12
      };
      SocketController.LOGGER.Debug((object) "Configuring web socket...");
      this._socket.Start((Action<IWebSocketConnection>) (connection =>
      {
        connection.OnOpen = (Action) (() => SocketController.LOGGER.Info((object) ("Opening socket connection from " + SocketController.GetClientSocketInfo(connection) + ".")));
        connection.OnClose = (Action) (() => SocketController.LOGGER.Info((object) ("Closing socket connection from " + SocketController.GetClientSocketInfo(connection) + ".")));
        connection.OnMessage = (Action<string>) (message => this.HandleIncomingMessage(message, connection));
        connection.OnBinary = (Action<byte[]>) (binary => this.HandleIncomingBinary(binary, connection));
        this._connection = connection;
      }));
      SocketController.LOGGER.Info((object) "Web socket successfully created and configured.");
    }

    public void Dispose()
    {
      if (this._socket == null)
        return;
      SocketController.LOGGER.Debug((object) "Disposing of web socket.");
      this._socket.ListenerSocket.Close();
      this._socket.Dispose();
      this._socket = (Fleck.WebSocketServer) null;
    }

    public bool SendMessage(SocketMessage message, bool bDoUncriticalLogging = true)
    {
      if (bDoUncriticalLogging)
        SocketController.LOGGER.Info((object) "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ OUTGOING MESSAGE ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
      string message1 = string.Empty;
      try
      {
        if (bDoUncriticalLogging)
          SocketController.LOGGER.Debug((object) "Got message to send. Serializing it...");
        message1 = JsonConvert.SerializeObject((object) message);
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.ErrorFormat("Exception when serializing message for sending to client on {0}.!\r\nMessage was \"{1}\" (Type: {2})!", ex, new object[3]
        {
          (object) SocketController.GetClientSocketInfo(this._connection),
          (object) (message == null ? "null" : message.Message),
          (object) (message == null ? "null" : message.TypeString)
        });
        return false;
      }
      if (this._connection != null)
      {
        try
        {
          if (bDoUncriticalLogging)
            SocketController.LOGGER.Info((object) ("Sending message \"" + message1 + "\" to web socket client on " + SocketController.GetClientSocketInfo(this._connection) + "..."));
          this._connection.Send(message1);
          if (bDoUncriticalLogging)
            SocketController.LOGGER.Info((object) "Message successfully sent to client.");
          return true;
        }
        catch (Exception ex)
        {
          SocketController.LOGGER.Error((object) ("Exception when sending message to client on " + SocketController.GetClientSocketInfo(this._connection) + "!\r\nMessage was \"" + message1 + "\"!"), ex);
        }
      }
      else
        SocketController.LOGGER.Error((object) ("Message not sent to client, since socket has not been opened! (Message: " + message1 + ")"));
      return false;
    }

    public bool SendBinary(byte[] binary)
    {
      SocketController.LOGGER.Info((object) "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ OUTGOING BINARY ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
      if (binary == null)
      {
        SocketController.LOGGER.Error((object) "Trying to send null binary data to web socket! Ignoring send request.");
        return false;
      }
      if (this._connection == null)
      {
        SocketController.LOGGER.Error((object) "Binary data not sent to client, since socket has not been opened!");
      }
      else
      {
        try
        {
          SocketController.LOGGER.Info((object) string.Format("Sending binary data of length {0} to web socket client on {1}...", (object) binary.Length, (object) SocketController.GetClientSocketInfo(this._connection)));
          this._connection.Send(binary);
          SocketController.LOGGER.Info((object) "Binary data successfully sent to client.");
          return true;
        }
        catch (Exception ex)
        {
          SocketController.LOGGER.Error((object) ("Exception when sending binary data to client on " + SocketController.GetClientSocketInfo(this._connection) + "!"), ex);
        }
      }
      return false;
    }

    private void HandleIncomingMessage(string strMessage, IWebSocketConnection socketUsed)
    {
      SocketController.LOGGER.Info((object) "---------------------------------------------- INCOMING MESSAGE ----------------------------------------------");
      SocketController.LOGGER.Debug((object) ("Incoming message from client on " + SocketController.GetClientSocketInfo(socketUsed) + ": " + strMessage));
      SocketMessage socketMessage = (SocketMessage) null;
      string assemblyQualifiedName = typeof (SocketMessage).AssemblyQualifiedName;
      try
      {
        socketMessage = JsonConvert.DeserializeObject<SocketMessage>(strMessage);
        if (socketMessage == null)
          SocketController.LOGGER.Error((object) ("Deserializing incoming message \"" + strMessage + "\" as JSON representation of " + assemblyQualifiedName + " resulted in null object! Message ignored."));
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error((object) ("Exception when interpreting received message \"" + strMessage + "\" as JSON representation of " + assemblyQualifiedName + "! Message ignored."), ex);
      }
      if (socketMessage == null)
      {
        SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, "Invalid message format! Message must be a valid JSON representation of " + assemblyQualifiedName + "!"));
      }
      else
      {
        switch (socketMessage.Type)
        {
          case MessageType.ClientAliveCheck:
            SocketController.LOGGER.Info((object) "Client alive check response received. Notifying SigningDeviceController.");
            if (this.IsSigningDeviceControllerAvailable())
            {
              this._server.SigningDevice.HandleClientIsAlive();
              break;
            }
            SocketController.LOGGER.Warn((object) "SigningDeviceController not available! Not propagating client alive check response!");
            break;
          case MessageType.Command:
            this.HandleIncomingCommand(socketMessage, socketUsed);
            break;
          case MessageType.Notification:
            this.HandleIncomingNotification(socketMessage, socketUsed);
            break;
          default:
            string message = string.Format("Invalid message type \"{0}\" received! Message ignored. Currently, only messages of type \"{1}\", \"{2}\" and \"{3}\" can be sent to the WebSocketServer.", (object) socketMessage.TypeString, (object) Enum.GetName(typeof (MessageType), (object) MessageType.Command), (object) Enum.GetName(typeof (MessageType), (object) MessageType.Notification), (object) Enum.GetName(typeof (MessageType), (object) MessageType.ClientAliveCheck));
            SocketController.LOGGER.ErrorFormat(message, Array.Empty<object>());
            SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, message));
            break;
        }
      }
    }

    private void HandleIncomingCommand(SocketMessage message, IWebSocketConnection socketUsed)
    {
      Command result;
      if (!Enum.TryParse<Command>(message.Message, out result))
      {
        SocketController.LOGGER.Error((object) ("Invalid command received: \"" + message.Message + "\"! Ignoring it."));
        SocketController.SendCommandResponse(socketUsed, new CommandResponse(false, "INVALID COMMAND \"" + message.Message + "\"!"));
      }
      else
      {
        CommandResponse commandResponse = (CommandResponse) null;
        if ((int) result > 10)
        {
          SocketController.LOGGER.Info((object) string.Format("{0} command received. Trying to handle it by signing device...", (object) result));
          switch (result)
          {
            case Command.CONNECT:
              if (this._server.Configuration.SigningDeviceType == WebSignature.Configuration.SigningDeviceType.Dynamic)
              {
                SocketController.LOGGER.Info((object) "  We have a dynamic signing device type setting. Checking actual device type to use...");
                WebSignature.Configuration.SigningDeviceType result1;
                if (string.IsNullOrEmpty(message.Data) || !Enum.TryParse<WebSignature.Configuration.SigningDeviceType>(message.Data, out result1))
                {
                  SocketController.LOGGER.Error((object) ("Cannot parse \"" + message.Data + "\" as valid signing device type! Valid type is required since SigningDeviceType is set as Dynamic in application settings!"));
                  commandResponse = new CommandResponse(false, "Signing device type must be specified in connect command when having dynamic signing device type as application setting!");
                  break;
                }
                this._server.InstantiateSigningDeviceController(result1);
              }
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.Connect()));
              break;
            case Command.START_SIGNING:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.StartSigning(message.Data)));
              break;
            case Command.CANCEL_SIGNING:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.CancelSigning()));
              break;
            case Command.UNDO_SIGNATURE:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.UndoSignature()));
              break;
            case Command.COMMIT_SIGNATURE:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.CommitSignature()));
              break;
            case Command.DISPLAY_IMAGE:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.DisplayImage(message.Data)));
              break;
            case Command.DISCONNECT:
              commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.Disconnect()));
              break;
            default:
              SocketController.LOGGER.Error((object) string.Format("Unhandled command received: \"{0}\"! Ignoring it.", (object) result));
              commandResponse = new CommandResponse(false, string.Format("Command \"{0}\" not handled by server!", (object) result));
              break;
          }
        }
        else
        {
          SocketController.LOGGER.Info((object) string.Format("{0} command received. Trying to handle it by core module...", (object) result));
          switch (result)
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
        if (commandResponse == null)
        {
          SocketController.LOGGER.Info((object) "Command returned no response.");
        }
        else
        {
          commandResponse.Command = result.ToString();
          SocketController.SendCommandResponse(socketUsed, commandResponse);
        }
      }
    }

    private void HandleIncomingNotification(SocketMessage message, IWebSocketConnection socketUsed)
    {
      Notification result;
      if (!Enum.TryParse<Notification>(message.Message, out result))
      {
        SocketController.LOGGER.Error((object) ("Invalid notification received: \"" + message.Message + "\"! Ignoring it."));
      }
      else
      {
        switch (result)
        {
          case Notification.CHANGED_CHECKBOX_STATE:
            this.HandleSigningDeviceNotification((Action) (() => this._server.SigningDevice.SetNewCheckboxState(message.Data)));
            break;
          case Notification.CHANGED_TEXTFIELD_VALUE:
            this.HandleSigningDeviceNotification((Action) (() => this._server.SigningDevice.SetNewTextFieldValue(message.Data)));
            break;
          default:
            SocketController.LOGGER.Error((object) string.Format("Unhandled notification received: \"{0}\"! Ignoring it.", (object) result));
            break;
        }
      }
    }

    private void HandleIncomingBinary(byte[] binary, IWebSocketConnection socketUsed)
    {
      SocketController.LOGGER.Info((object) "---------------------------------------------- INCOMING BINARY ----------------------------------------------");
      SocketController.LOGGER.Debug((object) ("Incoming binary data from client on " + SocketController.GetClientSocketInfo(socketUsed) + ". Propagating to SigningDeviceController as PDF document..."));
      CommandResponse commandResponse = this.HandleSigningDeviceCommand((Func<CommandResponse>) (() => this._server.SigningDevice.PutDocument(binary)));
      if (commandResponse == null)
      {
        SocketController.LOGGER.Info((object) "Command returned no response.");
      }
      else
      {
        commandResponse.Command = Command.PUT_DOCUMENT.ToString();
        SocketController.SendCommandResponse(socketUsed, commandResponse);
      }
    }

    private CommandResponse HandleSigningDeviceCommand(Func<CommandResponse> commandHandler)
    {
      return !this.IsSigningDeviceControllerAvailable() ? this._signingDeviceControllerNotAvailableResult : commandHandler();
    }

    private void HandleSigningDeviceNotification(Action notificationHandler)
    {
      if (this.IsSigningDeviceControllerAvailable())
        notificationHandler();
      else
        SocketController.LOGGER.Warn((object) "Not handling a signing device notification, since no signing device controller is available!");
    }

    private static string GetClientSocketInfo(IWebSocketConnection socket)
    {
      return socket != null && socket.ConnectionInfo != null ? string.Format("{0}:{1}", (object) socket.ConnectionInfo.ClientIpAddress, (object) socket.ConnectionInfo.ClientPort) : "unknown socket";
    }

    private bool IsSigningDeviceControllerAvailable()
    {
      if (this._server == null)
      {
        SocketController.LOGGER.Error((object) "Application object not set in FleckSocket instance!");
        return false;
      }
      if (this._server.SigningDevice != null)
        return true;
      SocketController.LOGGER.Debug((object) "SigningDeviceController object not set in FleckSocket's application instance. Maybe a dynamic signing device.");
      return false;
    }

    private static void SendCommandResponse(IWebSocketConnection socketUsed, CommandResponse commandResponse)
    {
      string message = string.Empty;
      try
      {
        SocketController.LOGGER.Debug((object) "Serializing command response...");
        message = JsonConvert.SerializeObject((object) commandResponse);
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error((object) string.Format("Exception when serializing the following command response:\r\nSuccess = {0}, Message = \"{1}\", Data = \"{2}\"!", (object) commandResponse.Success, (object) commandResponse.Message, (object) commandResponse.Data), ex);
      }
      try
      {
        SocketController.LOGGER.Info((object) ("Command response is \"" + message + "\". Sending it back to client on " + SocketController.GetClientSocketInfo(socketUsed) + "..."));
        socketUsed.Send(message);
        SocketController.LOGGER.Info((object) "Command response successfully sent back to client.");
      }
      catch (Exception ex)
      {
        SocketController.LOGGER.Error((object) ("Exception when sending command response back to client on " + SocketController.GetClientSocketInfo(socketUsed) + ".!\r\nCommand response is \"" + message + "\"!"), ex);
      }
    }
  }
}
