using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MeldeDor.Client.Scripts;

/// <summary>
/// The scripts runtime's process and its three pipes. Sandboxed when asked and the OS has a sandbox:
/// on Windows an AppContainer with no capabilities (no network, and no files but the folders it is
/// given to read); otherwise a plain child process.
/// </summary>
internal sealed class RuntimeProcess : IDisposable
{
    /// <summary>The AppContainer every runtime runs in; the folders it reads are granted to it.</summary>
    private const string Container = "MeldeDor.Runtime";

    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly Process? _plain;
    private readonly SafeProcessHandle? _sandboxed;

    private RuntimeProcess(Process plain)
    {
        _plain = plain;
        Id = plain.Id;
        StandardInput = plain.StandardInput;
        StandardOutput = plain.StandardOutput;
        StandardError = plain.StandardError;
    }

    private RuntimeProcess(SafeProcessHandle handle, int id, SafeFileHandle input, SafeFileHandle output, SafeFileHandle error)
    {
        _sandboxed = handle;
        Id = id;
        StandardInput = new StreamWriter(new FileStream(input, FileAccess.Write, 4096), Utf8) { AutoFlush = true };
        StandardOutput = new StreamReader(new FileStream(output, FileAccess.Read, 4096), Utf8);
        StandardError = new StreamReader(new FileStream(error, FileAccess.Read, 4096), Utf8);
    }

    public bool Sandboxed => _sandboxed is not null;

    public int Id { get; }

    public StreamWriter StandardInput { get; }

    public StreamReader StandardOutput { get; }

    public StreamReader StandardError { get; }

    public bool HasExited => _plain?.HasExited ?? WaitForSingleObject(_sandboxed!, 0) == 0;

    public int ExitCode => _plain?.ExitCode ?? (GetExitCodeProcess(_sandboxed!, out var code) ? (int)code : -1);

    public bool WaitForExit(int ms) => _plain?.WaitForExit(ms) ?? WaitForSingleObject(_sandboxed!, (uint)ms) == 0;

    public void Kill()
    {
        if (_plain is not null)
        {
            _plain.Kill();
        }
        else
        {
            TerminateProcess(_sandboxed!, 1);
        }
    }

    /// <summary>
    /// Starts <paramref name="exe"/> with its arguments in <paramref name="workDir"/>, its stdin, stdout
    /// and stderr piped. Sandboxed, only <paramref name="readable"/> (and the program's own folder) can
    /// be read.
    /// </summary>
    public static RuntimeProcess Start(string exe, IEnumerable<string> args, string workDir, IReadOnlyList<string> readable, bool sandboxed)
    {
        if (sandboxed && OperatingSystem.IsWindows())
        {
            return StartInContainer(exe, args, workDir, readable);
        }

        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return new RuntimeProcess(Process.Start(info) ?? throw new InvalidOperationException($"{exe} did not start"));
    }

    /// <summary>
    /// A file moved into place keeps the access list of where it was written; this gives it its
    /// folder's again, the grants to the container included.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void ResetToInherit(string path)
    {
        var empty = new byte[8];
        new RawAcl(GenericAcl.AclRevision, 0).GetBinaryForm(empty, 0);
        var error = SetNamedSecurityInfoW(path, SeFileObject, DaclSecurityInformation | UnprotectedDaclSecurityInformation, 0, 0, empty, 0);
        if (error != 0)
        {
            throw new Win32Exception(error, $"{path}: access list not reset");
        }
    }

