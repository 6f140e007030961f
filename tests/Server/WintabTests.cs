/*
 * Tests the Wintab signing path: packets fed through CWintabContext.FeedPacket reach the client as
 * PenData only while signing has a context open. Signing commands, the ignored document and image
 * commands, and the client alive checks are also tested, with the last two checked through what
 * WintabController logs into a RecordingLogger. The logger is set on the static
 * WintabController.LOGGER before the server starts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Common.Logging;
using Common.Logging.Simple;
using Newtonsoft.Json.Linq;
using Torbenix.RenmeVia.WebSocketServer.WebSignature;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.SigningDevices;
using WintabDN;
using Xunit;

namespace Torbenix.Tests.Server
{
    public class WintabTests
    {
        /// <summary>Keeps what WintabController logs.</summary>
        private sealed class RecordingLogger : AbstractSimpleLogger
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            public RecordingLogger() : base("Wintab", LogLevel.All, false, false, false, null) { }

            protected override void WriteInternal(LogLevel level, object message, Exception exception) => Lines.Enqueue(level + " " + message);

            /// <summary>
            /// Polls every 20 ms; returns true once any line recorded so far contains the text, or
            /// false after 5 seconds.
            /// </summary>
            public bool WaitFor(string text)
            {
                var watch = Stopwatch.StartNew();
                while (!Lines.Any(line => line.Contains(text)))
                {
                    if (watch.ElapsedMilliseconds > 5000)
                        return false;
                    Thread.Sleep(20);
                }
                return true;
            }
        }

        /// <summary>
        /// FeedPacket returns 1 when an open context took the packet, which must then produce the
        /// next message, a PenData.
        /// </summary>
        private static JObject FeedAndReceivePenData(TestSocketClient client, int x, int y, uint pressure)
        {
            Assert.Equal(1, CWintabContext.FeedPacket(x, y, pressure));
            var message = client.Receive();
            Assert.Equal("PenData", (string)message["Type"]);
            return JObject.Parse((string)message["Data"]);
        }

        [Fact]
        public void SigningSendsFedPacketsAsPenDataWhileTheContextIsOpen()
        {
            using (ServerTests.StartServer(SigningDeviceType.Wintab, out int port))
            using (var client = new TestSocketClient(port))
            {
                Assert.Equal("Successfully connected.", (string)client.Command("CONNECT")["Message"]);
                // CONNECT alone opens no context, so a packet is refused with 0.
                Assert.Equal(0, CWintabContext.FeedPacket(1, 1, 1));

                var response = client.Command("START_SIGNING", "{}");
                Assert.True((bool)response["Success"]);
                Assert.Equal("Ready for signing.", (string)response["Message"]);
                var pen = FeedAndReceivePenData(client, 120, 340, 512);
                Assert.Equal(120, (double)pen["X"]);
                Assert.Equal(340, (double)pen["Y"]);
                // Pressure is passed on raw (512), unlike the Wacom path, which scales it to 0..1.
                Assert.Equal(512, (float)pen["Pressure"]);
                Assert.True((bool)pen["Pen"] && (bool)pen["Writing"]);
                // Time counts from the first packet; after a 30 ms sleep the next must show at
                // least 20, leaving room for timer coarseness.
                Assert.Equal(0, (long)pen["Time"]);
                Thread.Sleep(30);
                Assert.True((long)FeedAndReceivePenData(client, 121, 341, 500)["Time"] >= 20);

                Assert.Equal("Signing successfully stopped.", (string)client.Command("CANCEL_SIGNING")["Message"]);
                // Cancelling closes the context: packets are refused and nothing reaches the
                // client.
                Assert.Equal(0, CWintabContext.FeedPacket(122, 342, 500));
                Assert.Null(client.Receive(300));

                client.Command("START_SIGNING", "{}");
                FeedAndReceivePenData(client, 1, 2, 3);
                Thread.Sleep(30);
                Assert.Equal("Signature undo success.", (string)client.Command("UNDO_SIGNATURE")["Message"]);
                // Undo also closes the context, and the next START_SIGNING restarts Time at 0.
                Assert.Equal(0, CWintabContext.FeedPacket(1, 2, 3));
                client.Command("START_SIGNING", "{}");
                Assert.Equal(0, (long)FeedAndReceivePenData(client, 1, 2, 3)["Time"]);

                Assert.Equal("Signature successfully committed.", (string)client.Command("COMMIT_SIGNATURE")["Message"]);
                Assert.Equal(0, CWintabContext.FeedPacket(1, 2, 3));

                client.Command("START_SIGNING", "{}");
                client.Command("START_SIGNING", "{}"); // the next field: the open context is closed first
                Assert.Equal("Successfully disconnected.", (string)client.Command("DISCONNECT")["Message"]);
                Assert.Equal(0, CWintabContext.FeedPacket(1, 2, 3));
            }
        }

        [Fact]
        public void DocumentImageAndNotificationsAreIgnored()
        {
            var log = new RecordingLogger();
            WintabController.LOGGER = log;
            using (ServerTests.StartServer(SigningDeviceType.Wintab, out int port))
            using (var client = new TestSocketClient(port))
            {
                // With Wintab a document or image is accepted without effect: Success is true,
                // with a fixed message.
                client.SendBinary(new byte[] { 1, 2, 3 });
                var response = client.Receive();
                Assert.Equal("PUT_DOCUMENT", (string)response["Command"]);
                Assert.True((bool)response["Success"]);
                Assert.Equal("Command ignored, not applicable.", (string)response["Message"]);
                Assert.Equal("Command ignored, not applicable.", (string)client.Command("DISPLAY_IMAGE", "iVBORw0=")["Message"]);

                client.Send("Notification", "CHANGED_CHECKBOX_STATE", "{\"box\":true}");
                client.Send("Notification", "CHANGED_TEXTFIELD_VALUE", "{\"name\":\"x\"}");
                // Both notifications only log a warning that quotes the data string as sent.
                Assert.True(log.WaitFor("Warn Unexpected call of empty SetNewCheckboxState method with notification data string \"{\"box\":true}\""));
                Assert.True(log.WaitFor("Warn Unexpected call of empty SetNewTextFieldValue method with notification data string \"{\"name\":\"x\"}\""));
                Assert.Null(client.Receive(300));
            }
        }

        [Fact]
        public void DynamicConnectWithWintabCreatesTheController()
        {
            using (ServerTests.StartServer(SigningDeviceType.Dynamic, out int port))
            using (var client = new TestSocketClient(port))
            {
                var response = client.Command("CONNECT", "Wintab");
                Assert.True((bool)response["Success"]);
                Assert.Equal("Successfully connected.", (string)response["Message"]);

                Assert.Equal("Ready for signing.", (string)client.Command("START_SIGNING", "{}")["Message"]);
                Assert.Equal(7, (double)FeedAndReceivePenData(client, 7, 8, 9)["X"]);
                client.Command("DISCONNECT");
            }
        }

        [Fact]
        public void ClientAliveChecksAreSentAndAnAnsweringClientStaysAlive()
        {
            var log = new RecordingLogger();
            WintabController.LOGGER = log;
            int port = TestSocketClient.FreePort();
            // Sets two timings: a check every 0.2 seconds and a 1 second timeout.
            var configuration = new WebSignatureSocketServerConfiguration
            {
                WebSocketPort = (ushort)port, SigningDeviceType = SigningDeviceType.Wintab, ClientAliveCheckIntervalSeconds = 0.2f, ClientAliveTimeoutSeconds = 1
            };
            using (new WebSignatureSocketServer(configuration))
            using (var client = new TestSocketClient(port))
            {
                Assert.Equal("Successfully connected.", (string)client.Command("CONNECT")["Message"]);
                // Answering 8 checks spans about 1.6 seconds, longer than the 1 second timeout, so
                // the client stays alive only because it answers.
                for (int i = 0; i < 8; i++)
                {
                    Assert.Equal("ClientAliveCheck", (string)client.Receive(2000)["Type"]);
                    client.Send("ClientAliveCheck", "");
                }

                Assert.True(log.WaitFor("HandleClientIsAlive method called."));
                Assert.DoesNotContain(log.Lines, line => line.Contains("Client is dead!"));
                // After the loop the client stops answering, so the server must declare it dead
                // within WaitFor's 5 seconds.
                Assert.True(log.WaitFor("Client is dead!")); // once the answers stop
            }
        }
    }
}
