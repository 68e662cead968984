using System.Net;
using MeldeDor.Overlay;

namespace MeldeDor.Tests.Overlay;

public class NetGuardTests
{
    // documentation ranges (RFC 5737) stand for public addresses: they are only data here
    private static Func<string, Task<IPAddress[]>> Answers(string address) =>
        _ => Task.FromResult(new[] { IPAddress.Parse(address) });

    [Theory]
    [InlineData("http://127.0.0.1/")]
    [InlineData("http://0x7f.1/")]              // loopback in an inet_aton form
    [InlineData("https://192.168.1.1/admin")]
    [InlineData("https://10.0.0.5:8443/")]
    [InlineData("https://[fd00::1]/")]
    [InlineData("https://[::ffff:172.16.0.1]/")]
    [InlineData("https://[64:ff9b::a00:1]/")]   // 10.0.0.1 through NAT64
    [InlineData("http://router/")]              // a single label is a local name
    [InlineData("http://nas.lan/")]
    [InlineData("file:///C:/x")]
    public async Task LocalTargetsAreRefusedWithoutResolving(string url)
    {
        var resolved = false;
        Assert.NotNull(await NetGuard.CheckRequestAsync(url, h => { resolved = true; return Answers("203.0.113.9")(h); }));
        Assert.False(resolved);
    }

    [Theory]
    [InlineData("192.168.0.20", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("::1", false)]
    [InlineData("203.0.113.9", true)]
    public async Task ANameIsJudgedByWhatItResolvesTo(string answer, bool allowed)
    {
        var refusal = await NetGuard.CheckRequestAsync("https://game.example/", Answers(answer));
        Assert.Equal(allowed, refusal is null);
    }

    [Fact]
    public async Task UnresolvedNamesAreRefused()
    {
        Assert.NotNull(await NetGuard.CheckRequestAsync("https://game.example/", _ => Task.FromResult(Array.Empty<IPAddress>())));
        Assert.NotNull(await NetGuard.CheckRequestAsync("https://game.example/",
            _ => Task.FromException<IPAddress[]>(new System.Net.Sockets.SocketException())));
    }

    [Fact]
    public async Task TheMachinesOwnNetworkIsRefused()
    {
        try
        {
            NetGuard.UseInterfaces(() => [(IPAddress.Parse("198.51.100.7"), 24)]);
            Assert.NotNull(await NetGuard.CheckRequestAsync("https://198.51.100.200/", Answers("203.0.113.9")));
            Assert.NotNull(await NetGuard.CheckRequestAsync("https://game.example/", Answers("198.51.100.1")));
            Assert.Null(await NetGuard.CheckRequestAsync("https://198.51.101.1/", Answers("203.0.113.9")));
        }
        finally { NetGuard.UseInterfaces(null); }
    }
}
