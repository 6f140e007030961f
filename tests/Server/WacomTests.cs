/*
 * Drives the Wacom signature pad path end to end: a server started with SignaturePad or Dynamic, a
 * TestSocketClient, and StandInPad, a static pad whose screen can be inspected and whose pen can
 * be moved. Tests cover connecting, showing the page detail, pen data, undo, commit and cancel,
 * rotation, and losing the pad or the client. They also cover the extended controller's scrollbar
 * and buttons. Pixel checks convert points with Dots (211 dpi). Tablet coordinates are 12 units
 * per screen pixel (9600 / 800 and 5760 / 480).
 */
using System.Drawing;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Torbenix.Tests.Pdf;
using wgssSTU;
using Xunit;
using static Torbenix.Tests.Server.ServerTests;

namespace Torbenix.Tests.Server
{
    /// <summary>The signature pad jobs through the started server, a WebSocket client and the stand-in pad (800x480 pixels).</summary>
    public class WacomTests
    {
        // Page 1: a black box at 40..120 x 140..200 points (from the top); page 2: one at 280..360 x 20..80.
        private static readonly byte[] Document = Pdfs.Raw(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Contents 5 0 R >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Contents 6 0 R >>",
            "<< /Length 21 >>\nstream\n0 g 40 100 80 60 re f\nendstream",
            "<< /Length 22 >>\nstream\n0 g 280 220 80 60 re f\nendstream");

        // Pixels a point on the pad (211 dpi); the detail shown starts 100 points down the page, so the box's
        // centre is at (80, 70) points on the screen and the signature field's left edge at 150 points.
        private const double Dots = 211 / 72.0;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with the static pad
        /// answering, whatever the previous test left.
        /// </summary>
        public WacomTests()
        {
            StandInPad.Answering = true;
        }

        [Fact]
        public void ConnectShowsTheIdleImageAndDisconnectEndsTheConnection()
        {
            // With the pad not answering, CONNECT finds no device.
            StandInPad.Answering = false;
            using (StartServer(SigningDeviceType.SignaturePad, out int port))
            using (var client = new TestSocketClient(port))
            {
                Assert.Equal("No sign pad connected!", (string)client.Command("DISPLAY_IMAGE", Png(Color.Black))["Message"]);
                var response = client.Command("CONNECT");
                Assert.False((bool)response["Success"]);
                Assert.Equal("No USB devices found to connect to!", (string)response["Message"]);

                StandInPad.Answering = true;
                response = client.Command("CONNECT");
                Assert.True((bool)response["Success"]);
                // Data holds the pad description as a JSON string inside the response.
                var data = JObject.Parse((string)response["Data"]);
                Assert.Equal("STU-StandIn", (string)data["ModelName"]);
                Assert.Equal(800, (int)data["ScreenWidthPixels"]);
                Assert.Equal(9600, (int)data["TabletMaxX"]);
                // TabletMaxX is in 2540 units per inch, so 9600 * 72 / 2540 gives about 272.126
                // points.
                Assert.Equal(9600 * 72 / 2540.0, (double)data["ScreenWidthPoints"], 3);
                Assert.True(IsWhite(StandInPad.Screen, 400, 240));

                // The 80x48 image has the screen's 5:3 shape; a dark pixel near the corner (790,
                // 470) shows it is stretched over the whole screen.
                Assert.True((bool)client.Command("DISPLAY_IMAGE", Png(Color.Black))["Success"]);
                Assert.True(IsDark(StandInPad.Screen, 790, 470));
                response = client.Command("DISCONNECT");
                Assert.Equal("Sign pad successfully disconnected.", (string)response["Message"]);
                // Disconnecting blanks the screen again.
                Assert.True(IsWhite(StandInPad.Screen, 400, 240));
                Assert.Equal("No sign pad connected!", (string)client.Command("START_SIGNING", SigningData())["Message"]);
            }
        }

