/*
 * Tests WebSignatureSocketServer through a WebSocket client with no signing device and with the
 * dynamic device type. One test also runs the built executable under mono with an edited app
 * config. StartServer builds a server on a free port with an optional configuration callback;
 * WacomTests and WintabTests use it too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torbenix.RenmeVia.WebSocketServer.WebSignature;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;
using Xunit;

namespace Torbenix.Tests.Server
{
    public class ServerTests
    {
        /// <summary>
        /// The callback runs after port and device type are set, so it may change any setting,
        /// these two included; the caller disposes the returned server.
        /// </summary>
        internal static WebSignatureSocketServer StartServer(SigningDeviceType type, out int port, Action<WebSignatureSocketServerConfiguration> configure = null)
        {
            port = TestSocketClient.FreePort();
            var configuration = new WebSignatureSocketServerConfiguration { WebSocketPort = (ushort)port, SigningDeviceType = type };
            configure?.Invoke(configuration);
            return new WebSignatureSocketServer(configuration);
        }

        [Fact]
        public void StartsFromAppConfigOnTheConfiguredPort()
        {
            // The executable and every file beside it are copied into a new temp folder, so
            // editing the config there leaves the build output untouched.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torbenix.RenmeVia.WebSocketServer.exe");
            string dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            int port = TestSocketClient.FreePort();
            string config = Path.Combine(dir, Path.GetFileName(exe) + ".config");
            string text = File.ReadAllText(config);
            // Standard output is redirected so the server's console messages can be asserted on.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, Path.GetFileName(exe)) + "\"") { UseShellExecute = false, RedirectStandardOutput = true };

            // A malformed value is reported, and the server does not start.
            File.WriteAllText(config, text.Replace("webSocketPort=\"3000\"", "webSocketPort=\"31x11\""));
            using (var invalid = Process.Start(start))
            {
                // ReadToEnd returns only when the process closes its output, so it also waits for
                // the failed start to finish.
                Assert.Contains("Invalid application configuration! Server not started.", invalid.StandardOutput.ReadToEnd());
                invalid.WaitForExit();
                Assert.Equal(1, invalid.ExitCode);
            }

            File.WriteAllText(config, text.Replace("webSocketPort=\"3000\"", "webSocketPort=\"" + port + "\""));
            var closed = new ManualResetEventSlim();
            var process = Process.Start(start);
            // e.Data is null when the stream ends, hence the null-conditional with == true. The
            // handler is attached before BeginOutputReadLine so no line can arrive unheard.
            process.OutputDataReceived += (sender, e) => { if (e.Data?.Contains("Closing socket connection from 127.0.0.1:") == true) closed.Set(); };
            process.BeginOutputReadLine();
            try
            {
                TestSocketClient.WaitForListener(port);
                using (var client = new TestSocketClient(port))
                {
                    // A freshly started executable has no handlers registered, so even
                    // GET_DOCUMENT fails.
                    var response = client.Command("GET_DOCUMENT");
                    Assert.Equal("CommandResponse", (string)response["Type"]);
                    Assert.Equal("GET_DOCUMENT", (string)response["Command"]);
                    Assert.False((bool)response["Success"]);
                    Assert.Equal("No handler registered for this command at the socket server!", (string)response["Message"]);
                }

                // The closing line is logged only after the client is disposed at the end of the
                // using block.
                Assert.True(closed.Wait(10000), "the closing is logged with the client's address");
            }
            finally
            {
                // Runs even when an assertion fails, so no server process or temp folder is left
                // behind.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CoreCommandsAreAnsweredByTheRegisteredHandlers()
        {
            using (var server = StartServer(SigningDeviceType.None, out int port))
            using (var client = new TestSocketClient(port))
            {
                // Handlers can be set after the server starts. A handler's return value becomes
                // the response's Message, and its out value becomes Data.
                server.GetDocumentHandler = (out string data) => { data = "JVBERi0="; return "document"; };
                server.GetSigningDisplayLayoutHandler = (string arguments, out string data) => { data = "layout of " + arguments; return "layout"; };
                server.SaveFieldsDataHandler = data => "saved " + data;
                server.ToggleSecondScreenHandler = () => "toggled";
                // An exception thrown by a handler becomes a failed response whose Message is the
                // exception's message.
                server.PrintDocumentHandler = data => throw new InvalidOperationException("no printer");

                var response = client.Command("GET_DOCUMENT");
                Assert.True((bool)response["Success"]);
                Assert.Equal("document", (string)response["Message"]);
                Assert.Equal("JVBERi0=", (string)response["Data"]);

                response = client.Command("GET_SIGNING_DISPLAY_LAYOUT", "A4");
                Assert.Equal("layout", (string)response["Message"]);
                Assert.Equal("layout of A4", (string)response["Data"]);

                Assert.Equal("saved {}", (string)client.Command("SAVE_FIELDS_DATA", "{}")["Message"]);
                Assert.Equal("toggled", (string)client.Command("TOGGLE_SECOND_SCREEN")["Message"]);

                response = client.Command("PRINT_DOCUMENT", "x");
                Assert.False((bool)response["Success"]);
                Assert.Equal("no printer", (string)response["Message"]);

                // QUIT_APPLICATION has no handler here, so it gets the same failure as an
                // unregistered command.
                response = client.Command("QUIT_APPLICATION");
                Assert.False((bool)response["Success"]);
                Assert.Equal("No handler registered for this command at the socket server!", (string)response["Message"]);
            }
        }

        [Fact]
        public void WrongInputIsAnsweredAsSocketControllerSays()
        {
            using (StartServer(SigningDeviceType.None, out int port))
            using (var client = new TestSocketClient(port))
            {
                // Raw text that is not JSON at all, as opposed to JSON with a wrong type or
                // command.
                client.SendText("not json");
                var response = client.Receive();
                Assert.False((bool)response["Success"]);
                Assert.StartsWith("Invalid message format!", (string)response["Message"]);

                client.Send("PenData", "GET_DOCUMENT");
                Assert.StartsWith("Invalid message type \"PenData\"", (string)client.Receive()["Message"]);

                Assert.Equal("INVALID COMMAND \"FLY\"!", (string)client.Command("FLY")["Message"]);

                // Notifications get no response, whether the notification is unknown or known;
                // Receive(1000) returns null when nothing arrives in that second.
                client.Send("Notification", "UNKNOWN_NOTIFICATION");
                client.Send("Notification", "CHANGED_CHECKBOX_STATE", "{}");
                Assert.Null(client.Receive(1000));
            }
        }

        [Fact]
        public void DeviceCommandsWithoutDeviceAnswerNotAvailable()
        {
            using (StartServer(SigningDeviceType.None, out int port))
            using (var client = new TestSocketClient(port))
            {
                var response = client.Command("START_SIGNING", "{}");
                Assert.Equal("START_SIGNING", (string)response["Command"]);
                Assert.Equal("Signing device controller not available!", (string)response["Message"]);

                // A binary frame is treated as PUT_DOCUMENT and answered under that command name.
                client.SendBinary(new byte[] { 1, 2, 3 });
                response = client.Receive();
                Assert.Equal("PUT_DOCUMENT", (string)response["Command"]);
                Assert.Equal("Signing device controller not available!", (string)response["Message"]);
            }
        }

        [Fact]
        public void DynamicConnectNeedsAValidDeviceType()
        {
            using (StartServer(SigningDeviceType.Dynamic, out int port))
            using (var client = new TestSocketClient(port))
            {
                // "Printer" is refused as the device type for CONNECT when the configured type is
                // Dynamic.
                var response = client.Command("CONNECT", "Printer");
                Assert.False((bool)response["Success"]);
                Assert.Equal("Signing device type must be specified in connect command when having dynamic signing device type as application setting!", (string)response["Message"]);
            }
        }
    }
}
