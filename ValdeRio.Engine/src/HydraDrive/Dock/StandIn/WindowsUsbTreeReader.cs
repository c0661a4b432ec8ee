using System.Runtime.InteropServices;

namespace ValdeRio.Engine.HydraDrive.Dock.StandIn;

/// <summary>
/// Reads the USB hubs plugged into this PC from Windows' device tree, each with the disk drives
/// whose nearest hub it is. Elsewhere there is no such tree and the list is empty.
/// </summary>
public class WindowsUsbTreeReader
{
    private const int DeviceDescription = 0x1, HardwareIds = 0x2, CompatibleIds = 0x3, Class = 0x8, FriendlyName = 0xD;

    /// <summary>Virtual so a tree can be handed in where there is no Windows to read it from.</summary>
    public virtual IReadOnlyList<UsbHub> Read()
    {
        var hubs = new List<UsbHub>();
        if (OperatingSystem.IsWindows() && CM_Locate_DevNodeW(out var root, null, 0) == 0)
        {
            Walk(root, null, hubs);
        }
        return hubs;
    }

    private static void Walk(uint node, List<string>? drives, List<UsbHub> hubs)
    {
        var hardwareIds = Strings(node, HardwareIds);
        // Hubs plugged in report the USB hub class (09); the PC's own ports hang off root hubs.
        if (Strings(node, CompatibleIds).Any(id => id.StartsWith(@"USB\Class_09", StringComparison.OrdinalIgnoreCase))
            || hardwareIds.Any(id => id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)))
        {
            drives = [];
            hubs.Add(new UsbHub(Name(node), hardwareIds, drives));
        }
        else if (drives is not null && Strings(node, Class).FirstOrDefault() == "DiskDrive")
        {
            drives.Add(Name(node));
        }

        var more = CM_Get_Child(out var child, node, 0) == 0;
        while (more)
        {
            Walk(child, drives, hubs);
            more = CM_Get_Sibling(out child, child, 0) == 0;
        }
    }

    private static string Name(uint node) =>
        Strings(node, FriendlyName).FirstOrDefault() ?? Strings(node, DeviceDescription).FirstOrDefault() ?? "USB device";

    /// <summary>A text or list-of-texts property of a device; empty when the device has none.</summary>
    private static string[] Strings(uint node, int property)
    {
        var buffer = new char[4096];
        var length = buffer.Length * sizeof(char);
        return CM_Get_DevNode_Registry_PropertyW(node, property, out _, buffer, ref length, 0) == 0
            ? new string(buffer, 0, length / sizeof(char)).Split('\0', StringSplitOptions.RemoveEmptyEntries)
            : [];
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string? deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Child(out uint child, uint devInst, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Sibling(out uint sibling, uint devInst, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst, int property, out int type, [Out] char[] buffer, ref int length, int flags);
}

/// <summary>A USB hub and the names of the disk drives under it.</summary>
public sealed record UsbHub(string Name, IReadOnlyList<string> HardwareIds, IReadOnlyList<string> Drives);
