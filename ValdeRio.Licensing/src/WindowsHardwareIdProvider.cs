using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ValdeRio.Licensing;

/// <summary>
/// A stable, anonymous identifier for this Windows installation. Built from the machine
/// GUID, CPU name, system drive label and size, and the machine name, then hashed: the
/// server only ever sees the hash, and the raw values never leave the machine.
/// </summary>
/// <remarks>
/// This exists to stop a key being used on many computers, not to stop a determined
/// person forging one.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareIdProvider : IHardwareIdProvider
{
    private string? _cached;

    public string GetHardwareId()
    {
        if (_cached is not null)
            return _cached;

        // Any source that cannot be read becomes an empty string, so the hash still forms, only
        // from fewer values.
        var raw = string.Join('|', MachineGuid(), ProcessorName(), SystemVolumeSerial(), Environment.MachineName);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 16 of 32 digest bytes, giving 32 hex characters.
        _cached = Convert.ToHexString(digest, 0, 16);
        return _cached;
    }

    private static string MachineGuid() =>
        ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    private static string ProcessorName() =>
        ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");

    private static string SystemVolumeSerial()
    {
        try
        {
            // Falls back to C:\ when the system directory yields no root.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var drive = new DriveInfo(root);
            // Label plus total size is stable across boots; the serial number itself is not
            // exposed by DriveInfo.
            return drive.VolumeLabel + "/" + drive.TotalSize;
        }
        catch (Exception)
        {
            // An unreadable drive gives an empty part rather than failing the whole identifier.
            return string.Empty;
        }
    }

    private static string ReadRegistry(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path, writable: false);
            // A missing key or value yields an empty string.
            return key?.GetValue(name)?.ToString() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
