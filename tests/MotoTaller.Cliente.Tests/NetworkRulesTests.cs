using System.Net;

namespace MotoTaller.Cliente.Tests;

public sealed class NetworkRulesTests
{
    [Fact]
    public void OnlyPrivateIpv4RangesAreOfferedAndTheFirewallSubnetIsTheirNetwork()
    {
        foreach (var ip in new[] { "10.0.0.1", "172.16.0.1", "172.31.255.254", "192.168.1.20" }) Assert.True(NetworkSetup.PrivateIp(IPAddress.Parse(ip)), ip);
        foreach (var ip in new[] { "172.15.0.1", "172.32.0.1", "192.169.1.1", "8.8.8.8", "127.0.0.1", "fd00::1" }) Assert.False(NetworkSetup.PrivateIp(IPAddress.Parse(ip)), ip);
        Assert.Equal("192.168.1.0/24", NetworkSetup.Subnet("192.168.1.20", 24));
        Assert.Equal("172.16.0.0/12", NetworkSetup.Subnet("172.20.3.4", 12));
    }
}
