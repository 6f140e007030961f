// Stand-in for the Cassia terminal services library, which no registry here serves. It declares only the
// members TerminalUtils calls. The current session's client address is the remote end of the login session
// as the system gives it to the process: the first field of SSH_CONNECTION or SSH_CLIENT ("client-ip
// client-port server-ip server-port"). A local (console) session has none, so the address is null.
using System;
using System.Net;

namespace Cassia
{
    public interface ITerminalServicesSession
    {
        IPAddress ClientIPAddress { get; }
    }

    public interface ITerminalServicesManager
    {
        ITerminalServicesSession CurrentSession { get; }
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServicesSession CurrentSession => new TerminalServicesSession();
    }

    internal class TerminalServicesSession : ITerminalServicesSession
    {
        public IPAddress ClientIPAddress
        {
            get
            {
                string connection = Environment.GetEnvironmentVariable("SSH_CONNECTION") ?? Environment.GetEnvironmentVariable("SSH_CLIENT");
                string client = connection?.Trim().Split(' ')[0];
                return client != null && IPAddress.TryParse(client, out IPAddress address) ? address : null;
            }
        }
    }
}