        [Fact]
        public void SigningShowsThePageDetailAndSendsPenData()
        {
            using (StartServer(SigningDeviceType.SignaturePad, out int port))
            using (var client = new TestSocketClient(port))
            {
                client.Command("CONNECT");
                // Signing needs a document first, because the detail image is cut from its page.
                Assert.Equal("Could not create document detail image for sign pad! Signing is not possible.",
                    (string)client.Command("START_SIGNING", SigningData())["Message"]);
                // The PDF goes as a binary frame; Next skips any other messages until the
                // CommandResponse.
                client.SendBinary(Document);
                Assert.True((bool)Next(client, "CommandResponse")["Success"]);

                Assert.Equal("Ready for signing.", (string)client.Command("START_SIGNING", SigningData())["Message"]);
                var screen = StandInPad.Screen;
                // The box centre (80, 70) points becomes pixel (234, 205): 80 * 2.9306 = 234.4 and
                // 70 * 2.9306 = 205.1.
                Assert.True(IsDark(screen, (int)(80 * Dots), (int)(70 * Dots)));
                // The field's top-left corner: x is 150 points, y is 140 - 100 = 40 points, so
                // pixel (439, 117), drawn dark.
                Assert.True(IsDark(screen, (int)(150 * Dots), (int)(40 * Dots)));
                // Pixel (100, 50) is about (34, 17) points, outside both the box and the field.
                Assert.True(IsWhite(screen, 100, 50));

                // A press at tablet (1000, 2000) with pressure 512, then a lift at the same place;
                // each gives one PenData.
                StandInPad.Pen(1000, 2000, 512);
                StandInPad.Pen(1000, 2000, 0);
                var first = JObject.Parse((string)Next(client, "PenData")["Data"]);
                // Pressure is scaled to 0..1 by 1023, so 512 gives about 0.5005, while X and Y
                // stay in raw tablet units.
                Assert.Equal(512 / 1023.0, (double)first["Pressure"], 4);
                Assert.Equal(1000, (double)first["X"]);
                Assert.Equal(2000, (double)first["Y"]);
                Assert.True((bool)first["Writing"]);
                Assert.Equal(0, (long)first["Time"]);
                var second = JObject.Parse((string)Next(client, "PenData")["Data"]);
                Assert.False((bool)second["Writing"]);
                Assert.True((long)second["Time"] >= 0);
                // The stroke is drawn at tablet / 12: 1000 / 12 = 83 and 2000 / 12 = 166.
                Assert.True(IsDark(StandInPad.Screen, 83, 166));

                // Undo removes only the ink; the page detail stays.
                Assert.True((bool)client.Command("UNDO_SIGNATURE")["Success"]);
                Assert.True(IsWhite(StandInPad.Screen, 83, 166));
                Assert.True(IsDark(StandInPad.Screen, (int)(80 * Dots), (int)(70 * Dots)));

                Assert.Equal("Signing successfully stopped.", (string)client.Command("COMMIT_SIGNATURE")["Message"]);
                Assert.True(IsWhite(StandInPad.Screen, (int)(80 * Dots), (int)(70 * Dots)));
                // After commit the pen no longer produces PenData.
                StandInPad.Pen(1000, 2000, 512);
                Assert.Null(client.Receive(300));
            }
        }

        [Fact]
        public void RotatedSigningDisplayImageAndBadSigningData()
        {
            using (StartServer(SigningDeviceType.SignaturePad, out int port))
            using (var client = new TestSocketClient(port))
            {
                client.Command("CONNECT");
                client.SendBinary(Document);
                Next(client, "CommandResponse");

                // With rotation the detail is turned 180 degrees, so pixel (x, y) moves to (799 -
                // x, 479 - y); the box centre lands at (565, 274).
                Assert.True((bool)client.Command("START_SIGNING", SigningData(rotate: true))["Success"]);
                // The page detail turned by 180 degrees:
                Assert.True(IsDark(StandInPad.Screen, 799 - (int)(80 * Dots), 479 - (int)(70 * Dots)));
                Assert.True(IsWhite(StandInPad.Screen, (int)(80 * Dots), (int)(70 * Dots)));
                StandInPad.Pen(1000, 2000, 512);
                var pen = JObject.Parse((string)Next(client, "PenData")["Data"]);
                // Pen coordinates are mirrored the same way: 9600 - 1000 = 8600 and 5760 - 2000 =
                // 3760.
                Assert.Equal(9600 - 1000, (double)pen["X"]);
                Assert.Equal(5760 - 2000, (double)pen["Y"]);
                Assert.True((bool)client.Command("CANCEL_SIGNING")["Success"]);
                Assert.True(IsWhite(StandInPad.Screen, 799 - (int)(80 * Dots), 479 - (int)(70 * Dots)));

                // A DisplayImage in the signing data is shown in place of the page detail, here
                // all black.
                Assert.True((bool)client.Command("START_SIGNING", SigningData(displayImage: Png(Color.Black)))["Success"]);
                Assert.True(IsDark(StandInPad.Screen, 400, 240));

                Assert.StartsWith("Invalid command data format!", (string)client.Command("START_SIGNING", "not json")["Message"]);
                Assert.Equal("Invalid display image encoding!", (string)client.Command("START_SIGNING", SigningData(displayImage: "%%"))["Message"]);
                // DISPLAY_IMAGE reports a bad image as a format error, while START_SIGNING reports
                // it as an encoding error.
                Assert.Equal("Invalid display image format!", (string)client.Command("DISPLAY_IMAGE", "%%")["Message"]);
            }
        }

