using System.Runtime.InteropServices;

namespace MeldeDor.Tests.Client.Scripts;

/// <summary>
/// A client scripts folder holding one test script as its index.js, and the options that run it: the
/// repository's runtime on a Node 22 (the runtime's permission model needs it), the one .ci/run and the
/// README install into .tools. Dispose deletes the folder.
/// </summary>
internal sealed class ScriptFolder : IDisposable
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    public static readonly string Node = Path.Combine(Repo, ".tools", "node_modules",
        "node-linux-" + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64"), "bin", "node");

    public ScriptFolder(string script) => File.WriteAllText(Path.Combine(Dir, "index.js"), script);

    public string Dir { get; } = Directory.CreateTempSubdirectory("meldedor-scripts-").FullName;

    /// <summary>The client's options for this folder.</summary>
    public string[] Args => ["--scripts", Dir, .. Runtime()];

    /// <summary>The client's options for the runtime and its Node; a missing Node 22 fails the test, saying how to get it.</summary>
    public static string[] Runtime()
    {
        Assert.True(File.Exists(Node), $"no Node 22 at {Node}: the client's scripts runtime needs it (--permission). "
            + $"Install it as .ci/run does: npm install --prefix .tools --no-save {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Node)))}@22");
        return ["--runtime", Path.Combine(Repo, "003_client", "runtime", "dist", "main.js"), "--node", Node];
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
