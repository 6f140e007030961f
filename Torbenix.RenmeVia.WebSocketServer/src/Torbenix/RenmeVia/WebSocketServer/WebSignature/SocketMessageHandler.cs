using System;
using System.Runtime.CompilerServices;
using Common.Logging;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature
{
  public abstract class SocketMessageHandler
  {
    private static readonly ILog LOGGER = LogManager.GetLogger<SocketMessageHandler>();

    public delegate string SimpleCommandHandler();

    public delegate string SaveCommandHandler(string strData);

    public delegate string QueryCommandHandler(out string strData);

    public delegate string QueryCommandHandlerWithArguments(string strArguments, out string strData);

    public delegate void NotificationHandler(string strData);

    internal CommandResponse HandleSocketCommand(
      Delegate handler,
      string strCommandData = null,
      [CallerMemberName] string strCallerMethod = "")
    {
      if (handler == (Delegate) null)
      {
        SocketMessageHandler.LOGGER.Warn((object) ("No command handler registered for \"" + strCallerMethod + "\"! Ignoring command!"));
        return new CommandResponse(false, "No handler registered for this command at the socket server!");
      }
      SocketMessageHandler.LOGGER.Debug((object) string.Format("A {0} for \"{1}\" is registered. Calling it...", (object) ((object) handler).GetType(), (object) strCallerMethod));
      try
      {
        switch (handler)
        {
          case SocketMessageHandler.SimpleCommandHandler _:
            string strData1 = ((SocketMessageHandler.SimpleCommandHandler) handler)();
            SocketMessageHandler.LOGGER.Debug((object) ("SimpleCommandHandler returned: " + strData1));
            return new CommandResponse(true, strData1);
          case SocketMessageHandler.QueryCommandHandler _:
            string str1 = ((SocketMessageHandler.QueryCommandHandler) handler)(out strData1);
            SocketMessageHandler.LOGGER.Debug((object) ("QueryCommandHandler returned: \"" + str1 + "\" and a data string of " + (strData1 == null ? "null" : "length " + strData1.Length.ToString()) + "."));
            return new CommandResponse(true, str1, strData1);
          case SocketMessageHandler.QueryCommandHandlerWithArguments _:
            string str2 = ((SocketMessageHandler.QueryCommandHandlerWithArguments) handler)(strCommandData, out strData1);
            SocketMessageHandler.LOGGER.Debug((object) ("QueryCommandHandlerWithArguments returned: \"" + str2 + "\" and a data string of " + (strData1 == null ? "null" : "length " + strData1.Length.ToString()) + "."));
            return new CommandResponse(true, str2, strData1);
          case SocketMessageHandler.SaveCommandHandler _:
            string strData2 = ((SocketMessageHandler.SaveCommandHandler) handler)(strCommandData);
            SocketMessageHandler.LOGGER.Debug((object) ("SaveCommandHandler returned: " + strData2));
            return new CommandResponse(true, strData2);
          default:
            SocketMessageHandler.LOGGER.Error((object) string.Format("Unsupported command handler {0} for \"{1}\"!", (object) ((object) handler).GetType(), (object) strCallerMethod));
            return new CommandResponse(false, "Unsupported command handler type registered!");
        }
      }
      catch (Exception ex)
      {
        SocketMessageHandler.LOGGER.Error((object) string.Format("{0} for \"{1}\" threw an exception!", (object) ((object) handler).GetType(), (object) strCallerMethod), ex);
        return new CommandResponse(false, ex.Message);
      }
    }

    internal void HandleSocketNotification(Delegate handler, string strNotificationData, [CallerMemberName] string strCallerMethod = "")
    {
      if (handler == (Delegate) null)
      {
        SocketMessageHandler.LOGGER.Warn((object) ("No notification handler registered for \"" + strCallerMethod + "\"! Ignoring notification!"));
      }
      else
      {
        SocketMessageHandler.LOGGER.Debug((object) string.Format("A {0} for \"{1}\" is registered. Calling it...", (object) ((object) handler).GetType(), (object) strCallerMethod));
        try
        {
          if (handler is SocketMessageHandler.NotificationHandler)
          {
            ((SocketMessageHandler.NotificationHandler) handler)(strNotificationData);
            SocketMessageHandler.LOGGER.Debug((object) "NotificationHandler successfully executed.");
          }
          else
            SocketMessageHandler.LOGGER.Error((object) string.Format("Unsupported notification handler {0} for \"{1}\"!", (object) ((object) handler).GetType(), (object) strCallerMethod));
        }
        catch (Exception ex)
        {
          SocketMessageHandler.LOGGER.Error((object) string.Format("{0} for \"{1}\" threw an exception!", (object) ((object) handler).GetType(), (object) strCallerMethod), ex);
          throw;
        }
      }
    }
  }
}
