using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using MeldeDor.Server.Network;

namespace MeldeDor.Tests.Server;

public class JoinRulesTests
{
    private static readonly IPAddress Player = IPAddress.Parse("203.0.113.7");

    [Fact]
    public void A_join_token_is_taken_only_by_its_address_on_its_shard_and_only_in_time()
    {
        long now = 0;
        var tokens = new JoinTokens(() => now);
        var token = tokens.Issue(Player, 1, "serial", "login", "42")!;

        Assert.False(tokens.TryTake(token, IPAddress.Parse("203.0.113.8"), 1, out _));
        Assert.False(tokens.TryTake(token, Player, 0, out _));
        Assert.True(tokens.TryTake(token, Player.MapToIPv6(), 1, out var identity));   // the v6 socket's view of the address
        Assert.Equal(new JoinIdentity("serial", "login", "42"), identity);
        Assert.False(tokens.TryTake(token, Player, 1, out _));

        var late = tokens.Issue(Player, 0, "", "", "")!;
        Assert.Equal(1, tokens.Pending);
        now = JoinTokens.LifetimeMs;
        Assert.Equal(0, tokens.Pending);
        Assert.False(tokens.TryTake(late, Player, 0, out _));
    }

    [Fact]
    public void A_challenge_nonce_is_good_once_in_time_and_an_address_holds_only_its_share()
    {
        long now = 0;
        var challenges = new JoinChallenges(() => now, 20000, 2);
        var first = challenges.Issue(Player)!;
        var second = challenges.Issue(Player)!;
        Assert.Null(challenges.Issue(Player));
        Assert.NotNull(challenges.Issue(IPAddress.Loopback));

        Assert.True(challenges.TryConsume(first));
        Assert.False(challenges.TryConsume(first));
        now = 20000;
        Assert.False(challenges.TryConsume(second));
        Assert.NotNull(challenges.Issue(Player));
    }

    [Theory]
    [InlineData("play.example.com:31130", "play.example.com:31130")]
    [InlineData("xn--bcher-kva.de:1", "xn--bcher-kva.de:1")]
    [InlineData("203.0.113.7:31130", "203.0.113.7:31130")]
    [InlineData("[2001:db8::1]:31130", "[2001:db8::1]:31130")]
    [InlineData("Play.example.com:31130", null)]
    [InlineData("bücher.de:1", null)]
    [InlineData("play.example.com", null)]
    [InlineData("play.example.com:031130", null)]
    [InlineData("play.example.com:65536", null)]
    [InlineData("play.example.com.:1", null)]
    [InlineData("-play.example.com:1", null)]
    [InlineData("2001:db8::1:31130", null)]
    [InlineData("[2001:DB8::1]:31130", null)]
    [InlineData("[2001:db8:0::1]:31130", null)]
    [InlineData("203.0.113.07:1", null)]
    [InlineData("", null)]
    public void Only_a_canonically_written_address_is_a_server_id(string text, string? expected)
    {
        Assert.Equal(expected, ServerAddress.CanonicalAddr(text));
    }

    [Theory]
    [InlineData("play.example.com:31130", "play.example.com:31130")]
    [InlineData("http://play.example.com:31130/", "play.example.com:31130")]
    [InlineData("http://play.example.com:31130/servers", null)]
    [InlineData("http://Play.example.com:31130", null)]
    public void The_lobby_id_is_the_canonical_address_also_from_a_url(string id, string? expected)
    {
        Assert.Equal(expected, ServerAddress.LobbyId(id));
    }

    [Fact]
    public void The_key_set_keeps_only_p256_public_keys_and_a_bad_or_missing_file_leaves_logins_off()
    {
        using var good = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var q = good.ExportParameters(false).Q;
        string x = System.Buffers.Text.Base64Url.EncodeToString(q.X), y = System.Buffers.Text.Base64Url.EncodeToString(q.Y);
        var offCurve = (byte[])q.Y!.Clone();
        offCurve[31] ^= 1;
        var keys = new object[]
        {
            new { kid = "good", kty = "EC", crv = "P-256", x, y },
            new { kid = "curve", kty = "EC", crv = "P-384", x, y },
            new { kid = "off", kty = "EC", crv = "P-256", x, y = System.Buffers.Text.Base64Url.EncodeToString(offCurve) },
            new { kid = "short", kty = "EC", crv = "P-256", x = x[..40], y },
            new { kid = "good", kty = "EC", crv = "P-256", x, y },
        };
        var dir = Directory.CreateTempSubdirectory("meldedor-keys-").FullName;
        try
        {
            var path = Path.Combine(dir, "lobby-keys.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { keys }));
            var set = LobbyKeys.Load(path);
            Assert.Equal(1, set.Count);
            Assert.NotNull(set.Get("good"));
            Assert.Null(set.Get("off"));

            File.WriteAllText(path, "{\"keys\":");
            Assert.Equal(0, LobbyKeys.Load(path).Count);
            Assert.Equal(0, LobbyKeys.Load(Path.Combine(dir, "none.json")).Count);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("AQID", new byte[] { 1, 2, 3 })]
    [InlineData("-_8", new byte[] { 0xfb, 0xff })]
    [InlineData("AQ*D", null)]
    [InlineData("A", null)]
    [InlineData(null, null)]
    public void Base64url_text_decodes_or_is_refused(string? text, byte[]? expected)
    {
        Assert.Equal(expected, Base64Url.Decode(text));
    }
}
