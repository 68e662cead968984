namespace MeldeDor.Overlay;

/// <summary>Holds a page to the document it committed. The navigation the URL policy last let
/// start is remembered; when that one commits, its address is the page's document, and
/// messages, calls and scripts pass only for that document. A commit of any navigation the
/// policy did not let start closes the bridge until the next one that it did.
/// A document is compared by its origin: moving inside it (a fragment, a history entry it
/// pushed) is the same document, and the host list is held per host anyway.</summary>
internal sealed class BridgeGate
{
    private ulong? _accepted;
    private string? _document;

    public void Navigating(ulong navId) => _accepted = navId;

    public void Committed(ulong navId, string source) =>
        _document = navId == _accepted ? Origin(source) : null;

    public bool Allowed(string url) => _document is not null && Origin(url) == _document;

    private static string? Origin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        return uri.Authority.Length > 0 ? uri.GetLeftPart(UriPartial.Authority) : url.Split('#')[0];
    }
}
