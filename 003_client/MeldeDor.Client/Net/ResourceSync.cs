using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Net;

/// <summary>
/// Keeps the client's copy of the server's custom assets.
///
/// <para>A MeldeDor server serves a build manifest at <c>/resources</c> and the files
/// it lists at <c>/resources/{sha256}</c>. The client makes sure every listed file is
/// in its own cache.</para>
///
/// <para>The cache is keyed by sha256. That makes the download idempotent: a file whose
/// hash is already on disk is not fetched again, and a changed file arrives under a new
/// name.</para>
/// </summary>
internal static partial class ResourceSync
{
    /// <summary>The manifest's cap.</summary>
    public const long MaxManifestBytes = 4L * 1024 * 1024;

    /// <summary>One file.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>Across all files.</summary>
    public const long MaxTotalBytes = 512L * 1024 * 1024;

    /// <summary>How many files a build may list.</summary>
    public const int MaxFiles = 5000;

    /// <summary>The default cache root. It holds every server's assets.</summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "meldedor", "servers");

    /// <summary>
    /// The cache directory name for one server.
    /// </summary>
    public static string ServerId(string host, int port)
    {
        var safe = new string(
            $"{host}_{port}".ToLowerInvariant()
                .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
                .ToArray());

        return safe.Length <= 100 ? safe : safe[..100];
    }

    public enum Outcome
    {
        Ready,       // every file is on disk
        NoResources, // the server has none (a CDN serves none, or no build was uploaded)
        Unreachable, // the HTTP endpoint could not be reached
        Refused,     // the server's manifest does not check out
    }

    /// <summary>
    /// What <see cref="SyncAsync"/> found. <paramref name="Dir"/> is where the files are;
    /// <paramref name="Message"/> is why a sync came back otherwise.
    /// </summary>
    internal readonly record struct Result(
        Outcome Outcome,
        string? Dir,
        string Message,
        int Downloaded = 0,
        int Total = 0);

