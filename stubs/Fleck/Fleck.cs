// Stand-in for the Fleck WebSocket server library, which no registry here serves. It declares only the
// members SocketController calls and hands the WebSocket work (ws and wss, text and binary frames) on to
// websocket-sharp (package WebSocketSharp-netstandard).
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing is logged by default in this stub, whereas Fleck's default writes each message
        /// at or above FleckLog.Level to the console.
        /// </summary>
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => { };
    }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>
        /// Both sends return nothing here, while Fleck's Send methods return a Task that completes
        /// once the frame has been written.
        /// </summary>
        void Send(string message);
        void Send(byte[] message);
    }

    public interface ISocket
    {
        void Close();
    }

    public class WebSocketServer : ISocket, IDisposable
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private readonly bool _secure;
        private WebSocketSharp.Server.WebSocketServer _server;

        public X509Certificate2 Certificate { get; set; }

        public SslProtocols EnabledSslProtocols { get; set; }

        public ISocket ListenerSocket => this;

        /// <summary>
        /// The supportDualStack argument is ignored in this stub, unlike Fleck, where it makes an
        /// IPv6 listening socket also accept IPv4 clients.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            var uri = new Uri(location);
            _secure = uri.Scheme == "wss";
            _address = IPAddress.Parse(uri.Host);
            _port = uri.Port;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(_address, _port, _secure);
            _server.Log.Output = (data, file) => FleckLog.LogAction(ToLogLevel(data.Level), data.Message, null);
            if (_secure)
            {
                _server.SslConfiguration.ServerCertificate = Certificate;
                _server.SslConfiguration.EnabledSslProtocols = EnabledSslProtocols;
            }
            // Only the root path is served, so a client asking for any other path is refused;
            // Fleck passes connections on any path to the same configuration.
            _server.AddWebSocketService<Session>("/", session => session.Configure = config);
            _server.Start();
            FleckLog.LogAction(LogLevel.Info, $"Server started at {(_secure ? "wss" : "ws")}://{_address}:{_port}", null);
        }

        private static LogLevel ToLogLevel(WebSocketSharp.LogLevel level)
        {
            switch (level)
            {
                case WebSocketSharp.LogLevel.Error:
                case WebSocketSharp.LogLevel.Fatal:
                    return LogLevel.Error;
                case WebSocketSharp.LogLevel.Warn:
                    return LogLevel.Warn;
                case WebSocketSharp.LogLevel.Info:
                    return LogLevel.Info;
                default:
                    return LogLevel.Debug;
            }
        }

        public void Close()
        {
            if (_server != null && _server.IsListening)
                _server.Stop();
        }

        public void Dispose()
        {
            Close();
            _server = null;
        }

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            private readonly Session _session;
            // Kept from the open: the context is gone once the socket is closed, and OnClose still reads it.
            private readonly IPEndPoint _endPoint;

            public Connection(Session session)
            {
                _session = session;
                _endPoint = session.Context.UserEndPoint;
            }

            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = message => { };
            public Action<byte[]> OnBinary { get; set; } = binary => { };

            public IWebSocketConnectionInfo ConnectionInfo => this;

            public string ClientIpAddress => _endPoint.Address.ToString();

            public int ClientPort => _endPoint.Port;

            public void Send(string message) => _session.SendText(message);

            public void Send(byte[] message) => _session.SendBinary(message);
        }

        private class Session : WebSocketBehavior
        {
            private Connection _connection;

            public Action<IWebSocketConnection> Configure;

            public void SendText(string message) => Send(message);

            public void SendBinary(byte[] message) => Send(message);

            protected override void OnOpen()
            {
                _connection = new Connection(this);
                Configure(_connection);
                _connection.OnOpen();
            }

            protected override void OnClose(CloseEventArgs e) => _connection?.OnClose();

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                    _connection.OnMessage(e.Data);
                else if (e.IsBinary)
                    _connection.OnBinary(e.RawData);
            }

            protected override void OnError(ErrorEventArgs e) => FleckLog.LogAction(LogLevel.Error, e.Message, e.Exception);
        }
    }
}
