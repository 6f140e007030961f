/*
 * Drives a Wacom STU sign pad through an interface drawn on the pad itself, on top of the base
 * controller. When not signing, it shows a scrollable render of the received document with a
 * scrollbar strip and a start-signing button. While signing, it overlays cancel, undo, commit and,
 * in bulk mode, skip buttons onto the signature image. Each pen-down in ProcessNewPenData is first
 * hit-tested against these buttons: a hit runs the matching client action under a short lockout,
 * and anything else goes to the base class as ink. The mode flags are reset on every connect
 * request, and the button offsets are computed there from the pad capability, so a successful
 * connect must come before any drawing or hit test.
 */
using Common.Logging;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Messages;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Properties;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices
{
    /// <summary>
    /// Extended <see cref="ISigningDeviceController"/> implementation that handles signing process on sign pad natively in STU app.
    /// </summary>
    internal class ExtendedWacomStuController : WacomStuController
    {
        /// <summary>
        /// Width in pad pixels at the right end of the bottom strip where a press does not count as
        /// the start-signing button, even though the strip spans the whole screen.
        /// </summary>
        private const int START_SIGNING_BUTTON_BLIND_AREA_X = 60;

        /// <summary>
        /// Top edge of the signing button strip, which is the screen height minus the undo image
        /// height; pen points below it are tested against cancel, undo and commit.
        /// </summary>
        private int _signingActionButtonsOffsetY;
        /// <summary>
        /// Horizontal step between the three signing buttons. For an 800 pixel wide screen and a
        /// 200 pixel wide undo image it is 200 + (800 - 600) / 2 = 300, so cancel starts at 0, undo
        /// at 300 and commit at 600.
        /// </summary>
        private int _signingActionButtonsOffsetX;

        /// <summary>
        /// Page count of the last received document, used to stop paging down past its last page.
        /// </summary>
        private int _nCurrentDocumentPageCount;
        /// <summary>
        /// One-based number of the page currently rendered into _currentDocumentPageImage.
        /// </summary>
        private int _nCurrentDocumentPageNumber;
        /// <summary>
        /// Top row, in page image pixels, of the window shown on the pad; a page change may set it
        /// out of range, because CreateAndDisplayScrollableDocumentDetail shifts and clamps it
        /// before use.
        /// </summary>
        private int _nCurrentVerticalScrollPosition;
        /// <summary>
        /// Rendered image of the current page, disposed here whenever it is replaced; null means
        /// the next display starts again at page 1.
        /// </summary>
        private Image _currentDocumentPageImage;
        /// <summary>
        /// PNG bytes of the last composed document view, kept so the view can be shown again when
        /// signing stops.
        /// </summary>
        private byte[] _currentStuDocumentImageBytes;

        /// <summary>
        /// True from a successful start-signing command until a successful stop; it selects the
        /// signing hit tests and gates forwarding of ink to the base class.
        /// </summary>
        private bool _bCurrentlySigning;
        /// <summary>
        /// True while signatures are taken one after another after the pad's start-signing button
        /// was pressed; the skip button is drawn and a committed signature keeps the bulk state.
        /// </summary>
        private bool _bCurrentlyBulkSigning;
        private bool _bCurrentlyDisplayingDocument;
        /// <summary>
        /// Lockout flag set while a button press is handled and cleared by a background thread 700
        /// ms later; pen samples are not acted on in between.
        /// </summary>
        private bool _bCurrentlyProcessingButtonEvent;
        /// <summary>
        /// Whether the last pen sample had pressure, so only the change from lifted to pressed is
        /// hit-tested as a button press.
        /// </summary>
        private bool _bCurrentlyWriting;

        /// <summary>
        /// SignatureRequired of the signature currently shown, or null when none; the skip button
        /// only acts when this is false.
        /// </summary>
        private bool? _bCurrentSignatureRequired;

        public static ILog LOGGER = LogManager.GetLogger<ExtendedWacomStuController>();

        #region Constructors

        public ExtendedWacomStuController(WebSignatureSocketServer server)
            : base(server)
        {
            LOGGER.Info("Using ExtendedWacomStuController as configured.");
        }

        #endregion

        #region Overridden methods of WacomStuController

        /// <summary>
        /// Resets all view and signing state before the base connect, so nothing from an earlier
        /// session carries over, even if the connect then fails.
        /// </summary>
        protected override CommandResponse HandleConnectRequest()
        {
            _nCurrentDocumentPageCount = 0;
            _nCurrentDocumentPageNumber = 1;
            _nCurrentVerticalScrollPosition = 0;
            _currentDocumentPageImage?.Dispose();
            _currentDocumentPageImage = null;
            _currentStuDocumentImageBytes = null;
            _bCurrentlySigning = false;
            _bCurrentlyBulkSigning = false;
            _bCurrentlyDisplayingDocument = false;
            _bCurrentlyProcessingButtonEvent = false;
            _bCurrentlyWriting = false;
            _bCurrentSignatureRequired = null;

            CommandResponse response = base.HandleConnectRequest();
            if (!response.Success)
                return response;
            // Computed only after the base connect succeeds, because it reads SignPadCapability.
            _signingActionButtonsOffsetX = (Resources.WebSignatureUndo.Width + (int)((SignPadCapability.screenWidth - 3 * Resources.WebSignatureUndo.Width) / 2f));
            _signingActionButtonsOffsetY = (SignPadCapability.screenHeight - Resources.WebSignatureUndo.Height);
            return response;
        }

        protected override CommandResponse HandleReceivedDocument(byte[] document)
        {
            // The page count is stored whether or not the base call that follows succeeds.
            _nCurrentDocumentPageCount = General.GetNumberOfPages(document);
            return base.HandleReceivedDocument(document);
        }

        protected override CommandResponse HandleStartSigningCommand(string strCommandData)
        {
            CommandResponse response = base.HandleStartSigningCommand(strCommandData);
            if (response.Success)
                _bCurrentlySigning = true;
            return response;
        }

        /// <summary>
        /// The base StopSigning is called with false for a committed signature in every branch.
        /// </summary>
        protected override CommandResponse StopSigning(bool bShowIdleImage, bool bSignatureCommitted)
        {
            CommandResponse response;
            if (_bCurrentlySigning)
            {
                // In bulk mode, a committed signature stops the base without the idle image and
                // leaves the bulk state set, so the next signature can follow; _bCurrentlySigning
                // becomes false only if that stop succeeded.
                if (bSignatureCommitted && _bCurrentlyBulkSigning)
                {
                    response = base.StopSigning(false, false);
                    _bCurrentlySigning = !response.Success;
                }
                else
                {
                    // The idle image is suppressed while a document view is active, so the cached
                    // view can be drawn again in its place.
                    response = base.StopSigning(bShowIdleImage && !_bCurrentlyDisplayingDocument, false);
                    if (response.Success)
                    {
                        _bCurrentlySigning = false;
                        _bCurrentlyBulkSigning = false;
                        _bCurrentSignatureRequired = null;
                        if (_bCurrentlyDisplayingDocument)
                        {
                            LOGGER.Debug("Displaying previously displayed scrollable document detail image again.");
                            ShowImageOnSignPad(_currentStuDocumentImageBytes);
                        }
                    }
                }
            }
            else
            {
                // A stop with no signing in progress also ends document display and bulk mode.
                LOGGER.Debug("No longer displaying scrollable document detail image.");
                response = base.StopSigning(bShowIdleImage, false);
                _bCurrentlyDisplayingDocument = false;
                _bCurrentlyBulkSigning = false;
                _bCurrentSignatureRequired = null;
            }
            return response;
        }

        protected override CommandResponse HandleDisplayImageCommand(string strImageBase64)
        {
            // A null or empty image string requests the received document as a scrollable view
            // instead of a fixed image.
            if (String.IsNullOrEmpty(strImageBase64))
            {
                if (!IsSignPadAvailable("HandleDisplayImageCommand"))
                    throw new Exception("No sign pad connected!");

                // Dropping the cached page makes the next render start at page 1; passing true
                // then scrolls up from 0, which clamps to the top of the page.
                if (_currentDocumentPageImage != null)
                    _currentDocumentPageImage.Dispose();
                _currentDocumentPageImage = null;

                CreateAndDisplayScrollableDocumentDetail(true);

                _bCurrentlyDisplayingDocument = true;
                return new CommandResponse(true, "Displaying scrollable document.");
            }
            else
            {
                return base.HandleDisplayImageCommand(strImageBase64);
            }
        }

        protected override byte[] CreateCroppedDocumentImage(StartSigningData data, bool colorSignatureFieldBorder, out Size? imagePixels)
        {
            byte[] SuperResult;
            // The base image is always requested with a colored signature field border, whatever
            // the caller passed, and is decoded here so the buttons can be drawn on top.
            using (MemoryStream SuperImageStream = new MemoryStream(base.CreateCroppedDocumentImage(data, true, out imagePixels)))
            {
                using (Bitmap croppedDocumentImage = new Bitmap(SuperImageStream))
                {
                    using (Graphics graphics = Graphics.FromImage(croppedDocumentImage))
                    {
                        // Blanks the strip from _signingActionButtonsOffsetY to the bottom so the
                        // buttons are not drawn over document content.
                        graphics.FillRectangle(Brushes.White, 0, _signingActionButtonsOffsetY, SignPadCapability.screenWidth, (SignPadCapability.screenHeight - _signingActionButtonsOffsetY));

                        AddImageElement(Resources.WebSignatureCancel, graphics, 0, _signingActionButtonsOffsetY);
                        AddImageElement(Resources.WebSignatureUndo, graphics, _signingActionButtonsOffsetX, _signingActionButtonsOffsetY);
                        AddImageElement(Resources.WebSignatureCommit, graphics, (2 * _signingActionButtonsOffsetX), _signingActionButtonsOffsetY);
                        // The skip button sits at the top-left corner and is drawn only in bulk
                        // mode, matching the hit test in HandlePossibleButtonPress.
                        if (_bCurrentlyBulkSigning)
                            AddImageElement(Resources.WebSignatureSkip, graphics, 0, 0);
                        // Remembered so that a later skip press can be refused for a required
                        // signature.
                        _bCurrentSignatureRequired = data.SignatureRequired;

                        using (MemoryStream CroppedDocumentImageStream = new MemoryStream())
                        {
                            croppedDocumentImage.Save(CroppedDocumentImageStream, ImageFormat.Png);
                            SuperResult = CroppedDocumentImageStream.ToArray();
                        }
                    }
                }
            }

            return SuperResult;
        }

        protected override void ProcessNewPenData(PenData penData)
        {
            // While a button event is locked out, samples are dropped, and only the writing state
            // keeps following the pressure.
            if (_bCurrentlyProcessingButtonEvent)
            {
                // A lift during the lockout still ends the stroke.
                _bCurrentlyWriting = penData.Pressure > 0;
                return;
            }

            bool bButtonPressed = false;
            // Only a pen-down, lifted before and pressed now, is hit-tested, so sliding onto a
            // button while writing does not trigger it.
            if (!_bCurrentlyWriting && penData.Pressure > 0)
            {
                bButtonPressed = HandlePossibleButtonPress(penData);
            }

            _bCurrentlyWriting = penData.Pressure > 0;
            // Ink reaches the base only while signing and only when the sample did not press a
            // button.
            if (!bButtonPressed && _bCurrentlySigning)
                base.ProcessNewPenData(penData);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns true when the sample was taken as a button press, including a refused skip, and
        /// false when it should count as ink or be ignored.
        /// </summary>
        private bool HandlePossibleButtonPress(PenData penData)
        {
            if (penData.Pressure == 0)
            {
                LOGGER.Trace("Not checking for possible button press since pressure value of pen data is 0!");
                return false;
            }
            if (SignPadCapability == null)
            {
                LOGGER.Trace("Not handling possible button press since no sign pad capability is currently available!");
                return false;
            }

            // Scales tablet coordinates to screen pixels; with tabletMaxX 10000 and screenWidth
            // 800, X 5000 maps to 400.
            Point penDataPoint = new Point((int)((float)penData.X * SignPadCapability.screenWidth / SignPadCapability.tabletMaxX), (int)((float)penData.Y * SignPadCapability.screenHeight / SignPadCapability.tabletMaxY));

            if (_bCurrentlySigning)
            {
                // The comparisons are strict, so a point exactly on a button boundary matches none
                // of the three and falls through to the later checks.
                if (penDataPoint.Y > _signingActionButtonsOffsetY)
                {
                    if ((penDataPoint.X > 0) && (penDataPoint.X < _signingActionButtonsOffsetX))
                    {
                        return ProcessButtonEvent("cancel", () => CancelSigningOnClient());
                    }
                    else if ((penDataPoint.X > _signingActionButtonsOffsetX) && (penDataPoint.X < 2 * _signingActionButtonsOffsetX))
                    {
                        return ProcessButtonEvent("undo", () => UndoSignatureOnClient(), true);
                    }
                    else if ((penDataPoint.X > (2 * _signingActionButtonsOffsetX)) && (penDataPoint.X < SignPadCapability.screenWidth))
                    {
                        return ProcessButtonEvent("commit", () => CommitSignatureOnClient());
                    }
                }

                // In bulk mode, a press in the skip image's area moves to the next signature only
                // when the current one is known to be optional; a required one is consumed without
                // starting the lockout.
                if (((penDataPoint.X <= Resources.WebSignatureSkip.Width) && (penDataPoint.Y <= Resources.WebSignatureSkip.Height)) && _bCurrentlyBulkSigning)
                {
                    if (_bCurrentSignatureRequired.HasValue && !_bCurrentSignatureRequired.Value)
                    {
                        return ProcessButtonEvent("skip", () => StartNextSignatureOnClient());
                    }
                    LOGGER.Info("Ignoring skip button press by user since the current signature is required and cannot be skipped.");
                    return true;
                }
            }
            else if (((penDataPoint.Y > (SignPadCapability.screenHeight - Resources.WebSignatureSign.Height)) && (penDataPoint.X < (SignPadCapability.screenWidth - START_SIGNING_BUTTON_BLIND_AREA_X))))
            {
                // Not signing: a press in the bottom strip, left of the blind area, starts bulk
                // signing; the flag is set before the client is asked for the next signature.
                return ProcessButtonEvent("bulk signing start", () =>
                {
                    _bCurrentlyBulkSigning = true;
                    StartNextSignatureOnClient();
                });
            }

            // When not signing, the scrollbar strip on the right of the displayed document has an
            // up half and a down half of the scrollbar image.
            int nDocumentWidth = SignPadCapability.screenWidth - Resources.ScrollBar.Width;
            // The scrollbar is tested only outside signing, with a document view shown, and to the
            // right of the document area.
            if (!_bCurrentlySigning && _bCurrentlyDisplayingDocument && (penDataPoint.X > nDocumentWidth))
            {
                if (penDataPoint.Y > 0 && penDataPoint.Y < Resources.ScrollBar.Height / 2)
                {
                    return ProcessButtonEvent("upper scrollbar", () =>
                    {
                        // At the top of a page with an earlier page available, this moves back one
                        // page and sets the position to that page's full height. The scroll-up
                        // step then subtracts the view height, so a 1130 pixel page with a 420
                        // pixel view is shown from row 710, its bottom.
                        if ((_nCurrentVerticalScrollPosition == 0) && (_nCurrentDocumentPageNumber > 1))
                        {
                            // evtl. update current page
                            _nCurrentDocumentPageNumber--;
                            _currentDocumentPageImage.Dispose();
                            _currentDocumentPageImage = CreateImageFromDocumentPage(_nCurrentDocumentPageNumber, nDocumentWidth);
                            _nCurrentVerticalScrollPosition = _currentDocumentPageImage.Height;
                        }

                        CreateAndDisplayScrollableDocumentDetail(true);
                    });
                }
                if (penDataPoint.Y > Resources.ScrollBar.Height / 2 && penDataPoint.Y < Resources.ScrollBar.Height)
                {
                    return ProcessButtonEvent("lower scrollbar", () =>
                    {
                        // Paging down happens only when the view already sits at the bottom of the
                        // page, where the position equals page height minus view height. The new
                        // position is minus the view height, so the scroll-down step adds it back
                        // to 0, the top of the next page.
                        if ((_nCurrentVerticalScrollPosition == (_currentDocumentPageImage.Height - SignPadCapability.screenHeight + Resources.WebSignatureSign.Height)) && (_nCurrentDocumentPageNumber < _nCurrentDocumentPageCount))
                        {
                            // evtl. update current page
                            _nCurrentDocumentPageNumber++;
                            _currentDocumentPageImage.Dispose();
                            _currentDocumentPageImage = CreateImageFromDocumentPage(_nCurrentDocumentPageNumber, nDocumentWidth);
                            _nCurrentVerticalScrollPosition = -1 * SignPadCapability.screenHeight + Resources.WebSignatureSign.Height;
                        }

                        CreateAndDisplayScrollableDocumentDetail(false);
                    });
                }
            }

            // A point matching no button returns false, so while signing it is handled as ink.
            return false;
        }

        /// <summary>
        /// Sets the lockout and, while signing, turns pad inking off so the press leaves no ink. It
        /// runs the handler on the calling thread before scheduling the unlock, and returns true so
        /// callers can return its result directly.
        /// </summary>
        private bool ProcessButtonEvent(string strButtonName, Action eventHandler, bool enableInkingAfterwards = false)
        {
            LOGGER.Info("User pressed " + strButtonName + " button on signature pad.");
            _bCurrentlyProcessingButtonEvent = true;
            if (_bCurrentlySigning)
                SignPad.setInkingMode(0);
            eventHandler();

            // reset lock on a background thread and don't wait for it
            new Thread(() => SetLocked(enableInkingAfterwards)).Start();

            return true;
        }

        /// <summary>
        /// Runs on its own thread: after 700 ms it clears the lockout and turns inking back on only
        /// for undo.
        /// </summary>
        private void SetLocked(bool enableInkingAfterwards)
        {
            Thread.Sleep(700);
            _bCurrentlyProcessingButtonEvent = false;
            if (enableInkingAfterwards)
                SignPad.setInkingMode(1);
        }

        /// <summary>
        /// Composes the document view on a white canvas the size of the pad: a window of the
        /// current page on the left, the scrollbar image on the right edge and the start-signing
        /// image along the bottom. It then encodes the view as PNG, caches it and shows it.
        /// scrollingUp moves the window one view height up, and false moves it down.
        /// </summary>
        private void CreateAndDisplayScrollableDocumentDetail(bool scrollingUp)
        {
            LOGGER.Debug("Creating and displaying a new scrollable document detail image...");
            try
            {
                var scrollBarImage = Resources.ScrollBar;
                var padW = SignPadCapability.screenWidth;
                var padH = SignPadCapability.screenHeight;
                var documentW = padW - scrollBarImage.Width;
                var documentH = padH - Resources.WebSignatureSign.Height;

                // With no page image yet, this renders page 1 at the document area width and
                // starts at the top.
                if (_currentDocumentPageImage == null)
                {
                    _nCurrentDocumentPageNumber = 1;
                    _currentDocumentPageImage = CreateImageFromDocumentPage(_nCurrentDocumentPageNumber, documentW);
                    _nCurrentVerticalScrollPosition = 0;
                }

                // The window shrinks to the page image when the page is smaller than the document
                // area; the height limit also subtracts the start-signing image height from the
                // page height.
                var viewportW = documentW;
                if (viewportW > _currentDocumentPageImage.Width)
                    viewportW = _currentDocumentPageImage.Width;
                var viewportH = documentH;
                if (viewportH > (_currentDocumentPageImage.Height - Resources.WebSignatureSign.Height))
                    viewportH = _currentDocumentPageImage.Height - Resources.WebSignatureSign.Height;

                // Each step moves one full view height. With a 420 pixel view on a 1130 pixel
                // page, going down gives 0, 420, then 840 clamped to 710, and going up from 710
                // gives 290, then clamps to 0; values of 1 or less snap to 0.
                if (scrollingUp)
                {
                    _nCurrentVerticalScrollPosition -= documentH;
                    if (_nCurrentVerticalScrollPosition <= 1)
                        _nCurrentVerticalScrollPosition = 0;
                }
                else
                {
                    _nCurrentVerticalScrollPosition += documentH;
                    if (_nCurrentVerticalScrollPosition >= _currentDocumentPageImage.Height - documentH)
                        _nCurrentVerticalScrollPosition = _currentDocumentPageImage.Height - documentH;
                }

                var displayRect = new Rectangle(0, _nCurrentVerticalScrollPosition, viewportW, viewportH);

                System.Drawing.Bitmap finalBackgroundImage = null;
                try
                {
                    // The page is copied into a new Bitmap, and the window is cloned from it as
                    // 24-bit RGB.
                    using (var pageImage = new Bitmap(_currentDocumentPageImage))
                    using (var displayImage = pageImage.Clone(displayRect, PixelFormat.Format24bppRgb))
                    {
                        finalBackgroundImage = new Bitmap(padW, padH);
                        using (Graphics graphics = Graphics.FromImage(finalBackgroundImage))
                        {
                            graphics.Clear(Color.White);
                            var displayImageInUse = displayImage;
                            // Resized only when the window is wider than the document area.
                            if (displayImage.Width > documentW)
                                displayImageInUse = (Bitmap)ResizeImage(displayImage, new Size(documentW, documentH));
                            AddImageElement(displayImageInUse, graphics, 0, 0);
                            AddImageElement(scrollBarImage, graphics, documentW, 0);
                            AddImageElement(Resources.WebSignatureSign, graphics, 0, documentH);

                            byte[] displayImageBytes = null;
                            using (MemoryStream displayDataImageStream = new MemoryStream())
                            {
                                finalBackgroundImage.Save(displayDataImageStream, ImageFormat.Png);
                                displayImageBytes = displayDataImageStream.ToArray();
                            }
                            // Stored before it is shown, so that StopSigning can redisplay this
                            // view.
                            _currentStuDocumentImageBytes = displayImageBytes;
                            ShowImageOnSignPad(displayImageBytes);
                        }
                    }
                }
                finally
                {
                    finalBackgroundImage?.Dispose();
                }
            }
            catch
            {
                // Failures are logged with the scroll direction and rethrown to the caller.
                LOGGER.Error("Exception when creating a new document detail after scrolling "+(scrollingUp ? "up" : "down")+"!");
                throw;
            }
        }

        private static void AddImageElement(Bitmap element, Graphics graphics, int nTorbenixX, int nTorbenixY)
        {
            // Draws the element at its own pixel size, with its top-left corner at the given
            // position.
            graphics.DrawImage(element, nTorbenixX, nTorbenixY, element.Width, element.Height);
        }

        /// <summary>
        /// Scales to the requested size with high-quality bicubic interpolation; the per-axis
        /// factors multiply back to the target, so 900 pixels scaled by 760/900 rounds to 760.
        /// </summary>
        private static Image ResizeImage(Image imgToResize, Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;

            float nPercentW = (float)size.Width / (float)sourceWidth;
            float nPercentH = (float)size.Height / (float)sourceHeight;

            int destWidth = (int)Math.Round(sourceWidth * nPercentW);
            int destHeight = (int)Math.Round(sourceHeight * nPercentH);

            var b = new Bitmap(destWidth, destHeight);
            using (var g = Graphics.FromImage(b))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            }
            return b;
        }
        #endregion
    }
}
