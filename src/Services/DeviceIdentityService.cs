/*
 * Produces a device id that stays the same on this install and caches it for the process. Build
 * reads the registry machine GUID, or uses machine and user names if that read fails. It joins
 * that value with a fixed prefix and a salt kept on disk, hashes the result with SHA-256 and
 * prefixes the lowercase hex. Callers go through Current, which locks so concurrent first reads
 * share one Build.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace SolriRen.Services;

internal sealed record DeviceIdentity(string DeviceId, string DeviceName);

internal static class DeviceIdentityService
{
    private static readonly object Sync = new();
    private static DeviceIdentity? _cached;

    public static DeviceIdentity Current
    {
        // The first access builds the identity; every later read returns that same cached
        // instance.
        get { lock (Sync) { return _cached ??= Build(); } }
    }

    private static DeviceIdentity Build()
    {
        TalvelioPaths.EnsureDirs();
        var salt = LoadOrCreateSalt();
        var machine = ReadMachineGuid() ?? Environment.MachineName + "|" + Environment.UserName;
        var hashed = SHA256.HashData(Encoding.UTF8.GetBytes("dravivex-device-v1|" + machine + "|" + salt));
        return new DeviceIdentity("wz1_" + Convert.ToHexString(hashed).ToLowerInvariant(), Environment.MachineName);
    }

    private static string LoadOrCreateSalt()
    {
        string path = TalvelioPaths.ProDeviceSaltPath;
        try
        {
            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing)) return existing;
            }
            // The salt is 32 random bytes in Base64. It is written to a temp file and then moved
            // over the target, so the salt file is replaced in one step rather than written in
            // place.
            string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, salt);
            File.Move(tmp, path, overwrite: true);
            return salt;
        }
        catch { return Environment.MachineName + "|" + Environment.UserName; }
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            return Convert.ToString(key?.GetValue("MachineGuid"))?.Trim();
        }
        catch { return null; }
    }
}
