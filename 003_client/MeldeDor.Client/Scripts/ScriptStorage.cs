using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeldeDor.Client.Scripts;

/// <summary>
/// The script storage kept on disk as one JSON file, so a process exit keeps the last saved state.
/// </summary>
internal sealed class ScriptStorage
{
    /// <summary>
    /// One file per distinct server host and port.
    /// </summary>
    public ScriptStorage(string dir, string host, int port)
    {
        // Every character that could step outside the directory is replaced: the host is an address, never a path.
        var safe = new StringBuilder();
        foreach (var c in host)
        {
            safe.Append(char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_');
        }
        FilePath = Path.Combine(dir, $"{safe}_{port}.json");
    }

    public string FilePath { get; }

    /// <summary>True after the last <see cref="Load"/> could not read or parse the file.</summary>
    /// <remarks>
    /// The next <see cref="Save"/> then first copies the unread file aside to a <c>.unread</c> file before
    /// writing over it. A missing file does not count.
    /// </remarks>
    public bool LoadFailed { get; private set; }

    /// <summary>Read the saved state, or start empty.</summary>
    public JsonObject Load()
    {
        LoadFailed = false;

        try
        {
            if (File.Exists(FilePath))
            {
                var node = JsonNode.Parse(File.ReadAllText(FilePath));

                if (node is JsonObject state)
                {
                    return state;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log($"cannot read the storage {FilePath}: {e.Message}");
            LoadFailed = true;
        }

        return new JsonObject();
    }

    /// <summary>
    /// Write the state. False when the size cap refuses it or the write fails, else true.
    /// </summary>
    /// <remarks>
    /// Written to a temporary file first and then moved over the old one, so a write that stops part-way
    /// cannot leave a half-written file.
    /// </remarks>
    public bool Save(string json)
    {
        // Checked before any file operation, so a refused write touches nothing on disk.
        if (Encoding.UTF8.GetByteCount(json) > MaxBytes)
        {
            Log($"storage refused: more than {MaxBytes} bytes");
            return false;
        }

        try
        {
            // Keep the file the last load could not read before writing over it.
            if (LoadFailed && File.Exists(FilePath))
            {
                File.Copy(FilePath, FilePath + ".unread", overwrite: true);
            }
            LoadFailed = false;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, json, new UTF8Encoding(false));

            if (File.Exists(FilePath))
            {
                File.Replace(temp, FilePath, null);
            }
            else
            {
                File.Move(temp, FilePath);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log($"cannot write the storage {FilePath}: {e.Message}");
            return false;
        }
    }

    private static void Log(string text) => CoreLog.Write("scripts", text);

    /// <summary>
    /// Size ceiling for the storage file; over it <see cref="Save"/> refuses and logs.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;
}