    /// <summary>
    /// Fetches the manifest and every file it lists. A file already on disk by hash is
    /// not downloaded again; a file the build no longer lists is deleted; everything
    /// else is replaced.
    ///
    /// <paramref name="retryDelayMs"/> is the base back-off between attempts.
    /// </summary>
    public static async Task<Result> SyncAsync(
        HttpClient http, string host, int port, string cacheRoot, int retryDelayMs = 500, CancellationToken ct = default,
        Action<int, int>? progress = null)
    {
        var authority = host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;
        var baseUrl = $"http://{authority}:{port}/resources";

        try
        {
            var (status, body) = await GetBytes(http, baseUrl, MaxManifestBytes, retryDelayMs, ct);

            // A 404 is the normal answer for a server with nothing to give — a CDN, or
            // a build that was never uploaded. Nothing to sync is not a failure.
            if (status == System.Net.HttpStatusCode.NotFound)
                return new Result(Outcome.NoResources, null, "the server has no client resources");

            if (body is null)
                return new Result(Outcome.Unreachable, null, $"manifest: {status}");

            var manifest = ParseManifest(body, out var problem);
            if (manifest is null)
                return new Result(Outcome.Refused, null, "manifest refused: " + problem);
            if (manifest.Files.Count == 0)
                return new Result(Outcome.NoResources, null, "the server's build has no files");

            var serverDir = Path.Combine(Path.GetFullPath(cacheRoot), ServerId(host, port));
            var filesDir = Path.Combine(serverDir, "files");
            var tempDir = Path.Combine(serverDir, "tmp");
            Directory.CreateDirectory(serverDir);
            // A cache folder links can be swapped into would hand back a file outside it.
            if (IsLink(serverDir) || IsLink(filesDir) || IsLink(tempDir))
                return new Result(Outcome.Refused, null, "the cache folder is a link");

            Directory.CreateDirectory(filesDir);
            Directory.CreateDirectory(tempDir);

            var downloaded = 0;
            var ready = 0;
            progress?.Invoke(0, manifest.Files.Count);
            foreach (var entry in manifest.Files)
            {
                var target = Resolve(filesDir, entry.Path);

                // By hash, not by path: a file already here is the file the server means.
                if (File.Exists(target) && !IsLink(target)
                    && new FileInfo(target).Length == entry.Size && HashOf(target) == entry.Sha256)
                {
                    progress?.Invoke(++ready, manifest.Files.Count);
                    continue;
                }

                var part = Path.Combine(tempDir, entry.Sha256 + ".part");
                var failed = await Download(http, baseUrl + "/" + entry.Sha256, entry, part, retryDelayMs, ct);
                if (failed is not null)
                    return failed.Value;

                // Into place only once it is whole — a sync cut short below must not
                // leave half a file where the last whole one was.
                if (!PlaceFile(filesDir, entry.Path, part))
                    return new Result(Outcome.Refused, null, $"{entry.Path}: a link is in the way", downloaded);
                downloaded++;
                progress?.Invoke(++ready, manifest.Files.Count);
            }

            // What this build no longer lists is gone. Checked first, so a bad manifest
            // deletes nothing at all.
            RemoveStale(filesDir, manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));

            // Once more for whatever was fetched before all of the work was done, and
            // in full: the folder is handed back only once these hashes all agree.
            foreach (var entry in manifest.Files)
            {
                var target = Resolve(filesDir, entry.Path);
                if (!File.Exists(target) || IsLink(target) || HashOf(target) != entry.Sha256)
                {
                    TryDelete(target);
                    return new Result(Outcome.Refused, null, $"{entry.Path}: does not match its sha256 on disk", downloaded);
                }
            }

            return new Result(
                Outcome.Ready, filesDir,
                $"{manifest.Files.Count} file(s), build {manifest.Build}, {downloaded} downloaded",
                downloaded,
                manifest.Files.Count);
        }
        catch (InvalidDataException ex)
        {
            return new Result(Outcome.Refused, null, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (ct.IsCancellationRequested)
                throw;
            return new Result(Outcome.Unreachable, null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The manifest, or null with <paramref name="problem"/> set. Everything the build
    /// told us is fenced here: paths stay under the cache, sizes stay under their caps,
    /// and nothing is listed twice.
    /// </summary>
    internal static Manifest? ParseManifest(byte[] json, out string problem)
    {
        problem = string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var build = root.GetProperty("build").GetString() ?? string.Empty;

            var files = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var total = 0L;
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var path = f.GetProperty("path").GetString() ?? string.Empty;
                var sha = f.GetProperty("sha256").GetString() ?? string.Empty;
                var size = f.GetProperty("size").GetInt64();

                if (!ResourcePath.IsSafe(path))
                {
                    problem = $"unsafe path '{Printable(path)}'";
                    return null;
                }
                if (!Sha256Pattern().IsMatch(sha))
                {
                    problem = $"{path}: not a sha256";
                    return null;
                }
                if (size < 0 || size > MaxFileBytes || (total += size) > MaxTotalBytes)
                {
                    problem = $"{path}: size {size} over the caps";
                    return null;
                }
                if (files.Count >= MaxFiles || !seen.Add(path))
                {
                    problem = files.Count >= MaxFiles ? "too many files" : $"{path}: listed twice";
                    return null;
                }
                files.Add(new Entry(path, sha, size));

                var slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    dirs.Add(path[..slash]);
                    slash = path.IndexOf('/', slash + 1);
                }
            }

            // A path cannot be both a folder and a file.
            if (files.Any(f => dirs.Contains(f.Path)))
            {
                problem = "a path is both a file and a folder";
                return null;
            }

            return new Manifest(build, files);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            problem = "not a manifest: " + ex.Message;
            return null;
        }
    }

    private static string Printable(string s) => s.Length > 60 ? s[..60] + "..." : s;
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();

    internal sealed record Manifest(string Build, List<Entry> Files);
    internal sealed record Entry(string Path, string Sha256, long Size);

