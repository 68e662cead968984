using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

/// <summary>
/// The client files this server serves. One picture of the source folder at a time, built in a second folder and
/// swapped in, so a client already mid-list keeps a consistent snapshot and a request can never meet a half-copied
/// file. Whenever the files change, the build id is different, so no client reuses a download cache built for the wrong set.
/// </summary>
public sealed class ResourceStore : IDisposable
{
    /// <summary>Default cap on the size of one file.</summary>
    public const long DefaultMaxFileBytes = 32L * 1024 * 1024;

    /// <summary>Default cap on the number of files served.</summary>
    public const int DefaultMaxFiles = 5000;

    /// <summary>
    /// Makes a directory one of ours, so a rebuild, which deletes files the source no
    /// longer has, will delete from it.
    /// </summary>
    public const string MarkerFile = ".meldedor-resources";

    private readonly string source;
    private readonly string build;
    private readonly long maxFileBytes;
    private readonly int maxFiles;
    private readonly object buildLock = new();
    private FileSystemWatcher? watcher;
    private Timer? debounce;

    /// <summary>One read, so the id, the count and the manifest always belong to the same build.</summary>
    private sealed record Snapshot(string BuildId, IReadOnlyList<Entry> Files, Dictionary<string, Entry> ByHash, byte[] ManifestJson);

    private volatile Snapshot current =
        new(string.Empty, Array.Empty<Entry>(), new Dictionary<string, Entry>(), Encoding.UTF8.GetBytes("{\"build\":\"\",\"files\":[]}"));

