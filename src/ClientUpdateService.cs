using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SolriRen.Configuration;

namespace SolriRen;

/// <summary>
/// Client updates: asks the backend for the latest release (GET update/latest, a
/// ClientUpdateManifest), decides against the running version and the user's postpone and skip
/// choices, and downloads, checks and starts the installer.
/// </summary>
internal static class ClientUpdateService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static Version CurrentVersion => typeof(ClientUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    public static string CurrentVersionString => CurrentVersion.ToString(3);

    /// <summary>
    /// Checks the backend for a newer release and publishes the result to the update bell. A
    /// failed request gives Failed, which leaves the bell as it was.
    /// </summary>
    public static async Task<ClientUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        ClientUpdateCheckResult result;
        try
        {
            using var http = CreateClient(TimeSpan.FromSeconds(20));
            var manifest = await http.GetFromJsonAsync<ClientUpdateManifest>("update/latest", Json, cancellationToken)
                .ConfigureAwait(false);
            result = new ClientUpdateCheckResult { Status = Decide(manifest), Manifest = manifest };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            StartupDiagnostics.Write("Update check failed.", ex);
            result = new ClientUpdateCheckResult { Status = ClientUpdateCheckStatus.Failed };
        }
        UpdateNotificationBadge.Publish(result);
        return result;
    }

    private static ClientUpdateCheckStatus Decide(ClientUpdateManifest? manifest)
    {
        if (manifest is null || !Version.TryParse(manifest.Version.Trim().TrimStart('v', 'V'), out var offered))
            return ClientUpdateCheckStatus.Failed;
        if (offered <= CurrentVersion) return ClientUpdateCheckStatus.UpToDate;
        var settings = AppSettingsStore.Current;
        // A skip holds for that one version only; a later release is offered again.
        if (string.Equals(settings.SkippedUpdateVersion, manifest.Version.Trim(), StringComparison.OrdinalIgnoreCase))
            return ClientUpdateCheckStatus.Skipped;
        if (settings.UpdatePostponedUntilUtc is { } until && DateTimeOffset.UtcNow < until)
            return ClientUpdateCheckStatus.Postponed;
        return ClientUpdateCheckStatus.Available;
    }

    /// <summary>
    /// Downloads the installer, refuses it unless its SHA-256 equals the manifest's, then starts it
    /// and closes the program so the installer can replace its files. Progress runs 0–99 while
    /// downloading and 100 once the file is verified.
    /// </summary>
    public static async Task DownloadAndInstallAsync(ClientUpdateManifest manifest, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        using var http = CreateClient(TimeSpan.FromMinutes(30));
        // A relative installer URL is read against the backend address.
        var uri = new Uri(http.BaseAddress, manifest.InstallerUrl);
        var folder = Path.Combine(TalvelioPaths.CacheDir, "updates");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(uri.LocalPath);
        var path = Path.Combine(folder, string.IsNullOrWhiteSpace(name) ? "update-" + manifest.Version + ".exe" : name);

        using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                received += read;
                if (total > 0) progress?.Report((int)Math.Min(99, received * 100 / total.Value));
            }
        }

        string actual;
        using (var file = File.OpenRead(path))
        using (var sha = SHA256.Create())
            actual = Convert.ToHexString(sha.ComputeHash(file));
        if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The downloaded update does not match its SHA-256 checksum.");
        }

        progress?.Report(100);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Application.Exit();
    }

    /// <summary>Hides updates until the time has passed, and takes the bell down now.</summary>
    public static void PostponeFor(TimeSpan delay)
    {
        AppSettingsStore.Current.UpdatePostponedUntilUtc = DateTimeOffset.UtcNow + delay;
        AppSettingsStore.Save();
        UpdateNotificationBadge.Publish(new ClientUpdateCheckResult { Status = ClientUpdateCheckStatus.Postponed });
    }

    /// <summary>Hides this one version for good, and takes the bell down now.</summary>
    public static void SkipVersion(string version)
    {
        AppSettingsStore.Current.SkippedUpdateVersion = version;
        AppSettingsStore.Save();
        UpdateNotificationBadge.Publish(new ClientUpdateCheckResult { Status = ClientUpdateCheckStatus.Skipped });
    }

    private static HttpClient CreateClient(TimeSpan timeout) => new()
    {
        BaseAddress = new Uri(new BackendOptions().BaseUrl.TrimEnd('/') + "/"),
        Timeout = timeout
    };
}
