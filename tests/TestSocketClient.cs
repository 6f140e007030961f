using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace Torbenix.Tests
{
    /// <summary>
    /// A WebSocket client as the browser page is one: sends SocketMessage JSON and collects what the server sends.
    /// </summary>
    public sealed class TestSocketClient : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<JObject> _messages = new BlockingCollection<JObject>();

        public TestSocketClient(int port)
        {
            _socket = new WebSocket("ws://localhost:" + port + "/");
            _socket.OnMessage += (sender, e) => _messages.Add(JObject.Parse(e.Data));
            _socket.Connect();
            if (_socket.ReadyState != WebSocketState.Open)
                throw new InvalidOperationException("Connection to port " + port + " failed.");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits until a server accepts connections on the port.</summary>
        public static void WaitForListener(int port, int timeoutMilliseconds = 20000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < timeoutMilliseconds)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        public void Send(string type, string message, string data = null)
        {
            _socket.Send(new JObject { ["Type"] = type, ["Message"] = message, ["Data"] = data }.ToString());
        }

        public void SendText(string text) => _socket.Send(text);

        public void SendBinary(byte[] data) => _socket.Send(data);

        /// <summary>The next message, or null when none comes in time.</summary>
        public JObject Receive(int timeoutMilliseconds = 5000)
        {
            return _messages.TryTake(out var message, timeoutMilliseconds) ? message : null;
        }

        /// <summary>Sends a command and returns its CommandResponse (messages that come before it are passed over).</summary>
        public JObject Command(string command, string data = null)
        {
            Send("Command", command, data);
            JObject message;
            while ((message = Receive()) != null && (string)message["Type"] != "CommandResponse") { }
            return message;
        }

        public void Dispose() => _socket.Close();
    }
}