    public ResourceStore(string sourceDir, string buildDir, long maxFileBytes = DefaultMaxFileBytes, int maxFiles = DefaultMaxFiles)
    {
        this.source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDir));
        this.build = Path.TrimEndingDirectorySeparator(Path.GetFullPath(buildDir));
        if (Inside(this.source, this.build) || Inside(this.build, this.source) || string.Equals(this.source, this.build, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"resources: the build directory ({this.build}) and the source directory ({this.source}) must not contain one another");
        }
        this.maxFileBytes = maxFileBytes;
        this.maxFiles = maxFiles;
    }

    public string BuildDirectory => this.build;

    public string BuildId => this.current.BuildId;

    public IReadOnlyList<Entry> Files => this.current.Files;

    public void Dispose()
    {
        this.watcher?.Dispose();
        this.debounce?.Dispose();
    }

    /// <summary>
    /// Builds the next pass beside the source and swaps it in. Everything in the source
    /// that is safe to send is copied; anything else is left out with a reason in the
    /// log. Callable again at any time.
    /// </summary>
    public void Build()
    {
        lock (this.buildLock)
        {
            List<Entry> entries = new();
            if (Directory.Exists(this.source))
            {
                this.PrepareBuildDirectory();
                HashSet<string> copied = new(StringComparer.Ordinal);
                foreach (string rel in this.Scan())
                {
                    Entry? entry = this.Copy(rel);
                    if (entry != null)
                    {
                        entries.Add(entry);
                        copied.Add(rel);
                    }
                }
                this.Clean(copied);
            }
            else if (Directory.Exists(this.build) && File.Exists(Path.Combine(this.build, MarkerFile)))
            {
                // The source is gone: serve nothing, but keep the next pass cheap.
                this.Clean(new HashSet<string>());
            }

            entries.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            StringBuilder pre = new();
            foreach (Entry e in entries)
            {
                pre.Append(e.Path).Append('\0').Append(e.Sha256).Append('\0').Append(e.Size).Append('\n');
            }
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pre.ToString()))).Substring(0, 16).ToLowerInvariant();
            string manifest = Newtonsoft.Json.JsonConvert.SerializeObject(new { build = id, files = entries.Select(e => new { path = e.Path, sha256 = e.Sha256, size = e.Size }) });
            this.current = new Snapshot(id, entries, entries.DistinctBy(e => e.Sha256).ToDictionary(e => e.Sha256, e => e), Encoding.UTF8.GetBytes(manifest));
            Logger.Info("Resources", $"built {entries.Count} file(s), build {id}, in {this.build}");
        }
    }

    /// <summary>
    /// Rebuilds whenever the source changes, a short while after the last change, so an
    /// editor writing a file in pieces gets one rebuild rather than one per write.
    /// </summary>
    public void Watch()
    {
        if (!Directory.Exists(this.source) || this.watcher != null)
        {
            return;
        }
        Timer timer = new(_ => this.TryBuild(), null, Timeout.Infinite, Timeout.Infinite);
        this.debounce = timer;
        this.watcher = new FileSystemWatcher(this.source)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
        };
        this.watcher.Changed += (_, _) => timer.Change(500, Timeout.Infinite);
        this.watcher.Created += (_, _) => timer.Change(500, Timeout.Infinite);
        this.watcher.Deleted += (_, _) => timer.Change(500, Timeout.Infinite);
        this.watcher.Renamed += (_, _) => timer.Change(500, Timeout.Infinite);
    }

    /// <summary>Answers one HTTP request line.</summary>
    public Reply Handle(string requestLine)
    {
        string[] parts = requestLine.Split(' ');
        if (parts.Length < 2 || parts[0] != "GET")
        {
            return NotFound();
        }
        string target = parts[1];
        Snapshot snap = this.current;
        if (target == "/resources")
        {
            return new Reply(200, "OK", snap.ManifestJson, null, snap.ManifestJson.Length);
        }
        // A rebuild replaces and deletes files in place: the file is looked up and opened while none runs,
        // so the bytes sent are the ones its build lists.
        lock (this.buildLock)
        {
            snap = this.current;
            if (!target.StartsWith("/resources/", StringComparison.Ordinal) || target.Length != "/resources/".Length + 64 || !snap.ByHash.TryGetValue(target["/resources/".Length..], out Entry? entry))
            {
                return NotFound();
            }
            string disk = Path.GetFullPath(Path.Combine(this.build, entry.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!Inside(this.build, disk) || !File.Exists(disk) || IsLink(new FileInfo(disk)))
            {
                return NotFound();
            }
            return new Reply(200, "OK", null, File.OpenRead(disk), entry.Size, "application/octet-stream");
        }
    }

    /// <summary>The answer for a request we do not serve.</summary>
    private static Reply NotFound()
    {
        return new Reply(404, "Not Found", Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"));
    }

    /// <summary>True when the path lies below the folder.</summary>
    private static bool Inside(string folder, string path)
    {
        return path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for a symbolic link or any other reparse point.</summary>
    private static bool IsLink(FileSystemInfo info)
    {
        return info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget != null;
    }

    /// <summary>The lowercase hexadecimal SHA-256 of a file's contents.</summary>
    private static string Sha256Of(string file)
    {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>A rebuild from the watcher, whose failure is logged rather than thrown.</summary>
    private void TryBuild()
    {
        try
        {
            this.Build();
        }
        catch (Exception ex)
        {
            Logger.Error("Resources", "rebuild failed", ex);
        }
    }

    /// <summary>
    /// Creates the build directory and marks it as ours; refuses a folder that holds
    /// files but no marker.
    /// </summary>
    private void PrepareBuildDirectory()
    {
        if (Directory.Exists(this.build) && !File.Exists(Path.Combine(this.build, MarkerFile)) && Directory.EnumerateFileSystemEntries(this.build).Any())
        {
            throw new InvalidOperationException($"resources: {this.build} is not empty and is not a build directory of ours (no {MarkerFile}); the server does not delete files there. Name an empty or new folder in resources.buildDir.");
        }
        Directory.CreateDirectory(this.build);
        File.WriteAllText(Path.Combine(this.build, MarkerFile), "built by the MeldeDor server from resources.sourceDir; everything here is replaced on a rebuild\n");
    }

    /// <summary>The relative paths of every source file fit to serve, in ordinal order.</summary>
    private List<string> Scan()
    {
        int count = 0;
        Stack<string> pending = new();
        pending.Push(this.source);
        List<string> found = new();
        while (pending.Count > 0)
        {
            foreach (FileSystemInfo info in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
            {
                string rel = Path.GetRelativePath(this.source, info.FullName).Replace(Path.DirectorySeparatorChar, '/');
                if (IsLink(info))
                {
                    Logger.Warning("Resources", rel + ": a link, left out");
                }
                else if (info is DirectoryInfo)
                {
                    pending.Push(info.FullName);
                }
                else if (!ResourcePath.IsSafe(rel))
                {
                    Logger.Warning("Resources", rel + ": a name the clients refuse, left out");
                }
                else if (((FileInfo)info).Length > this.maxFileBytes)
                {
                    Logger.Warning("Resources", $"{rel}: {((FileInfo)info).Length} bytes, over the cap of {this.maxFileBytes}, left out");
                }
                else if (++count > this.maxFiles)
                {
                    Logger.Warning("Resources", $"{rel}: more than {this.maxFiles} files, left out");
                }
                else
                {
                    found.Add(rel);
                }
            }
        }
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    /// <summary>
    /// Copies one source file into the build through a temporary file, leaving an
    /// identical file already there untouched. Null when the file was not built.
    /// </summary>
    private Entry? Copy(string rel)
    {
        string from = Path.Combine(this.source, rel.Replace('/', Path.DirectorySeparatorChar));
        string to = Path.Combine(this.build, rel.Replace('/', Path.DirectorySeparatorChar));
        string temp = Path.Combine(this.build, ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.Copy(from, temp, true);
            long size = new FileInfo(temp).Length;
            string hash = Sha256Of(temp);
            if (size > this.maxFileBytes)
            {
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (File.Exists(to) && IsLink(new FileInfo(to)))
            {
                File.Delete(to);
            }
            if (File.Exists(to) && new FileInfo(to).Length == size && Sha256Of(to) == hash)
            {
                return new Entry(rel, hash, size);
            }
            File.Move(temp, to, true);
            return new Entry(rel, hash, size);
        }
        catch (IOException ex)
        {
            Logger.Warning("Resources", rel + ": not built (" + ex.Message + ")");
            return null;
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Deletes every built file not wanted, then every directory left empty.</summary>
    private void Clean(HashSet<string> wanted)
    {
        foreach (string file in Directory.EnumerateFiles(this.build, "*", SearchOption.AllDirectories).ToList())
        {
            string rel = Path.GetRelativePath(this.build, file).Replace(Path.DirectorySeparatorChar, '/');
            if (rel != MarkerFile && !wanted.Contains(rel))
            {
                File.Delete(file);
            }
        }
        foreach (string dir in Directory.EnumerateDirectories(this.build, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToList())
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }

    /// <summary>One file in a build.</summary>
    public sealed record Entry(string Path, string Sha256, long Size);

    /// <summary>
    /// One HTTP answer: the status line parts, and exactly one of an in-memory body, an opened file on disk (the caller disposes it), or neither.
    /// </summary>
    public readonly record struct Reply(int Status, string Reason, byte[]? Body = null, FileStream? File = null, long Length = 0, string ContentType = "application/json");
}
