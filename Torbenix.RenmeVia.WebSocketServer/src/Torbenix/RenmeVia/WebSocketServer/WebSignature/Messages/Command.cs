/*
 * Names the commands a client can send. The entries after SIGNING_DEVICE_COMMAND_BASE line up with
 * the ISigningDeviceController methods, from Connect through DisplayImage.
 */
namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages
{
    enum Command
    {
        GET_PDFJS_BASE_DIRECTORY,
        GET_DOCUMENT,
        GET_CONFIGURATION,
        GET_SIGNING_DISPLAY_LAYOUT,
        TOGGLE_SECOND_SCREEN,
        RESET_ALL_SIGNATURES,
        PRINT_DOCUMENT,
        SAVE_FIELDS_DATA,
        FINALIZE_DOCUMENT,
        QUIT_APPLICATION,

        /// <summary>
        /// Divider entry: its value is above every application command and below every device
        /// command.
        /// </summary>
        SIGNING_DEVICE_COMMAND_BASE,
        CONNECT,
        DISCONNECT,
        PUT_DOCUMENT,
        START_SIGNING,
        CANCEL_SIGNING,
        UNDO_SIGNATURE,
        COMMIT_SIGNATURE,
        DISPLAY_IMAGE,
    }
}
