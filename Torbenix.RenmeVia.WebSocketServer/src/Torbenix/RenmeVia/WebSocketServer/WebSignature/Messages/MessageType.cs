/*
 * Lists the kinds of socket message and, in a separate enum, two notification names.
 */
namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages
{
    enum MessageType
    {
        Undefined,
        Command,
        CommandResponse,
        PenData,
        ClientAliveCheck,
        TabletConnectionLost,
        Notification,
    }

    enum Notification
    {
        CHANGED_CHECKBOX_STATE,
        CHANGED_TEXTFIELD_VALUE,
    }
}
