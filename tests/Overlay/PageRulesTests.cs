using System.Text.Json;
using MeldeDor.Overlay;

namespace MeldeDor.Tests.Overlay;

public class PageRulesTests
{
    private static readonly string[] Hosts = ["game.example", "CDN.Example."];

    [Theory]
    [InlineData("https://game.example/ui/index.html", true)]
    [InlineData("http://GAME.example./x", true)]        // compared as the proxy compares hosts
    [InlineData("https://cdn.example/app.js", true)]
    [InlineData("https://evil.example/", false)]
    [InlineData("https://sub.game.example/", false)]    // a list entry is a host, not a domain
    [InlineData("package://mod/index.html", true)]      // the page's own files are never held to the list
    [InlineData("about:blank", true)]
    [InlineData("file:///C:/Windows/win.ini", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("not a url", false)]
    public void UrlPolicyHoldsPagesToTheHostList(string url, bool allowed)
    {
        Assert.Equal(allowed, UrlPolicy.Check(url, Hosts, out var reason));
        Assert.Equal(allowed, reason is null);
    }

    [Fact]
    public void WithoutAListOnlyTheSchemeDecides()
    {
        Assert.True(UrlPolicy.Check("https://anything.example/", null, out _));
        Assert.False(UrlPolicy.Check("file:///etc/passwd", null, out _));
        // the request guard applies the list to web requests only, and only when there is one
        Assert.Null(BrowserHost.HostRefused("https://anything.example/", null));
        Assert.Null(BrowserHost.HostRefused("package://mod/a.png", Hosts));
        Assert.Contains("evil.example", BrowserHost.HostRefused("https://evil.example/a.png", Hosts));
    }

    [Fact]
    public void BridgeOpensOnlyForTheCommittedDocument()
    {
        var gate = new BridgeGate();
        Assert.False(gate.Allowed("https://game.example/"));       // nothing committed yet

        gate.Navigating(7);
        gate.Committed(7, "https://game.example/ui/index.html");
        Assert.True(gate.Allowed("https://game.example/ui/index.html#chat"));
        Assert.False(gate.Allowed("https://evil.example/ui/index.html"));  // another document
        Assert.False(gate.Allowed("http://game.example/ui/index.html"));   // another origin

        // a document the policy never let start (a redirect past it) closes the bridge
        gate.Committed(8, "https://evil.example/");
        Assert.False(gate.Allowed("https://evil.example/"));
        Assert.False(gate.Allowed("https://game.example/ui/index.html"));
    }

    [Fact]
    public void TriggerIsReadFromThePagesMessage()
    {
        var posted = JsonSerializer.Serialize(new { k = "trigger", n = "buy", a = "[\"car\",2,{\"x\":1}]" });
        Assert.True(PageMessages.TryParseTrigger(posted, out var name, out var args));
        Assert.Equal("buy", name);
        Assert.Equal("[\"car\",2,{\"x\":1}]", args);
    }

    [Theory]
    [InlineData("{\"k\":\"call\",\"n\":\"buy\",\"a\":\"[]\"}")]     // not a trigger
    [InlineData("{\"k\":\"trigger\",\"n\":5,\"a\":\"[]\"}")]         // name not a string
    [InlineData("{\"k\":\"trigger\",\"n\":\"buy\",\"a\":[1]}")]      // args not the JSON text
    [InlineData("{\"k\":\"trigger\",\"n\":\"buy\",\"a\":\"{}\"}")]   // args not an array
    [InlineData("{\"k\":\"trigger\",\"n\":\"buy\",\"a\":\"[1\"}")]   // args not JSON
    [InlineData("\"trigger\"")]
    [InlineData("{")]
    public void MalformedTriggersAreDropped(string json) =>
        Assert.False(PageMessages.TryParseTrigger(json, out _, out _));

    [Fact]
    public void CallCarriesTheArgumentsAsAnArray()
    {
        var call = PageMessages.BuildCall("say \"hi\"", "[1,\"two\",null]");
        using var doc = JsonDocument.Parse(call!);
        Assert.Equal("call", doc.RootElement.GetProperty("k").GetString());
        Assert.Equal("say \"hi\"", doc.RootElement.GetProperty("n").GetString());
        Assert.Equal("[1,\"two\",null]", doc.RootElement.GetProperty("a").GetRawText());

        Assert.Null(PageMessages.BuildCall("x", "{\"a\":1}"));
        Assert.Null(PageMessages.BuildCall("x", "[1] ]"));
    }

    [Fact]
    public void PackagePathsStayUnderTheRoot()
    {
        var root = Directory.CreateTempSubdirectory("meldedor-pkg").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "mod", "ui"));
            File.WriteAllText(Path.Combine(root, "mod", "ui", "a b.html"), "x");
            File.WriteAllText(Path.Combine(root, "..", Path.GetFileName(root) + "-secret"), "s");

            var found = PackageFiles.Resolve(root, "package://mod/ui/a%20b.html?v=3", out _, out _);
            Assert.Equal(Path.Combine(root, "mod", "ui", "a b.html"), found);

            Assert.Null(PackageFiles.Resolve(root, "package://mod/ui/none.html", out var status, out _));
            Assert.Equal(404, status);
            Assert.Null(PackageFiles.Resolve(null, "package://mod/ui/a%20b.html", out status, out _));
            Assert.Equal(404, status);
            // dot segments fold inside the address itself, so they cannot leave the root
            Assert.Null(PackageFiles.Resolve(root, "package://mod/%2e%2e/%2e%2e/" + Path.GetFileName(root) + "-secret", out _, out _));
            // what only unescaping turns into a climb is refused by the path rule
            foreach (var climb in new[] { "package://mod/..%2F..%2Fx", "package://mod/ui%5C..%5C..%5Cx", "package://mod/C:%2Fx" })
            {
                Assert.Null(PackageFiles.Resolve(root, climb, out status, out var detail));
                Assert.Equal(400, status);
                Assert.NotEmpty(detail);
            }
        }
        finally
        {
            File.Delete(Path.Combine(root, "..", Path.GetFileName(root) + "-secret"));
            Directory.Delete(root, true);
        }
    }
}
