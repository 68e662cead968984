namespace MeldeDor.Overlay;

/// <summary>Where a page may go. Its own package:// files and the browser's own about:, data:
/// and blob: documents always; http and https only to a host on the list, when there is a list
/// (hosts compare as the filtering proxy compares them); nothing else.</summary>
public static class UrlPolicy
{
    public static bool Check(string url, IReadOnlyCollection<string>? allowedHosts, out string? reason)
    {
        reason = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) { reason = "bad url: " + url; return false; }
        switch (uri.Scheme)
        {
            case "package" or "about" or "data" or "blob":
                return true;
            case "http" or "https":
                if (allowedHosts is null) return true;
                var host = NetGuard.Normalize(uri.IdnHost);
                if (allowedHosts.Any(h => NetGuard.Normalize(h) == host)) return true;
                reason = "host not allowed: " + host;
                return false;
            default:
                reason = "scheme not allowed: " + uri.Scheme;
                return false;
        }
    }
}
