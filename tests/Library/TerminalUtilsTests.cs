/*
 * Tests that GetClientIp reads the SSH client address from the environment and gives null when no
 * SSH variables are set. The test saves both variables and restores them in finally, so the
 * process environment is left as it was.
 */
using System;
using System.Net;
using Torbenix.RenmeVia.Utils.Network;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class TerminalUtilsTests
    {
        [Fact]
        public void ClientIpIsTheSshClientOrNullForALocalSession()
        {
            string connection = Environment.GetEnvironmentVariable("SSH_CONNECTION");
            string client = Environment.GetEnvironmentVariable("SSH_CLIENT");
            try
            {
                // The first field of SSH_CONNECTION is the client address, followed by the client
                // port, the server address and the server port.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", "127.0.0.2 52100 127.0.0.1 22");
                Assert.Equal(IPAddress.Parse("127.0.0.2"), TerminalUtils.GetClientIp());

                Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
                // SSH_CLIENT is cleared too, so a real SSH session running the tests cannot supply
                // an address.
                Environment.SetEnvironmentVariable("SSH_CLIENT", null);
                Assert.Null(TerminalUtils.GetClientIp());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SSH_CONNECTION", connection);
                Environment.SetEnvironmentVariable("SSH_CLIENT", client);
            }
        }
    }
}
