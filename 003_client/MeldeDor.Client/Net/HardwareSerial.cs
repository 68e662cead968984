using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MeldeDor.Client.Net;

/// <summary>
/// The identifier a client names itself with, and the evidence it is built from.
/// </summary>
/// <remarks>
/// The evidence is the SMBIOS system UUID and board serial (<c>GetSystemFirmwareTable</c>), the serial of
/// the disk holding the system directory (storage ioctls), and a hash of the TPM storage root key's public
/// area (TBS). Only an HMAC-SHA-256 of the normalised evidence leaves this class. Read once per process, lazily.
/// </remarks>
internal static class HardwareSerial
{
    /// <summary>The fixed HMAC-SHA-256 key the identifier is derived with.</summary>
    private const string Salt = "MeldeDor/hardware-serial/v1";

    /// <summary>The identifier for this machine: empty when none of the sources resolved.</summary>
    internal static string Current => Cached.Value;

    /// <summary>
    /// The SHA-256 of the present normalised sources, in a fixed order, or null when none is present.
    /// </summary>
    /// <remarks>
    /// Each present source is one <c>name=value</c> line; absent sources contribute nothing.
    /// </remarks>
    internal static byte[]? Fingerprint(Sources s)
    {
        // The order and names of these lines are part of the hashed input; changing either changes
        // every machine's identifier.
        var canonical = new StringBuilder();
        Add(canonical, "uuid", s.SystemUuid);
        Add(canonical, "board", s.BoardSerial);
        Add(canonical, "disk", s.DiskSerial);
        Add(canonical, "tpm", s.TpmKeyHash);

        return canonical.Length == 0 ? null : SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()));
    }

    /// <summary>
    /// The identifier: an HMAC-SHA-256 of the fingerprint keyed with the salt, as lower-case hex.
    /// </summary>
    /// <remarks>
    /// Empty when there is no fingerprint. A raw serial never leaves the client in any form.
    /// </remarks>
    internal static string Derive(byte[]? fingerprint) => Derive(fingerprint, Salt);

    /// <summary>An identity derived with a different fixed salt from the same evidence.</summary>
    internal static string Derive(byte[]? fingerprint, string salt)
    {
        if (fingerprint is null)
        {
            return string.Empty;
        }

        // Changing the salt text changes every identifier; the result is always 64 lower-case hex
        // characters.
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(salt), fingerprint)).ToLowerInvariant();
    }

    /// <summary>
    /// Fold one source value into its canonical-input line, or discard it when it is not reliable.
    /// </summary>
    private static void Add(StringBuilder canonical, string name, string? value)
    {
        if (Normalise(value) is { } normalised)
        {
            canonical.Append(name).Append('=').Append(normalised).Append('\n');
        }
    }

    /// <summary>Clean, uppercase, collapsed of whitespace; null when the value is absent or useless.</summary>
    /// <remarks>
    /// Placeholder values, and values made only of zeros or only of F once dashes and spaces are removed,
    /// are rejected.
    /// </remarks>
    internal static string? Normalise(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // NULs become spaces so padded firmware strings collapse like whitespace: "AB", two NULs,
        // then " CD " gives "AB CD".
        var collapsed = string.Join(' ', value.Replace('\0', ' ')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // Trimming dots turns "To be filled by O.E.M." into "TO BE FILLED BY O.E.M", which is why
        // placeholders are compared in normalised form. PlaceholdersNormalised repeats these
        // steps, so a change here must be made there too.
        var candidate = collapsed.Trim('_', '.', ' ').ToUpperInvariant();

        if (candidate.Length == 0)
        {
            return null;
        }

        // "0000-0000" becomes "00000000" and is rejected as all zeros; a value made only of dashes
        // leaves nothing.
        var significant = candidate.Replace("-", string.Empty).Replace(" ", string.Empty);

        if (significant.Length == 0
            || significant.All(c => c == '0')
            || significant.All(c => c == 'F')
            || PlaceholdersNormalised.Contains(candidate))
        {
            return null;
        }

        return candidate;
    }

    /// <summary>
    /// Placeholder serials, by name.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "DEFAULT STRING", "SYSTEM SERIAL NUMBER",
        "NONE", "0", "N/A", "NOT SPECIFIED", "NOT APPLICABLE", "NOT AVAILABLE", "UNKNOWN",
        "BASE BOARD SERIAL NUMBER", "SERIAL NUMBER", "123456789",
    };

    /// <summary>The placeholder list as <see cref="Normalise"/> produces it, computed once.</summary>
    private static readonly HashSet<string> PlaceholdersNormalised =
        new(Placeholders.Select(p => string.Join(' ', p.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries)).Trim('_', '.', ' ').ToUpperInvariant()), StringComparer.Ordinal);

    /// <summary>
    /// UUID and board serial out of the raw SMBIOS table.
    /// </summary>
    /// <remarks>
    /// Type 1 is System Information, whose UUID is at structure offset 0x08; type 2 is Baseboard
    /// Information, whose serial number is the string whose index byte is at structure offset 0x07
    /// (index 0 meaning none). A walk rather than a fixed offset because each string section is variable
    /// length and some firmware omits type 2 entirely.
    /// </remarks>
    internal static (string? SystemUuid, string? BoardSerial) ParseSmbios(byte[] raw)
    {
        string? uuid = null, board = null;

        // The RawSMBIOSData header is eight bytes, the table length being the DWORD at offset 4.
        if (raw.Length < 8)
        {
            return (null, null);
        }

        // The table length is clipped to the bytes actually returned, so a header that claims more
        // cannot read past the buffer.
        var total = (int)Math.Min(raw.Length, 8 + BitConverter.ToUInt32(raw, 4));
        var at = 8;

        // Four bytes are the structure header: type, length and a two-byte handle.
        while (at + 4 <= total)
        {
            var type = raw[at];
            var length = raw[at + 1];

            // 127 is End-of-Table; a structure shorter than its own header or running past the table
            // is malformed: stop rather than misread.
            if (type == 127 || length < 4 || at + length > total)
            {
                break;
            }

            // The structure's own string section: NUL-terminated strings up to a double NUL.
            var str = at + length;
            var end = str;
            // This stops at the double NUL, which comes right after the formatted area when a
            // structure has no strings. If none is found, end passes total and the walk ends.
            while (end + 1 < total && (raw[end] != 0 || raw[end + 1] != 0))
            {
                end++;
            }
            end += 2;

            // A type 1 structure of at least 0x19 bytes covers the 16 UUID bytes from 0x08. They
            // are hexed in table byte order, not as GUID text.
            if (type == 1 && length >= 0x19)
            {
                // A later type 1 structure replaces an earlier one. The same holds for type 2
                // below, even when its serial is absent.
                uuid = Convert.ToHexString(raw, at + 8, 16);
            }

            if (type == 2 && length >= 0x08)
            {
                // Length 0x08 is needed to read the index byte at 0x07.
                board = StringAt(raw, str, Math.Min(end, total), raw[at + 7]);
            }

            at = end;
        }

        return (uuid, board);
    }

    private static string? StringAt(byte[] raw, int from, int to, int index)
    {
        if (index == 0)
        {
            return null; // the structure's way of saying the string is not given
        }

        // The string set is NUL-terminated strings back to back; walk to the wanted one, 1-based.
        var at = from;
        for (var n = 1; n < index; n++)
        {
            while (at < to && raw[at] != 0)
            {
                at++;
            }
            // Steps past the NUL that ends the skipped string.
            at++;
        }

        var stop = at;
        while (stop < to && raw[stop] != 0)
        {
            stop++;
        }

        // An index past the last string leaves at at or beyond to, giving null. An empty string
        // gives empty text, which Normalise rejects.
        return at < to ? Encoding.ASCII.GetString(raw, at, stop - at) : null;
    }

    /// <summary>Every source, each read through its own failure boundary.</summary>
    private static Sources ReadSources()
    {
        string? uuid = null, board = null;

        try
        {
            (uuid, board) = ParseSmbios(ReadFirmwareTable());
        }
        catch (Exception)
        {
            // A source that cannot be read contributes nothing.
        }

        // Each source fails on its own; one unreadable source leaves the others in the
        // fingerprint.
        return new Sources(uuid, board, Safe(ReadSystemDiskSerial), Safe(ReadTpmKeyHash));
    }

    private static string? Safe(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetSystemFirmwareTable(uint signature, uint tableId, byte[]? buffer, uint size);

    private static byte[] ReadFirmwareTable()
    {
        // The first call has no buffer and only learns the size needed. A result of 0 yields an
        // empty table, which ParseSmbios reads as no values.
        var needed = GetSystemFirmwareTable(SmbiosSignature, 0, null, 0);

        if (needed == 0)
        {
            return [];
        }

        var buffer = new byte[needed];
        var written = GetSystemFirmwareTable(SmbiosSignature, 0, buffer, needed);
        return written == 0 ? [] : buffer.AsSpan(0, (int)Math.Min(written, needed)).ToArray();
    }

    /// <summary>'RSMB', the raw SMBIOS firmware table provider.</summary>
    private const uint SmbiosSignature = 0x52534D42;

    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint IoctlVolumeGetDiskExtents = 0x00560000;
    private const uint IoctlStorageQueryProperty = 0x002D1400;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[]? input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);

    private static string? ReadSystemDiskSerial()
    {
        // The disk number of the system volume's first extent, then that physical drive's
        // STORAGE_DEVICE_DESCRIPTOR, whose serial is the string at SerialNumberOffset.
        var root = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
        int deviceNumber;
        // The root trimmed to a form like "C:" opens the volume as \\.\C:.
        using (var volume = Open($@"\\.\{root}"))
        {
            if (volume.IsInvalid)
            {
                return null;
            }

            var queried = new byte[64];
            if (!DeviceIoControl(volume, IoctlVolumeGetDiskExtents, null, 0, queried, queried.Length,
                    out _, nint.Zero))
            {
                return null;
            }

            // Offset 8 is the first extent's disk number, after the four-byte extent count and its
            // padding.
            deviceNumber = BitConverter.ToInt32(queried, 8);
        }

        using var drive = Open($@"\\.\PhysicalDrive{deviceNumber}");

        if (drive.IsInvalid)
        {
            return null;
        }

        // Twelve zero bytes are the query structure, its one-byte parameter padded.
        var query = new byte[12]; // StorageDeviceProperty = 0, PropertyStandardQuery = 0
        var output = new byte[1024];

        // At least 32 bytes are required so the offset read at 24 lies inside the data.
        if (!DeviceIoControl(drive, IoctlStorageQueryProperty, query, query.Length, output, output.Length,
                out var returned, nint.Zero) || returned < 32)
        {
            return null;
        }

        var at = BitConverter.ToInt32(output, 24); // SerialNumberOffset

        // An offset of 0 means no serial is reported, and the offset must fall inside the returned
        // bytes.
        if (at <= 0 || at >= returned)
        {
            return null;
        }

        var stop = at;

        // Bounded by returned, so a serial missing its NUL ends where the data ends.
        while (stop < returned && output[stop] != 0)
        {
            stop++;
        }

        return Encoding.ASCII.GetString(output, at, stop - at);
    }

    /// <summary>
    /// Access 0 asks for no read or write rights; only the queries here are issued on these
    /// handles.
    /// </summary>
    private static SafeFileHandle Open(string path) =>
        CreateFileW(path, 0, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);

    [DllImport("tbs.dll")]
    private static extern uint Tbsi_Context_Create(ref TbsContextParams2 parameters, out nint context);

    [DllImport("tbs.dll")]
    private static extern uint Tbsip_Submit_Command(nint context, uint locality, uint priority,
        byte[] command, uint commandSize, byte[] result, ref uint resultSize);

    [DllImport("tbs.dll")]
    private static extern uint Tbsip_Context_Close(nint context);

    private static string? ReadTpmKeyHash()
    {
        var parameters = new TbsContextParams2 { Version = 2, Flags = 4 };

        if (Tbsi_Context_Create(ref parameters, out var context) != 0)
        {
            return null; // no TPM, or the TPM service is not running
        }

        try
        {
            // TPM2_ReadPublic of the persistent storage root key, handle 0x81010001.
            byte[] readSrk =
            [
                0x80, 0x01, 0, 0, 0, 0x0E, 0, 0, 0x01, 0x73, 0x81, 0x01, 0, 0x01,
            ];

            var output = new byte[1024];
            var length = (uint)output.Length;

            // Twelve bytes cover the ten-byte response header and the two-byte size of the public
            // area.
            if (Tbsip_Submit_Command(context, 0, 200, readSrk, (uint)readSrk.Length, output, ref length) != 0
                || length < 12)
            {
                return null;
            }

            // Both fields are big-endian, and the hash covers only the public area whose size is
            // announced.
            var responseCode = output[6] << 24 | output[7] << 16 | output[8] << 8 | output[9];
            var publicSize = output[10] << 8 | output[11];

            if (responseCode != 0 || publicSize == 0 || 12 + publicSize > length)
            {
                return null; // no such key, or a response we will not interpret
            }

            return Convert.ToHexString(SHA256.HashData(output.AsSpan(12, publicSize)));
        }
        finally
        {
            // Once created, the context is closed on every path, including failed commands.
            _ = Tbsip_Context_Close(context);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TbsContextParams2
    {
        public uint Version;
        public uint Flags;
    }

    /// <summary>Every source read, once.</summary>
    private static readonly Lazy<string> Cached = new(() => Derive(Fingerprint(ReadSources())));

    /// <summary>The values a fingerprint is built from, absent when the source did not resolve.</summary>
    internal readonly record struct Sources(string? SystemUuid, string? BoardSerial, string? DiskSerial,
        string? TpmKeyHash);
}