        [Fact]
        public void APadThatStopsAnsweringIsReportedOnce()
        {
            // The pad connection is checked every 0.1 seconds.
            using (StartServer(SigningDeviceType.SignaturePad, out int port, c => c.SignaturePadSettings.ConnectionCheckIntervalSeconds = 0.1f))
            using (var client = new TestSocketClient(port))
            {
                Assert.True((bool)client.Command("CONNECT")["Success"]);
                Assert.Null(client.Receive(300));
                StandInPad.Answering = false;
                // The loss must be reported within 3 seconds, and then not again for the next 500
                // ms.
                Assert.NotNull(Next(client, "TabletConnectionLost", 3000));
                Assert.Null(client.Receive(500));
            }
        }

        [Fact]
        public void AClientThatStopsAnsweringGetsThePadDisconnected()
        {
            // The server asks for a ClientAliveCheck every 0.2 seconds and gives up after 1
            // second. This client never answers, and the test expects its commands alone not to
            // keep it alive.
            using (StartServer(SigningDeviceType.SignaturePad, out int port, c =>
            {
                c.ClientAliveCheckIntervalSeconds = 0.2f;
                c.ClientAliveTimeoutSeconds = 1f;
            }))
            using (var client = new TestSocketClient(port))
            {
                client.Command("CONNECT");
                Assert.True((bool)client.Command("DISPLAY_IMAGE", Png(Color.Black))["Success"]);
                Assert.NotNull(Next(client, "ClientAliveCheck", 3000));

                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Polls for up to 5 seconds until the timeout has disconnected the pad.
                while ((string)client.Command("START_SIGNING")["Message"] != "No sign pad connected!" && watch.ElapsedMilliseconds < 5000)
                    Thread.Sleep(100);
                Assert.Equal("No sign pad connected!", (string)client.Command("START_SIGNING")["Message"]);
                Assert.True(IsWhite(StandInPad.Screen, 400, 240));
            }
        }

        [Fact]
        public void ExtendedControllerScrollsThroughTheDocument()
        {
            // The extended controller adds the scrollbar and the sign bar buttons checked below.
            using (StartServer(SigningDeviceType.SignaturePad, out int port, c => c.SignaturePadSettings.ExtendedPadController = true))
            using (var client = new TestSocketClient(port))
            {
                StandInPad.Answering = false;
                Assert.Equal("No USB devices found to connect to!", (string)client.Command("CONNECT")["Message"]);
                StandInPad.Answering = true;
                client.Command("CONNECT");
                // the scrollbar's place on the idle image is no scrollbar
                Tap(770, 300);
                client.SendBinary(Document);
                Next(client, "CommandResponse");
                // DISPLAY_IMAGE without data shows the stored document, scrollable, instead of an
                // image.
                Assert.Equal("Displaying scrollable document.", (string)client.Command("DISPLAY_IMAGE")["Message"]);
                // The page is 739 pixels wide (133 dpi), 554 high; the view is 420 high, beside it the scrollbar, below the sign bar.
                var screen = StandInPad.Screen;
                // The scale is 739 / 400 = 1.8475 pixels per point; the page 1 box centre (80,
                // 170) points from the top becomes (148, 314).
                Assert.True(IsDark(screen, 148, 314));
                Assert.False(IsWhite(screen, 770, 200));
                Assert.False(IsWhite(screen, 370, 450));

                // A tap on the scrollbar below its thumb scrolls the view 134 pixels down.
                Tap(770, 300);
                Assert.True(IsDark(StandInPad.Screen, 148, 314 - 134));
                Tap(770, 300);
                // 591 and 92 are page 2's box centre (320, 50) points times 1.8475, so after the
                // second tap page 2's top is at the top of the view.
                Assert.True(IsDark(StandInPad.Screen, 591, 92));
                Assert.True(IsWhite(StandInPad.Screen, 148, 314 - 134));
                // A tap higher on the scrollbar scrolls back by one step, so the page 1 box
                // returns to y 180.
                Tap(770, 100);
                Assert.True(IsDark(StandInPad.Screen, 148, 314 - 134));
            }
        }

