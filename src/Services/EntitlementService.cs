/*
 * Tracks which edition and feature set the app currently grants, and lets callers query and change
 * it through one static entry point. EntitlementService forwards reads and the Changed event to a
 * swappable provider, but every write goes through a LocalEntitlementProvider, which raises
 * Changed after each Set. A Pro grant from a token is built only by ProTokenVerifier. It checks a
 * three-part dot-separated token's header, its ECDSA signature over SHA-256, and the payload's
 * version, edition, device and required features. Until InitializeFromDisk or ApplySignedToken
 * runs, the built-in Free default is what callers see.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolriRen.Services;

internal sealed record EntitlementSnapshot(
    string Edition,
    IReadOnlySet<ProFeature> Features,
    DateTimeOffset IssuedUtc,
    string Source)
{
    /// <summary>
    /// Edition is matched ignoring case, so "PRO" also counts; Has consults only Features and does
    /// not look at Edition.
    /// </summary>
    public bool IsPro => string.Equals(Edition, "pro", StringComparison.OrdinalIgnoreCase);
    public bool Has(ProFeature feature) => Features.Contains(feature);

    /// <summary>
    /// Free snapshots carry an empty feature set, so Has returns false for every feature; source
    /// records why Free was chosen.
    /// </summary>
    public static EntitlementSnapshot Free(string source = "built-in") => new(
        "free",
        new HashSet<ProFeature>(),
        DateTimeOffset.UtcNow,
        source);

    /// <summary>
    /// Grants all three features with the current time and no token behind it, unlike snapshots
    /// built by ProTokenVerifier.
    /// </summary>
    public static EntitlementSnapshot Pro(string source = "test") => new(
        "pro",
        new HashSet<ProFeature>
        {
            ProFeature.AdFree,
            ProFeature.WatchHistory,
            ProFeature.AiSubtitles,
        },
        DateTimeOffset.UtcNow,
        source);
}

internal sealed class LocalEntitlementProvider : IEntitlementProvider
{
    public EntitlementSnapshot Current { get; private set; } = EntitlementSnapshot.Free("built-in");
    public event EventHandler? Changed;

    /// <summary>
    /// Changed is raised synchronously on the caller's thread after Current is replaced, so
    /// handlers read the new snapshot; it fires even if the same snapshot is set again.
    /// </summary>
    public void Set(EntitlementSnapshot snapshot)
    {
        Current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

internal static class ProTokenVerifier
{
    internal static bool TryVerify(
        string token,
        string deviceId,
        string publicKeyPem,
        string? expectedKeyId,
        out EntitlementSnapshot snapshot)
    {
        // Assigned first so every false return leaves a Free snapshot tagged invalid-token in the
        // out parameter.
        snapshot = EntitlementSnapshot.Free("invalid-token");
        if (string.IsNullOrWhiteSpace(token)
            || string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }
        try
        {
            var parts = token.Split('.');
            // Expects header.payload.signature; any other number of dot-separated parts is
            // rejected before decoding.
            if (parts.Length != 3) return false;
            var headerBytes = FromBase64Url(parts[0]);
            var payloadBytes = FromBase64Url(parts[1]);
            var signature = FromBase64Url(parts[2]);
            using var header = JsonDocument.Parse(headerBytes);
            var headerRoot = header.RootElement;
            // Both header values must match exactly, case included; a missing alg or typ makes
            // GetProperty throw, which the catch turns into false.
            if (!string.Equals(headerRoot.GetProperty("alg").GetString(), "ES256", StringComparison.Ordinal) ||
                !string.Equals(headerRoot.GetProperty("typ").GetString(), "WZP", StringComparison.Ordinal))
            {
                return false;
            }
            // The kid check applies only when an expected id is given; with a null or blank
            // expectedKeyId, any kid or none passes.
            var kid = headerRoot.TryGetProperty("kid", out var kidElement) ? kidElement.GetString() : null;
            if (!string.IsNullOrWhiteSpace(expectedKeyId) &&
                !string.Equals(kid, expectedKeyId, StringComparison.Ordinal))
            {
                return false;
            }
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature covers the base64url text of header and payload joined by a dot, not
            // the decoded bytes, so the original strings are re-joined.
            var signed = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // IEEE P1363 format means the signature is raw r followed by s (64 bytes for a 256-bit
            // key), as in JWS, not DER.
            if (!ecdsa.VerifyData(
                signed,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return false;
            }
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            // Payload must have v equal to 1, edition pro in any case, and a deviceId equal
            // ordinally to this device's id, which binds the token to one machine.
            if (root.GetProperty("v").GetInt32() != 1 ||
                !string.Equals(root.GetProperty("edition").GetString(), "pro", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(root.GetProperty("deviceId").GetString(), deviceId, StringComparison.Ordinal))
            {
                return false;
            }
            // A missing or unparseable issuedAtUtc becomes DateTimeOffset.MinValue instead of
            // failing verification.
            var issuedUtc = root.TryGetProperty("issuedAtUtc", out var issued) && issued.TryGetDateTimeOffset(out var parsedIssued)
                ? parsedIssued : DateTimeOffset.MinValue;
            var features = new HashSet<ProFeature>();
            if (root.TryGetProperty("features", out var featureArray) &&
                featureArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in featureArray.EnumerateArray())
                {
                    // Unknown feature names are skipped; a non-string item makes GetString throw,
                    // so the whole token fails via the catch.
                    switch (item.GetString())
                    {
                        case "ad_free": features.Add(ProFeature.AdFree); break;
                        case "watch_history": features.Add(ProFeature.WatchHistory); break;
                        case "ai_subtitles": features.Add(ProFeature.AiSubtitles); break;
                    }
                }
            }
            // ad_free and watch_history are both required, while ai_subtitles is optional.
            if (!features.Contains(ProFeature.AdFree) || !features.Contains(ProFeature.WatchHistory))
            {
                return false;
            }
            snapshot = new EntitlementSnapshot(
                "pro",
                features,
                issuedUtc,
                "signed-offline-token");
            return true;
        }
        catch
        {
            // Any decoding, JSON, key-import or signature exception ends as a plain false with the
            // Free snapshot set above.
            return false;
        }
    }

    internal static bool TryVerify(
        string token,
        string deviceId,
        string publicKeyPem,
        out EntitlementSnapshot snapshot)
    {
        return TryVerify(token, deviceId, publicKeyPem, null, out snapshot);
    }

    internal static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length: 22 chars gives 22 % 4 = 2, so (4 - 2) % 4 = 2 '=' are
        // added; 24 chars gives 0.
        padded += new string('=', (4 - (padded.Length % 4)) % 4);
        return Convert.FromBase64String(padded);
    }
}

internal static class EntitlementService
{
    /// <summary>
    /// Process-wide and unsynchronized; replaced only by EnsureLocalProvider and the test swap.
    /// </summary>
    private static IEntitlementProvider _provider = new LocalEntitlementProvider();

    public static EntitlementSnapshot Current => _provider.Current;
    public static bool IsPro => Current.IsPro;
    public static bool Has(ProFeature feature) => Current.Has(feature);
    /// <summary>
    /// Handlers attach to whichever provider is current at subscription time; they stay on that
    /// instance if _provider is later replaced.
    /// </summary>
    public static event EventHandler? Changed
    {
        add => _provider.Changed += value;
        remove => _provider.Changed -= value;
    }

    /// <summary>
    /// Both the token and the key must be stored, and the stored key id becomes the expected kid.
    /// Either branch calls Set, so Changed always fires.
    /// </summary>
    public static void InitializeFromDisk()
    {
        var provider = EnsureLocalProvider();
        var state = ProLicenseStore.Load();
        var device = DeviceIdentityService.Current;
        if (!string.IsNullOrWhiteSpace(state.EntitlementToken) &&
            !string.IsNullOrWhiteSpace(state.SigningPublicKeyPem) &&
            ProTokenVerifier.TryVerify(
                state.EntitlementToken!,
                device.DeviceId,
                state.SigningPublicKeyPem!,
                state.SigningKeyId,
                out var snapshot))
        {
            provider.Set(snapshot);
            return;
        }
        provider.Set(EntitlementSnapshot.Free("no-valid-local-token"));
    }

    /// <summary>
    /// On failure, Current is left untouched and no Changed event fires.
    /// </summary>
    public static bool ApplySignedToken(string token, string publicKeyPem, string? keyId)
    {
        var device = DeviceIdentityService.Current;
        if (!ProTokenVerifier.TryVerify(token, device.DeviceId, publicKeyPem, keyId, out var snapshot))
        {
            return false;
        }
        EnsureLocalProvider().Set(snapshot);
        return true;
    }

    public static void SetFree(string source) => EnsureLocalProvider().Set(EntitlementSnapshot.Free(source));

    /// <summary>
    /// If a test provider is installed, it is replaced by a fresh Free local provider, and handlers
    /// subscribed to the test provider are left behind.
    /// </summary>
    private static LocalEntitlementProvider EnsureLocalProvider()
    {
        if (_provider is LocalEntitlementProvider local) return local;
        local = new LocalEntitlementProvider();
        _provider = local;
        return local;
    }

    /// <summary>
    /// Disposing the returned object puts back the provider that was active before this call.
    /// </summary>
    internal static IDisposable UseProviderForTests(IEntitlementProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var previous = _provider;
        _provider = provider;
        return new RestoreProvider(previous);
    }

    private sealed class RestoreProvider : IDisposable
    {
        private IEntitlementProvider _previous;
        public RestoreProvider(IEntitlementProvider previous) => _previous = previous;
        public void Dispose()
        {
            // Swapping in null makes Dispose idempotent: a second call gets null and leaves
            // _provider alone.
            var previous = Interlocked.Exchange(ref _previous, null!);
            if (previous is not null) _provider = previous;
        }
    }
}
