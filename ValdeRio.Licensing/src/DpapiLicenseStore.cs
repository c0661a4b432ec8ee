using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ValdeRio.Licensing;

/// <summary>
/// Stores the licence token under <c>%APPDATA%\ValdeRio\license.dat</c>, encrypted with DPAPI
/// (current-user scope) plus a fixed entropy blob unique to ValdeRio. An unreadable or corrupt
/// file loads as <c>null</c> — which re-locks the app — rather than as an exception: a damaged
/// store must not be able to crash startup.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiLicenseStore : ILicenseStore
{
    /// <summary>
    /// Changing these bytes makes every existing file fail to unprotect, so it loads as null and
    /// the app relocks.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValdeRio.License.v1");

    public DpapiLicenseStore()
        : this(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "ValdeRio",
            "license.dat"))
    {
    }

    public DpapiLicenseStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public LicenseToken? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(Path);
            // With CurrentUser scope, a file copied from another account fails here and is caught
            // below.
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return LicenseToken.FromJson(Encoding.UTF8.GetString(plain));
        }
        catch (System.Exception)
        {
            // Also covers bad UTF-8 or JSON; FromJson already returns null for malformed JSON.
            return null;
        }
    }

    /// <summary>
    /// Unlike Load, Save lets IO and DPAPI failures reach the caller.
    /// </summary>
    public void Save(LicenseToken token)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.ToJson()), Entropy, DataProtectionScope.CurrentUser);

        // Write atomically: a torn write must not leave a file that ProtectedData rejects.
        var temp = Path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        // The previous licence is replaced in one step and stays intact if the temp write fails.
        File.Move(temp, Path, overwrite: true);
    }

    public void Clear()
    {
        try
        {
            File.Delete(Path);
        }
        catch (System.Exception)
        {
            // Nothing to clear isn't an error.
        }
    }
}
