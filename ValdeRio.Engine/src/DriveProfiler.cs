using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using ValdeRio.Engine.Abstractions;
using ValdeRio.Engine.Models;

namespace ValdeRio.Engine;

/// <summary>
/// Tells the drives apart by what the system reports: the volume's drive type everywhere, and on
/// Windows also the disk's bus and whether it has a seek penalty, which is what separates NVMe,
/// SSD, spinning disks and USB drives.
/// </summary>
public sealed class DriveProfiler : IDriveProfiler
{
    public IReadOnlyList<DriveProfile> ProfileAll()
    {
        var systemKey = DriveRules.NormalizeDriveKey(Environment.SystemDirectory);
        var profiles = new List<DriveProfile>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            var key = DriveRules.NormalizeDriveKey(drive.Name);
            if (profiles.Any(known => string.Equals(known.DriveKey, key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                // An empty card reader or an unplugged share is not ready and is not offered.
                if (!drive.IsReady)
                {
                    continue;
                }

                var kind = Classify(drive, key);
                profiles.Add(new DriveProfile
                {
                    DriveKey = key,
                    Kind = kind,
                    Label = drive.VolumeLabel,
                    IsSystemDrive = string.Equals(key, systemKey, StringComparison.OrdinalIgnoreCase),
                    FreeBytes = drive.AvailableFreeSpace,
                    TotalBytes = drive.TotalSize,
                    // A drive of unknown kind is ranked with spinning disks, so it is never
                    // preferred over one known to be fast.
                    SpeedRank = kind == DriveKind.Unknown ? (int)DriveKind.Hdd : (int)kind,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The drive went away or refused access between the listing and the reads.
            }
        }

        return profiles;
    }

    public DriveKind Classify(string driveKey)
    {
        try
        {
            return Classify(new DriveInfo(driveKey), driveKey);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return DriveKind.Unknown;
        }
    }

    private static DriveKind Classify(DriveInfo drive, string driveKey) => drive.DriveType switch
    {
        DriveType.Removable or DriveType.CDRom => DriveKind.Removable,
        DriveType.Network => DriveKind.Network,
        DriveType.Ram => DriveKind.Virtual,
        DriveType.Fixed when OperatingSystem.IsWindows() => ClassifyDisk(driveKey),
        _ => DriveKind.Unknown,
    };

    /// <summary>
    /// Asks the disk behind a fixed volume for its bus and seek penalty. A USB disk reports as
    /// fixed, so the bus is what shows it can be unplugged.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DriveKind ClassifyDisk(string driveKey)
    {
        // No access rights are asked for: the storage queries need none, and so no elevation.
        using var volume = CreateFileW(@"\\.\" + driveKey, 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (volume.IsInvalid)
        {
            return DriveKind.Unknown;
        }

        var bus = Query(volume, StorageDeviceProperty, 1024) is { } device ? BitConverter.ToInt32(device, BusTypeOffset) : -1;
        switch (bus)
        {
            case BusTypeUsb:
                return DriveKind.Removable;
            case BusTypeNvme:
                return DriveKind.Nvme;
            case BusTypeVirtual or BusTypeFileBackedVirtual:
                return DriveKind.Virtual;
        }

        return Query(volume, StorageDeviceSeekPenaltyProperty, 12) is { } penalty
            ? penalty[8] != 0 ? DriveKind.Hdd : DriveKind.Ssd
            : DriveKind.Unknown;
    }

    /// <summary>One IOCTL_STORAGE_QUERY_PROPERTY standard query; null when the disk does not answer it.</summary>
    [SupportedOSPlatform("windows")]
    private static byte[]? Query(SafeFileHandle volume, int propertyId, int size)
    {
        // STORAGE_PROPERTY_QUERY: PropertyId, QueryType (0 = standard), one byte of parameters.
        var query = new byte[12];
        BitConverter.TryWriteBytes(query.AsSpan(0, 4), propertyId);
        var answer = new byte[size];
        return DeviceIoControl(volume, IoctlStorageQueryProperty, query, query.Length, answer, answer.Length, out _, IntPtr.Zero)
            ? answer
            : null;
    }

    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProperty = 0;
    private const int StorageDeviceSeekPenaltyProperty = 7;

    /// <summary>Where STORAGE_DEVICE_DESCRIPTOR keeps its STORAGE_BUS_TYPE.</summary>
    private const int BusTypeOffset = 28;
    private const int BusTypeUsb = 7;
    private const int BusTypeVirtual = 14;
    private const int BusTypeFileBackedVirtual = 15;
    private const int BusTypeNvme = 17;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
}