        [Fact]
        public void ExtendedControllerButtonsDriveTheClient()
        {
            using (StartServer(SigningDeviceType.SignaturePad, out int port, c => c.SignaturePadSettings.ExtendedPadController = true))
            using (var client = new TestSocketClient(port))
            {
                client.Command("CONNECT");
                client.SendBinary(Document);
                Next(client, "CommandResponse");
                client.Command("DISPLAY_IMAGE");

                // Sign bar buttons do not act on the pad themselves; they send a Command message
                // to the client, naming the command in Message.
                Tap(370, 450);
                Assert.Equal("START_SIGNING", (string)Next(client, "Command")["Message"]);
                Assert.True((bool)client.Command("START_SIGNING", SigningData(required: true))["Success"]);
                Assert.False(IsWhite(StandInPad.Screen, 150, 450));
                // With SignatureRequired set, a tap at (60, 30) sends nothing within 300 ms; after
                // signing without it, the same tap sends START_SIGNING.
                Tap(60, 30);
                Assert.Null(Next(client, "Command", 300));
                Tap(450, 450);
                Assert.Equal("UNDO_SIGNATURE", (string)Next(client, "Command")["Message"]);
                Tap(700, 450);
                Assert.Equal("COMMIT_SIGNATURE", (string)Next(client, "Command")["Message"]);

                // The client carries out the commit the pad asked for before signing the next
                // field.
                client.Command("COMMIT_SIGNATURE");
                Assert.True((bool)client.Command("START_SIGNING", SigningData())["Success"]);
                Tap(60, 30);
                Assert.Equal("START_SIGNING", (string)Next(client, "Command")["Message"]);
                Tap(150, 450);
                Assert.Equal("CANCEL_SIGNING", (string)Next(client, "Command")["Message"]);
            }
        }

        [Fact]
        public void DynamicConnectUsesThePad()
        {
            using (StartServer(SigningDeviceType.Dynamic, out int port))
            using (var client = new TestSocketClient(port))
            {
                var response = client.Command("CONNECT", "SignaturePad");
                Assert.True((bool)response["Success"]);
                Assert.Equal("STU-StandIn", (string)JObject.Parse((string)response["Data"])["ModelName"]);
            }
        }

        /// <summary>A pen press at screen pixel x, y once the 700 ms have passed in which the pad ignores the pen after a button.</summary>
        private static void Tap(int x, int y)
        {
            // Waits 1 second, more than the 700 ms in which the pad ignores the pen. Pixels are
            // scaled by 12 to tablet units, and the second report, pressure 500, is the press.
            Thread.Sleep(1000);
            StandInPad.Pen((ushort)(x * 12), (ushort)(y * 12), 0);
            StandInPad.Pen((ushort)(x * 12), (ushort)(y * 12), 500);
        }

        /// <summary>The next message of the type (others skipped), or null when none comes in time.</summary>
        private static JObject Next(TestSocketClient client, string type, int timeoutMilliseconds = 5000)
        {
            // Each Receive gets only the time still left, so skipped messages cannot stretch the
            // overall timeout; Max keeps that time from going negative.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            JObject message;
            do
                message = client.Receive(System.Math.Max(0, timeoutMilliseconds - (int)watch.ElapsedMilliseconds));
            while (message != null && (string)message["Type"] != type);
            return message;
        }

        /// <summary>
        /// The page is 400x300 points, the detail starts 100 points down, and the field is 80x40 at
        /// (150, 140). A null displayImage is sent as a JSON null.
        /// </summary>
        private static string SigningData(bool rotate = false, string displayImage = null, bool required = false)
        {
            return new JObject
            {
                ["PageNumber"] = 1, ["PageWidthPoints"] = 400, ["PageHeightPoints"] = 300, ["ImageOffsetPointsY"] = 100,
                ["SignatureOffsetPointsX"] = 150, ["SignatureOffsetPointsY"] = 140,
                ["SignatureWidthPoints"] = 80, ["SignatureHeightPoints"] = 40,
                ["RotateActiveSignatureImage"] = rotate, ["DisplayImage"] = displayImage, ["SignatureRequired"] = required
            }.ToString();
        }

        /// <summary>Whether a pixel at most 2 from x, y is dark.</summary>
        private static bool IsDark(Bitmap screen, int x, int y)
        {
            // Searching a 5x5 square around the point absorbs rounding in conversions such as
            // (int)(80 * Dots). The point must be at least 2 pixels from every edge, or GetPixel
            // throws.
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    if (screen.GetPixel(x + dx, y + dy).GetBrightness() < 0.3)
                        return true;
            return false;
        }

        /// <summary>
        /// Unlike IsDark, checks one exact pixel.
        /// </summary>
        private static bool IsWhite(Bitmap screen, int x, int y) => screen.GetPixel(x, y).GetBrightness() > 0.97;

        /// <summary>
        /// 80x48 has the same 5:3 shape as the 800x480 screen.
        /// </summary>
        private static string Png(Color color) => System.Convert.ToBase64String(Pdfs.Png(80, 48, color));
    }
}