    [SupportedOSPlatform("windows")]
    private static RuntimeProcess StartInContainer(string exe, IEnumerable<string> args, string workDir, IReadOnlyList<string> readable)
    {
        var sid = ContainerSid();
        SafeFileHandle? inRead = null, inWrite = null, outRead = null, outWrite = null, errRead = null, errWrite = null;
        nint list = 0, caps = 0, handles = 0;
        try
        {
            var container = new SecurityIdentifier(sid);
            var folders = readable.ToList();
            if (Path.IsPathFullyQualified(exe))
            {
                folders.Add(Path.GetDirectoryName(exe)!);
            }

            foreach (var folder in folders)
            {
                var dir = new DirectoryInfo(folder);
                var acl = dir.GetAccessControl();
                acl.AddAccessRule(new FileSystemAccessRule(container, FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                dir.SetAccessControl(acl);
            }

            // The child's ends are inherited, ours are not.
            Pipe(out inRead, out inWrite, childReads: true);
            Pipe(out outRead, out outWrite, childReads: false);
            Pipe(out errRead, out errWrite, childReads: false);

            nint size = 0;
            InitializeProcThreadAttributeList(0, 2, 0, ref size);
            list = Marshal.AllocHGlobal(size);
            Check(InitializeProcThreadAttributeList(list, 2, 0, ref size));

            caps = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityCapabilities>());
            Marshal.StructureToPtr(new SecurityCapabilities { AppContainerSid = sid }, caps, false);
            Check(UpdateProcThreadAttribute(list, 0, ProcThreadAttributeSecurityCapabilities, caps, Marshal.SizeOf<SecurityCapabilities>(), 0, 0));

            // Only the three pipe ends are inherited, nothing else this process holds.
            handles = Marshal.AllocHGlobal(3 * nint.Size);
            Marshal.WriteIntPtr(handles, 0, inRead.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, nint.Size, outWrite.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, 2 * nint.Size, errWrite.DangerousGetHandle());
            Check(UpdateProcThreadAttribute(list, 0, ProcThreadAttributeHandleList, handles, 3 * nint.Size, 0, 0));

            var start = new StartupInfoEx
            {
                StartupInfo = new StartupInfo
                {
                    Size = Marshal.SizeOf<StartupInfoEx>(),
                    Flags = StartfUseStdHandles,
                    StdInput = inRead.DangerousGetHandle(),
                    StdOutput = outWrite.DangerousGetHandle(),
                    StdError = errWrite.DangerousGetHandle(),
                },
                AttributeList = list,
            };
            var line = new StringBuilder(Quote(exe));
            foreach (var arg in args)
            {
                line.Append(' ').Append(Quote(arg));
            }

            Check(CreateProcessW(null, line, 0, 0, true, ExtendedStartupInfoPresent | CreateNoWindow, 0, workDir, ref start, out var info));
            CloseHandle(info.Thread);
            return new RuntimeProcess(new SafeProcessHandle(info.Process, true), info.ProcessId, inWrite, outRead, errRead);
        }
        catch
        {
            inWrite?.Dispose();
            outRead?.Dispose();
            errRead?.Dispose();
            throw;
        }
        finally
        {
            inRead?.Dispose();
            outWrite?.Dispose();
            errWrite?.Dispose();
            if (list != 0)
            {
                DeleteProcThreadAttributeList(list);
                Marshal.FreeHGlobal(list);
            }

            Marshal.FreeHGlobal(caps);
            Marshal.FreeHGlobal(handles);
            FreeSid(sid);
        }
    }

    /// <summary>The container's SID, the container made on first use.</summary>
    private static nint ContainerSid()
    {
        var hr = CreateAppContainerProfile(Container, Container, "MeldeDor client scripts", 0, 0, out var sid);
        if (hr == AlreadyExists)
        {
            hr = DeriveAppContainerSidFromAppContainerName(Container, out sid);
        }

        Marshal.ThrowExceptionForHR(hr);
        return sid;
    }

    private static void Pipe(out SafeFileHandle read, out SafeFileHandle write, bool childReads)
    {
        var inherit = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), InheritHandle = true };
        Check(CreatePipe(out read, out write, ref inherit, 0));
        Check(SetHandleInformation(childReads ? write : read, HandleFlagInherit, 0));
    }

    private static void Check(bool ok)
    {
        if (!ok)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>One argument as the C runtime reads it back: quoted when it must be, backslashes doubled before a quote.</summary>
    private static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return arg;
        }

        var b = new StringBuilder("\"");
        for (var i = 0; i < arg.Length; i++)
        {
            var slashes = 0;
            while (i < arg.Length && arg[i] == '\\')
            {
                slashes++;
                i++;
            }

            if (i == arg.Length)
            {
                b.Append('\\', slashes * 2);
                break;
            }

            b.Append('\\', arg[i] == '"' ? slashes * 2 + 1 : slashes).Append(arg[i]);
        }

        return b.Append('"').ToString();
    }

    public void Dispose()
    {
        if (_plain is not null)
        {
            _plain.Dispose();
            return;
        }

        StandardInput.Dispose();
        StandardOutput.Dispose();
        StandardError.Dispose();
        _sandboxed!.Dispose();
    }

    private const int AlreadyExists = unchecked((int)0x800700B7);
    private const int SeFileObject = 1;
    private const uint DaclSecurityInformation = 0x4, UnprotectedDaclSecurityInformation = 0x20000000;
    private const uint HandleFlagInherit = 1;
    private const int StartfUseStdHandles = 0x100;
    private const uint ExtendedStartupInfoPresent = 0x80000, CreateNoWindow = 0x8000000;
    private const nint ProcThreadAttributeHandleList = 0x20002, ProcThreadAttributeSecurityCapabilities = 0x20009;

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public nint Descriptor;
        public bool InheritHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityCapabilities
    {
        public nint AppContainerSid;
        public nint Capabilities;
        public uint CapabilityCount;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateAppContainerProfile(string name, string displayName, string description, nint capabilities, uint count, out nint sid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(string name, out nint sid);

    [DllImport("advapi32.dll")]
    private static extern nint FreeSid(nint sid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetNamedSecurityInfoW(string path, int type, uint info, nint owner, nint group, byte[] dacl, nint sacl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, nint environment, string directory, ref StartupInfoEx startup, out ProcessInformation info);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint ms);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(SafeProcessHandle handle, uint code);
}
