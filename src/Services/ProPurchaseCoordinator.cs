/*
 * Drives the online license lifecycle through ProApiClient and feeds the results into
 * ProLicenseStore and EntitlementService. Every path that grants Pro ends in
 * ActivateAndPersistAsync. It verifies the returned token against the server-supplied signing key,
 * saves it, then applies it. Purchase stores the pending claim before opening checkout, then polls
 * until the claim turns active, fails terminally or expires. RefreshOrResumeAsync finishes such a
 * stored claim or re-activates the stored license; during that re-activation only a 403 downgrades
 * to Free, and other failures keep the current grant.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace SolriRen.Services;

internal static class ProPurchaseCoordinator
{
    /// <summary>
    /// Can throw HttpRequestException (503 when purchasing is off), InvalidDataException,
    /// InvalidOperationException, TimeoutException, or a cancellation from the delay.
    /// </summary>
    public static async Task StartPurchaseAndActivateAsync(Action<string>? status, CancellationToken cancellationToken)
    {
        var device = DeviceIdentityService.Current;
        using var api = new ProApiClient();
        var config = await api.GetConfigAsync(cancellationToken).ConfigureAwait(false);
        // Runs before the enabled check, so a missing or unparseable signing key throws
        // CryptographicException even when purchasing is disabled.
        EnsureSigningConfig(config);
        // Purchasing must be explicitly enabled and configured by the server.
        if (!config.Enabled || !config.PurchaseConfigured)
        {
            throw HttpRequestException.Create(
                "Talvelio Pro purchasing is not configured.",
                null,
                HttpStatusCode.ServiceUnavailable);
        }

        status?.Invoke("Preparing secure checkout…");
        var purchase = await api.StartPurchaseAsync(device, cancellationToken).ConfigureAwait(false);
        // Claim id, secret and expiry are saved before the browser opens, so they outlive an app
        // exit and RefreshOrResumeAsync can finish the purchase.
        var state = ProLicenseStore.Load();
        state.LicenseKey = purchase.LicenseKey;
        state.SigningKeyId = config.SigningKeyId;
        state.SigningPublicKeyPem = config.SigningPublicKeyPem;
        state.PendingClaimId = purchase.ClaimId;
        state.PendingClaimSecret = purchase.ClaimSecret;
        state.PendingExpiresUtc = purchase.ExpiresUtc;
        ProLicenseStore.Save(state);

        // Checked after the save, so an invalid URL throws with the pending claim already stored.
        if (!Uri.TryCreate(purchase.CheckoutUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("The Talvelio Pro checkout URL is invalid.");
        }
        // The checkout URL comes from the server response, must be HTTPS and
        // is opened in the default browser.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        status?.Invoke("Secure checkout opened in your browser. Waiting for payment…");

        // Bounded by the server's expiry; each pass waits 2 seconds first, so a 10-minute window
        // allows about 300 polls.
        while (DateTimeOffset.UtcNow < purchase.ExpiresUtc)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            var result = await api.GetPurchaseStatusAsync(purchase.ClaimId, purchase.ClaimSecret, cancellationToken)
                .ConfigureAwait(false);
            // A null status response counts as still pending.
            if (result is null) continue;
            if (string.Equals(result.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                status?.Invoke("Payment received. Activating Talvelio Pro…");
                await ActivateAndPersistAsync(api, purchase.LicenseKey, device, config, cancellationToken)
                    .ConfigureAwait(false);
                status?.Invoke("Talvelio Pro activated.");
                return;
            }
            // Terminal statuses are matched exactly in lower case; any other status keeps polling.
            if (result.Status is "refunded" or "revoked" or "expired")
            {
                throw new InvalidOperationException("Purchase cannot be activated (" + result.Status + ").");
            }
        }
        throw new TimeoutException("The purchase session expired before activation completed.");
    }

    /// <summary>
    /// Activates a typed-in key directly with no pending claim; surrounding whitespace is trimmed
    /// before the call.
    /// </summary>
    public static async Task ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("Enter a Talvelio Pro license key.", nameof(licenseKey));
        }
        var device = DeviceIdentityService.Current;
        using var api = new ProApiClient();
        var config = await api.GetConfigAsync(cancellationToken).ConfigureAwait(false);
        EnsureSigningConfig(config);
        await ActivateAndPersistAsync(api, licenseKey.Trim(), device, config, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a stored key, only local state is cleared. With one, the server call must succeed
    /// first, so if DeactivateAsync throws, the stored license and current grant remain.
    /// </summary>
    public static async Task DeactivateCurrentAsync(CancellationToken cancellationToken)
    {
        var state = ProLicenseStore.Load();
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            ProLicenseStore.ClearAll();
            EntitlementService.SetFree("deactivated-locally");
            return;
        }
        using var api = new ProApiClient();
        await api.DeactivateAsync(state.LicenseKey, DeviceIdentityService.Current, cancellationToken).ConfigureAwait(false);
        ProLicenseStore.ClearAll();
        EntitlementService.SetFree("deactivated");
    }

    public static string? CurrentLicenseKey() => ProLicenseStore.Load().LicenseKey;

    /// <summary>
    /// Does nothing without a stored license key; uses no cancellation, and exceptions are absorbed
    /// by the outer handlers.
    /// </summary>
    public static async Task RefreshOrResumeAsync()
    {
        try
        {
            var state = ProLicenseStore.Load();
            if (string.IsNullOrWhiteSpace(state.LicenseKey)) return;
            var device = DeviceIdentityService.Current;
            using var api = new ProApiClient();
            // Resumes only when claim id, secret and an unexpired deadline are all stored; a
            // non-active status falls through to normal re-activation.
            if (state.PendingClaimId is { } claimId
                && !string.IsNullOrWhiteSpace(state.PendingClaimSecret)
                && state.PendingExpiresUtc is { } pendingExpires
                && DateTimeOffset.UtcNow <= pendingExpires)
            {
                var purchase = await api.GetPurchaseStatusAsync(claimId, state.PendingClaimSecret!, CancellationToken.None)
                    .ConfigureAwait(false);
                if (purchase is not null && string.Equals(purchase.Status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    var pendingConfig = await api.GetConfigAsync(CancellationToken.None).ConfigureAwait(false);
                    EnsureSigningConfig(pendingConfig);
                    await ActivateAndPersistAsync(
                        api, state.LicenseKey, device, pendingConfig, CancellationToken.None)
                        .ConfigureAwait(false);
                    return;
                }
            }

            try
            {
                var config = await api.GetConfigAsync(CancellationToken.None).ConfigureAwait(false);
                EnsureSigningConfig(config);
                await ActivateAndPersistAsync(api, state.LicenseKey, device, config, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                // Definitive entitlement server response (revoked/expired/removed). Downgrade to Free.
                ProLicenseStore.ClearEntitlementKeepLicense();
                EntitlementService.SetFree("revoked-online");
            }
        }
        catch (HttpRequestException)
        {
            // Online verification failure preserves the last valid local grant.
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Anything other than HTTP errors or cancellation, such as a CryptographicException
            // from a bad token, is logged and leaves the current grant in place.
            StartupDiagnostics.Write("Automatic Pro license refresh failed; local entitlement was preserved.", ex);
        }
    }

    /// <summary>
    /// Order matters: verify, then save, then apply. An invalid token is never written to disk, and
    /// applying raises Changed through EntitlementService.
    /// </summary>
    private static async Task ActivateAndPersistAsync(ProApiClient api, string licenseKey, DeviceIdentity device, ProPublicConfigResult config, CancellationToken cancellationToken)
    {
        EnsureSigningConfig(config);
        var result = await api.ActivateAsync(licenseKey, device, cancellationToken).ConfigureAwait(false);
        // Verifies with the config's key id as expected kid; the snapshot is discarded here
        // because ApplySignedToken verifies again below.
        if (!ProTokenVerifier.TryVerify(result.EntitlementToken, device.DeviceId, config.SigningPublicKeyPem!, config.SigningKeyId, out _))
        {
            throw new CryptographicException("The Talvelio Pro entitlement signature is invalid.");
        }
        var state = ProLicenseStore.Load();
        state.LicenseKey = licenseKey;
        state.EntitlementToken = result.EntitlementToken;
        state.SigningKeyId = config.SigningKeyId;
        state.SigningPublicKeyPem = config.SigningPublicKeyPem;
        // Clearing the pending claim stops RefreshOrResumeAsync from resuming an already completed
        // purchase.
        state.PendingClaimId = null;
        state.PendingClaimSecret = null;
        state.PendingExpiresUtc = null;
        state.LastOnlineCheckUtc = DateTimeOffset.UtcNow;
        ProLicenseStore.Save(state);
        if (!EntitlementService.ApplySignedToken(result.EntitlementToken, config.SigningPublicKeyPem!, config.SigningKeyId))
        {
            throw new CryptographicException("The Talvelio Pro entitlement could not be applied.");
        }
    }

    /// <summary>
    /// ImportFromPem throws if the PEM cannot be parsed, so this checks the key's form up front;
    /// the ECDsa instance is then discarded.
    /// </summary>
    private static void EnsureSigningConfig(ProPublicConfigResult config)
    {
        if (string.IsNullOrWhiteSpace(config.SigningKeyId)
            || string.IsNullOrWhiteSpace(config.SigningPublicKeyPem))
        {
            throw new CryptographicException("The Talvelio Pro signing configuration is unavailable.");
        }
        using var verifier = ECDsa.Create();
        verifier.ImportFromPem(config.SigningPublicKeyPem);
    }
}
