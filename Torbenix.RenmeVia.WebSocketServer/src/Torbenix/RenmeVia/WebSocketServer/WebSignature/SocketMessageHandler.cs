/*
 * Base class that gives derived handlers one way to invoke a registered callback for a socket
 * command or notification. HandleSocketCommand picks the call form from the delegate's runtime
 * type, passes strCommandData to the forms that take input, and returns any out data as the
 * response's Data. The CallerMemberName parameter labels every log line with the calling member's
 * name. Command failures become failed responses, while notification failures are logged and
 * rethrown to the caller.
 */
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

    /// <summary>
    /// A null handler gives a failure response without throwing. A delegate of any type not listed
    /// below gives the "Unsupported" failure.
    /// </summary>
    internal CommandResponse HandleSocketCommand(
      Delegate handler,
      string strCommandData = null,
      [CallerMemberName] string strCallerMethod = "")
    {
      if (handler == null)
      {
        SocketMessageHandler.LOGGER.Warn("No command handler registered for \"" + strCallerMethod + "\"! Ignoring command!");
        return new CommandResponse(false, "No handler registered for this command at the socket server!");
      }
      SocketMessageHandler.LOGGER.Debug(string.Format("A {0} for \"{1}\" is registered. Calling it...", handler.GetType(), strCallerMethod));
      try
      {
        // Any handler that returns normally yields Success true, whatever text it returns; only an
        // exception or an unsupported type yields false.
        switch (handler)
        {
          case SocketMessageHandler.SimpleCommandHandler _:
            string strSimpleMessage = ((SocketMessageHandler.SimpleCommandHandler) handler)();
            SocketMessageHandler.LOGGER.Debug("SimpleCommandHandler returned: " + strSimpleMessage);
            return new CommandResponse(true, strSimpleMessage);
          case SocketMessageHandler.QueryCommandHandler _:
            // E.g. a QueryCommandHandler returning "OK" with strData "abc" gives
            // CommandResponse(true, "OK", "abc") and logs "a data string of length 3".
            string strQueryMessage = ((SocketMessageHandler.QueryCommandHandler) handler)(out string strData);
            SocketMessageHandler.LOGGER.Debug("QueryCommandHandler returned: \"" + strQueryMessage + "\" and a data string of " + (strData == null ? "null" : "length " + strData.Length.ToString()) + ".");
            return new CommandResponse(true, strQueryMessage, strData);
          case SocketMessageHandler.QueryCommandHandlerWithArguments _:
            string strQueryWithArgumentsMessage = ((SocketMessageHandler.QueryCommandHandlerWithArguments) handler)(strCommandData, out strData);
            SocketMessageHandler.LOGGER.Debug("QueryCommandHandlerWithArguments returned: \"" + strQueryWithArgumentsMessage + "\" and a data string of " + (strData == null ? "null" : "length " + strData.Length.ToString()) + ".");
            return new CommandResponse(true, strQueryWithArgumentsMessage, strData);
          case SocketMessageHandler.SaveCommandHandler _:
            string strSaveMessage = ((SocketMessageHandler.SaveCommandHandler) handler)(strCommandData);
            SocketMessageHandler.LOGGER.Debug("SaveCommandHandler returned: " + strSaveMessage);
            return new CommandResponse(true, strSaveMessage);
          default:
            SocketMessageHandler.LOGGER.Error(string.Format("Unsupported command handler {0} for \"{1}\"!", handler.GetType(), strCallerMethod));
            return new CommandResponse(false, "Unsupported command handler type registered!");
        }
      }
      catch (Exception ex)
      {
        // Exceptions are turned into a failed response carrying ex.Message, so the socket client
        // sees the error text.
        SocketMessageHandler.LOGGER.Error(string.Format("{0} for \"{1}\" threw an exception!", handler.GetType(), strCallerMethod), ex);
        return new CommandResponse(false, ex.Message);
      }
    }

    /// <summary>
    /// Runs a NotificationHandler with strNotificationData. A null handler or a different delegate
    /// type is only logged.
    /// </summary>
    internal void HandleSocketNotification(Delegate handler, string strNotificationData, [CallerMemberName] string strCallerMethod = "")
    {
      if (handler == null)
      {
        SocketMessageHandler.LOGGER.Warn("No notification handler registered for \"" + strCallerMethod + "\"! Ignoring notification!");
      }
      else
      {
        SocketMessageHandler.LOGGER.Debug(string.Format("A {0} for \"{1}\" is registered. Calling it...", handler.GetType(), strCallerMethod));
        try
        {
          if (handler is SocketMessageHandler.NotificationHandler)
          {
            ((SocketMessageHandler.NotificationHandler) handler)(strNotificationData);
            SocketMessageHandler.LOGGER.Debug("NotificationHandler successfully executed.");
          }
          else
            SocketMessageHandler.LOGGER.Error(string.Format("Unsupported notification handler {0} for \"{1}\"!", handler.GetType(), strCallerMethod));
        }
        catch (Exception ex)
        {
          SocketMessageHandler.LOGGER.Error(string.Format("{0} for \"{1}\" threw an exception!", handler.GetType(), strCallerMethod), ex);
          // Unlike commands, a failing notification handler's exception propagates to the caller
          // after logging.
          throw;
        }
      }
    }
  }
}
