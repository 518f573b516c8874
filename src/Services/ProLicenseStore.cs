/*
 * Persists license and pending-purchase fields as JSON encrypted with Windows DPAPI for the
 * current user, with fixed entropy. Load never throws: a missing, undecryptable or malformed file
 * yields an empty ProLocalState, which leads callers to Free. Save writes a temporary file and
 * then moves it over the target, logging and rethrowing on failure. The clear and mask helpers
 * each reload from disk instead of taking a state argument.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriRen.Services;

/// <summary>
/// Every member is nullable, so an empty instance means nothing is stored.
/// </summary>
internal sealed class ProLocalState
{
    public string? LicenseKey { get; set; }
    public string? EntitlementToken { get; set; }
    public string? SigningKeyId { get; set; }
    public string? SigningPublicKeyPem { get; set; }
    public Guid? PendingClaimId { get; set; }
    public string? PendingClaimSecret { get; set; }
    public DateTimeOffset? PendingExpiresUtc { get; set; }
    public DateTimeOffset? LastOnlineCheckUtc { get; set; }
}

internal static class ProLicenseStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DraviVex.ProLicense.v1");

    public static ProLocalState Load()
    {
        try
        {
            if (!File.Exists(TalvelioPaths.ProLicenseStatePath)) return new ProLocalState();
            var encrypted = File.ReadAllBytes(TalvelioPaths.ProLicenseStatePath);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            // A JSON literal null deserializes to null, which the ?? turns into an empty state.
            return JsonSerializer.Deserialize<ProLocalState>(plain) ?? new ProLocalState();
        }
        catch (Exception ex)
        {
            // Corruption must never lose app data or break Free mode.
            StartupDiagnostics.Write("Pro license state could not be read; Free mode remains available.", ex);
            return new ProLocalState();
        }
    }

    public static void Save(ProLocalState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        try
        {
            TalvelioPaths.EnsureDirs();
            var json = JsonSerializer.SerializeToUtf8Bytes(state);
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            var temp = TalvelioPaths.ProLicenseStatePath + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            // Writing to .tmp first means a failed write leaves the previous state file in place
            // rather than a truncated one.
            File.Move(temp, TalvelioPaths.ProLicenseStatePath, overwrite: true);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("Pro license state could not be saved.", ex);
            throw;
        }
    }

    /// <summary>
    /// Keeps LicenseKey and the signing key so RefreshOrResumeAsync can still reactivate, and
    /// records when the downgrade was checked online.
    /// </summary>
    public static void ClearEntitlementKeepLicense()
    {
        var state = Load();
        state.EntitlementToken = null;
        state.LastOnlineCheckUtc = DateTimeOffset.UtcNow;
        Save(state);
    }

    public static void ClearAll()
    {
        // File.Delete does not throw for a missing file, so clearing twice is harmless.
        try { File.Delete(TalvelioPaths.ProLicenseStatePath); }
        catch (Exception ex) { StartupDiagnostics.Write("Pro license state could not be cleared.", ex); }
    }

    public static string MaskedLicenseKey()
    {
        var key = Load().LicenseKey?.Trim();
        if (string.IsNullOrWhiteSpace(key)) return "No local license";
        // Keys of 12 characters or fewer are shown whole; a 20-character key shows its first 8, an
        // ellipsis, then its last 4.
        if (key.Length <= 12) return key;
        return key[..8] + "…" + key[^4..];
    }
}
