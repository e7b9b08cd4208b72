/*
 * Expects ConnectExchRemotePowerShell to return false when no Exchange remote PowerShell endpoint
 * answers on localhost.
 */
using ExRemotePS;
using Xunit;

namespace Tests
{
    public class RemoteExPSTest
    {
        [Fact]
        public void ConnectReturnsFalseWhenTheEndpointCannotBeReached()
        {
            RemoteExPS remote = new RemoteExPS();

            Assert.False(remote.ConnectExchRemotePowerShell("localhost", "admin", "secret"));
        }
    }
}
