// Stand-in for the overlay's renderer (002_overlay BrowserHost over WebView2), which cannot run here.
// It keeps the pages the client's Browsers makes (their url, active flag), the limits it is given,
// and plays each page's own script: a page raises domReady once it has loaded a url, and it answers a
// call by triggering the same name and arguments back, as a page that echoes its calls would.
using MeldeDor.Overlay;

namespace MeldeDor.Stubs.Browser;

internal sealed class StandInBrowserHost : IBrowserHost
{
    public event Action<int, string, string>? Trigger;
    public event Action<int>? DomReady;
    public event Action<int, string, string>? LoadFailed;
    public event Action<string>? Log;

    /// <summary>The pages by id, with the url each one shows.</summary>
    public Dictionary<int, string> Pages { get; } = new();
    public HashSet<int> Active { get; } = new();
    public IReadOnlyCollection<string>? AllowedHosts { get; set; }
    public string? PackageRoot { get; private set; }
    public int ProxyPort { get; private set; }
    public bool Input { get; private set; }

    public void SetAllowedHosts(IReadOnlyCollection<string> hosts) => AllowedHosts = hosts;
    public void SetPackageRoot(string folder) => PackageRoot = folder;
    public void SetProxy(int port, string? realm, string? secret) => ProxyPort = port;
    public void SetInput(bool ui) => Input = ui;

    public void Create(int id, string url)
    {
        Pages[id] = url;
        Load(id, url);
    }

    public void Destroy(int id)
    {
        Pages.Remove(id);
        Active.Remove(id);
    }

    public void Navigate(int id, string url)
    {
        if (!Pages.ContainsKey(id)) return;
        Pages[id] = url;
        Load(id, url);
    }

    public void Reload(int id, bool ignoreCache)
    {
        if (Pages.TryGetValue(id, out var url)) Load(id, url);
    }

    public void Execute(int id, string code)
    {
        if (Pages.ContainsKey(id)) Log?.Invoke($"page {id} runs {code.Length} characters of script (not run by the stand-in)");
    }

    public void Call(int id, string name, string argsJson)
    {
        if (Pages.ContainsKey(id)) Trigger?.Invoke(id, name, argsJson);
    }

    public void SetActive(int id, bool active)
    {
        if (!Pages.ContainsKey(id)) return;
        if (active) Active.Add(id);
        else Active.Remove(id);
    }

    /// <summary>A page loads what the overlay's own url rules let it: otherwise its load fails, as BrowserHost's does.</summary>
    private void Load(int id, string url)
    {
        if (UrlPolicy.Check(url, AllowedHosts, out var reason)) DomReady?.Invoke(id);
        else LoadFailed?.Invoke(id, url, reason!);
    }

    public void Dispose() => Pages.Clear();
}
