/*
 * Returns the client IP address of the current Remote Desktop session through one shared Cassia
 * manager.
 */
using Cassia;
using System.Net;

namespace Torbenix.RenmeVia.Utils.Network
{
    public static class TerminalUtils
    {
        private static readonly ITerminalServicesManager _manager = new TerminalServicesManager();

        public static IPAddress GetClientIp()
        {
            return _manager.CurrentSession.ClientIPAddress;
        }
    }
}
