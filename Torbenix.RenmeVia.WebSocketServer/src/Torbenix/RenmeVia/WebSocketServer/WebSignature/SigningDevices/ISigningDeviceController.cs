/*
 * Contract for a signing device backend. Each device command returns a CommandResponse, two
 * methods take notification data, and HandleClientIsAlive reacts to client liveness.
 * Implementations are disposable.
 */
using System;

using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices
{
    interface ISigningDeviceController : IDisposable
    {
        CommandResponse Connect();

        CommandResponse Disconnect();

        /// <summary>
        /// The document arrives as raw bytes, while the other commands take string data.
        /// </summary>
        CommandResponse PutDocument(byte[] document);

        CommandResponse StartSigning(string strCommandData);

        CommandResponse CancelSigning();

        CommandResponse UndoSignature();

        CommandResponse CommitSignature();

        CommandResponse DisplayImage(string strImageBase64);


        void SetNewCheckboxState(string strNotificationData);

        void SetNewTextFieldValue(string strNotificationData);


        void HandleClientIsAlive();
    }
}
