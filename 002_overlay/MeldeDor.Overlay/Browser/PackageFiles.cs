using MeldeDor.Shared.Packets;

namespace MeldeDor.Overlay;

/// <summary>The file a package:// address names under the package folder:
/// <c>package://name/path</c> is <c>name/path</c> under it, held to the shared resource path
/// rule, so nothing outside the folder (no climbing, no rooted or device path) is ever
/// opened.</summary>
internal static class PackageFiles
{
    /// <summary>The full path of an existing file, or null with the status (404, 400) and a
    /// line of text saying why.</summary>
    public static string? Resolve(string? root, string uri, out int status, out string detail)
    {
        status = 404; detail = "";
        if (root is null) { detail = "no package folder: " + uri; return null; }
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != "package")
        { status = 400; detail = "not a package address: " + uri; return null; }
        var relative = Uri.UnescapeDataString(u.Host + u.AbsolutePath);
        if (!ResourcePath.IsSafe(relative)) { status = 400; detail = "bad package path: " + relative; return null; }
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!File.Exists(path)) { detail = "not found: " + relative; return null; }
        return path;
    }
}
