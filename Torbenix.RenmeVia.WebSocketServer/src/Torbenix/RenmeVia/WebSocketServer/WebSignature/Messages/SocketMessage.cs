/*
 * Base envelope for messages sent over the socket. It carries a message type, a message string and
 * a data string.
 */
using System;

using Newtonsoft.Json;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages
{
    internal class SocketMessage
    {

        #region ++++++++++++++++++++ Properties ++++++++++++++++++++ #region

        public string Message { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// StringEnumConverter writes the type as its name, for example "PenData", instead of its
        /// number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MessageType Type { get; set; }

        /// <summary>
        /// Left out of JSON. Enum.GetName returns null when Type holds a value that the enum does
        /// not define.
        /// </summary>
        [JsonIgnore]
        public string TypeString
        {
            get { return Enum.GetName(typeof(MessageType), Type); }
        }

        #endregion

        #region ++++++++++++++++++++ Constructors ++++++++++++++++++++ #region

        public SocketMessage(MessageType type, string strMessage, string strData)
        {
            Message = strMessage;
            Type = type;
            Data = strData;
        }

        #endregion
    }
}
