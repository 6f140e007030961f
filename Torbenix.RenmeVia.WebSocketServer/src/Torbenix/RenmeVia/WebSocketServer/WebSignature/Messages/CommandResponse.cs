/*
 * Reply to a command: a SocketMessage whose type is always CommandResponse, carrying a success
 * flag and a command name.
 */
using Newtonsoft.Json;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages
{
    internal class CommandResponse : SocketMessage
    {
        #region ++++++++++++++++++++ Properties ++++++++++++++++++++ #region

        public string Command { get; set; }

        public bool Success { get; set; }

        #endregion

        #region ++++++++++++++++++++ Constructors ++++++++++++++++++++ #region

        /// <summary>
        /// strData defaults to null, so replies without a payload need only pass the flag and the
        /// message.
        /// </summary>
        public CommandResponse(bool bSuccess, string strMessage, string strData = null)
            : base(MessageType.CommandResponse, strMessage, strData)
        {
            Success = bSuccess;
        }

        #endregion
    }
}