    /// <summary>Where a manifest path is on disk, or an exception for one that escapes the cache — deleting or writing there afterwards would reach outside it.</summary>
    private static string Resolve(string filesDir, string path)
    {
        var full = Path.GetFullPath(Path.Combine(filesDir, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(filesDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            // throw-policy-allow: sync drops and reports a file whose path escapes the cache folder.
            throw new InvalidDataException($"{path}: leaves the cache folder");
        return full;
    }

    /// <summary>True for anything shown as a link. Nothing the manifest names is ever one — and following one is how it would reach past the cache root.</summary>
    private static bool IsLink(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null);
    }

    private static string HashOf(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Moves a finished download into the cache. False when a link already sitting there would redirect where it lands.</summary>
    private static bool PlaceFile(string filesDir, string path, string part)
    {
        var target = Resolve(filesDir, path);

        var dir = filesDir;
        foreach (var segment in path.Split('/')[..^1])
        {
            dir = Path.Combine(dir, segment);
            if (IsLink(dir))
                return false;
            if (File.Exists(dir))
                File.Delete(dir); // the build says this path is a folder now
            Directory.CreateDirectory(dir);
        }

        if (IsLink(target))
            File.Delete(target); // a link to a folder is otherwise deleted as if it were one
        if (Directory.Exists(target))
            Directory.Delete(target, true); // the build says this path is a file now
        File.Move(part, target, true);

        if (OperatingSystem.IsWindows())
            Scripts.RuntimeProcess.ResetToInherit(target);
        return true;
    }

    /// <summary>Deletes everything under <paramref name="dir"/> that the build no longer lists. A link is never followed — it is the cache folder being redirected.</summary>
    private static void RemoveStale(string dir, HashSet<string> wanted, string prefix = "")
    {
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList())
        {
            var relative = prefix + entry.Name;
            var link = entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null;

            if (entry is DirectoryInfo sub)
            {
                if (link)
                {
                    sub.Delete(); // just the link — not what it points at
                    continue;
                }
                RemoveStale(sub.FullName, wanted, relative + "/");
                if (!sub.EnumerateFileSystemInfos().Any())
                    sub.Delete();
            }
            else if (link || !wanted.Contains(relative))
            {
                entry.Delete();
            }
        }
    }

    /// <summary>
    /// Whole, on success. A 404 is not retried: it is the server's answer that there
    /// is nothing there, and re-asking says nothing the first answer did not.
    /// </summary>
    private static async Task<(System.Net.HttpStatusCode Status, byte[]? Body)> GetBytes(
        HttpClient http, string url, long cap, int retryDelayMs, CancellationToken ct)
    {
        var status = default(System.Net.HttpStatusCode);
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(retryDelayMs * attempt, ct);

            try
            {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                status = response.StatusCode;
                if (status == System.Net.HttpStatusCode.NotFound)
                    return (status, null);
                if (status != System.Net.HttpStatusCode.OK)
                    continue;

                // Refuse before reading more than the cap.
                if (response.Content.Headers.ContentLength is { } length && length > cap)
                    // throw-policy-allow: a manifest claiming more than the cap — surfaced as a refused result.
                    throw new InvalidDataException($"{url}: {length} bytes, over the cap of {cap}");

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var body = new MemoryStream();
                var chunk = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(chunk, ct)) > 0)
                {
                    body.Write(chunk, 0, read);
                    if (body.Length > cap)
                        // throw-policy-allow: a stream over its cap — surfaced as a refused result.
                        throw new InvalidDataException($"{url}: over the cap of {cap} bytes");
                }
                return (status, body.ToArray());
            }
            catch (HttpRequestException) when (attempt < Attempts - 1)
            {
                // The server is still starting, or the connection dropped mid-body.
            }
        }
        return (status, null);
    }

    /// <param name="part">The file being written to, deleted again when what arrived does not match the entry.</param>
    /// <returns>A refused or unreachable <see cref="Result"/>, or null on success.</returns>
    private static async Task<Result?> Download(
        HttpClient http, string url, Entry entry, string part, int retryDelayMs, CancellationToken ct)
    {
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(retryDelayMs * attempt, ct);
            try
            {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    if (attempt == Attempts - 1)
                        return new Result(Outcome.Unreachable, null, $"{entry.Path}: {(int)response.StatusCode}");
                    continue;
                }

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var got = 0L;
                await using (var body = await response.Content.ReadAsStreamAsync(ct))
                await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var chunk = new byte[65536];
                    int read;
                    while ((read = await body.ReadAsync(chunk, ct)) > 0)
                    {
                        got += read;
                        // One more byte than the manifest promised — checked before the
                        // hash and the write, not in the loop condition, so a server
                        // streaming past its own declared size cannot fill the disk.
                        if (got > entry.Size)
                            break;
                        hash.AppendData(chunk, 0, read);
                        await file.WriteAsync(chunk.AsMemory(0, read), ct);
                    }
                }
                if (got != entry.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != entry.Sha256)
                {
                    TryDelete(part);
                    return new Result(Outcome.Refused, null, entry.Path + ": the server sent a file that does not match its sha256");
                }
                return null;
            }
            catch (Exception ex) when ((ex is HttpRequestException or IOException) && attempt < Attempts - 1)
            {
                TryDelete(part);
            }
        }
        return new Result(Outcome.Unreachable, null, entry.Path + ": download failed");
    }

    private const int Attempts = 4;
}
