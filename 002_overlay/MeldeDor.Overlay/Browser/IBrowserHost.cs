namespace MeldeDor.Overlay;

/// <summary>What the client's browser list drives: the pages on the overlay, their input,
/// their network limits, and the events they raise on the overlay's thread.</summary>
public interface IBrowserHost : IDisposable
{
    event Action<int, string, string>? Trigger;
    event Action<int>? DomReady;
    event Action<int, string, string>? LoadFailed;
    event Action<string>? Log;

    void SetAllowedHosts(IReadOnlyCollection<string> hosts);
    void SetPackageRoot(string folder);
    void SetProxy(int port, string? realm, string? secret);

    void Create(int id, string url);
    void Destroy(int id);
    void Navigate(int id, string url);
    void Reload(int id, bool ignoreCache);
    void Execute(int id, string code);
    void Call(int id, string name, string argsJson);
    void SetActive(int id, bool active);
    void SetInput(bool ui);
}
