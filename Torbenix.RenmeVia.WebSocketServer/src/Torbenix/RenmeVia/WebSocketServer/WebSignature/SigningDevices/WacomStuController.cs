/*
 * Handles the connect command of the Wacom STU pad controller. It quietly drops any existing
 * connection and connects anew, then derives the display size in points from the pad's capability.
 * It then wires the pad's events, shows the idle image, starts whichever check timers exist and
 * returns the pad data as JSON. Every failure, whether an error code or an exception, comes back
 * as an unsuccessful CommandResponse instead of being thrown.
 */
using System;
using System.Drawing;
using Newtonsoft.Json;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices
{
    internal partial class WacomStuController
    {
        /// <summary>
        ///     Connects the sign pad according to the configured connection mode, reads its capability and information,
        ///     registers the pad's events, shows the idle image and starts the configured timers.
        /// </summary>
        /// <returns>
        ///     Success with the <see cref="ConnectResponseData" /> as JSON, or failure with the pad's error message.
        /// </returns>
        protected virtual CommandResponse HandleConnectRequest()
        {
            LOGGER.Debug("Connect method called.");
            try
            {
                // A pad still connected from before is disconnected first without telling the client:
                if (SignPad != null && SignPad.isConnected())
                {
                    LOGGER.Info("Sign pad is already connected. Reconnecting it...");
                    // The suppression flag is true only while this Disconnect runs and is cleared
                    // right after, so a later loss of the pad is reported again.
                    _bSuppressConnectionLostMessage = true;
                    Disconnect();
                    _bSuppressConnectionLostMessage = false;
                }

                string strErrorMessage = null;
                wgssSTU.IErrorCode errorCode = TrySignPadConnection(ref strErrorMessage);
                // A null error code and a non-zero code both count as failure.
                if (errorCode == null || errorCode.value != 0)
                {
                    // The message comes from the pad's error code if there is one, else from the
                    // text TrySignPadConnection set through its ref parameter, else from a fixed
                    // fallback.
                    strErrorMessage = errorCode != null ? errorCode.message : strErrorMessage ?? "No sign pad found to connect to!";
                    LOGGER.Error("Sign pad connection failed: " + strErrorMessage);
                    return new CommandResponse(false, strErrorMessage);
                }

                // Capability and information must be read before the size below and the response
                // data use them. For example, tabletMaxX 9600 at resolution 2540 gives 9600 × 72 /
                // 2540 ≈ 272.1 points of width.
                SignPadCapability = SignPad.getCapability();
                SignPadInfo = SignPad.getInformation();
                // Tablet units per inch give the display size in points (1/72 inch):
                _displayPoints = new SizeF(SignPadCapability.tabletMaxX * 72.0f / SignPadCapability.resolution,
                    SignPadCapability.tabletMaxY * 72.0f / SignPadCapability.resolution);
                _nActualMaxPressure = SignPadCapability.tabletMaxPressure;
                // A new connection starts with the unexpected-disconnection flag cleared.
                _bUnexpectedDisconnection = false;
                LOGGER.Info(string.Format("Sign pad \"{0}\" connected, screen {1}x{2} pixels, {3}x{4} points.",
                    SignPadInfo.modelName, SignPadCapability.screenWidth, SignPadCapability.screenHeight, _displayPoints.Width, _displayPoints.Height));

                SignPad.onPenData += OnPenData;
                SignPad.onPenDataEncrypted += OnPenDataEncrypted;
                SignPad.onGetReportException += OnGetReportException;

                ShowIdleImageOnSignPad();

                // The null-conditional calls skip timers that were never created.
                _signPadConnectionCheckTimer?.Start();
                _clientAliveCheckTimer?.Start();

                ConnectResponseData data = new ConnectResponseData
                {
                    MaxReportRate = SignPadCapability.maxReportRate,
                    Resolution = SignPadCapability.resolution,
                    ScreenWidthPixels = SignPadCapability.screenWidth,
                    ScreenHeightPixels = SignPadCapability.screenHeight,
                    ScreenWidthPoints = _displayPoints.Width,
                    ScreenHeightPoints = _displayPoints.Height,
                    TabletMaxPressure = SignPadCapability.tabletMaxPressure,
                    TabletMaxX = SignPadCapability.tabletMaxX,
                    TabletMaxY = SignPadCapability.tabletMaxY,
                    ZlibColorSupport = SignPadCapability.zlibColorSupport,
                    ModelName = SignPadInfo.modelName
                };
                return new CommandResponse(true, "Sign pad successfully connected.", JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                // The exception's message is returned with an "ERROR CONNECTING: " prefix, and the
                // finally block logs the exit on success and failure alike.
                LOGGER.Error("Exception in Connect method!", e);
                return new CommandResponse(false, "ERROR CONNECTING: " + e.Message);
            }
            finally
            {
                LOGGER.Debug("Leaving Connect method.");
            }
        }
    }
}
