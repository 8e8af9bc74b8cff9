using System.Security.Cryptography;
using System.Text;

namespace AldaNo.Core.Services;

/// <summary>
/// A stable, anonymous id for this machine and user: a hash, so nothing it is made from can be
/// read back.
/// </summary>
public static class MachineFingerprint
{
    private static readonly Lazy<string> Hash = new(() =>
    {
        var source = string.Join("|", Environment.MachineName, Environment.UserName,
            Environment.OSVersion.Platform, Environment.ProcessorCount, MachineId());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    });

    /// <summary>64 lowercase hex digits, the same on every call on this machine.</summary>
    public static string GetFingerprintHash() => Hash.Value;

    /// <summary>The OS's own machine id where it has a readable one (Linux), else empty.</summary>
    private static string MachineId()
    {
        try
        {
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
