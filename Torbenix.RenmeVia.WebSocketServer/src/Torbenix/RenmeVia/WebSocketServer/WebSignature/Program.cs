/*
 * Reads the server's section group from the executable's configuration file, checks it, and runs
 * the signing server until Ctrl+C. The exit code is 1 for an invalid configuration and 0 after a
 * normal stop.
 */
using System;
using System.Configuration;
using System.Threading;

using Common.Logging;

using Torbenix.RenmeVia.Utils.Configuration;
using Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature
{
    /// <summary>
    /// Starts the WebSocket signing server from App.config and runs it until the process is stopped.
    /// </summary>
    public static class Program
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            var settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                .GetSectionGroup(ApplicationSettings.GROUP_NAME) as ApplicationSettings;
            if (!settings.Validate())
            {
                LOGGER.Error("Invalid application configuration! Server not started.");
                return 1;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive, so Main resumes after WaitOne and
                // the using block disposes the server before the process exits.
                e.Cancel = true;
                stopped.Set();
            };
            using (new WebSignatureSocketServer(settings.WebSignatureSocketServer))
            {
                LOGGER.Info("WebSocket signing server running. Press Ctrl+C to stop it.");
                // Blocks the main thread until the Ctrl+C handler sets the event.
                stopped.WaitOne();
            }
            LOGGER.Info("WebSocket signing server stopped.");
            return 0;
        }
    }
}
