using System.Net.Http.Json;
using System.Text.Json;
using SolriRen.Configuration;

namespace SolriRen.Services;

internal sealed record ProPurchaseStartResult(
    Guid ClaimId,
    string ClaimSecret,
    string LicenseKey,
    string CheckoutUrl,
    DateTimeOffset ExpiresUtc);

internal sealed record ProPurchaseStatusResult(
    string Status,
    string? LicenseId,
    DateTimeOffset? CompletedUtc);

internal sealed record ProActivationResult(
    string LicenseId,
    string Edition,
    IReadOnlyList<string> Features,
    string EntitlementToken,
    int ActiveDevices,
    int MaxDevices);

internal sealed record ProAiRuntimePackageResult(
    string Version,
    string Platform,
    string PackageUrl,
    string PackageSha256,
    long PackageSizeBytes);

internal sealed class ProApiClient : IDisposable
{
    /// <summary>
    /// Owned by this instance in both constructors: Dispose disposes it, including one passed in
    /// from outside.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reads, so the records below
    /// bind to camelCase JSON and the anonymous request bodies are sent in camelCase.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public ProApiClient()
    {
        var options = new BackendOptions();
        // Trimming any trailing slashes and adding exactly one keeps relative paths such as
        // "pro/config" appended under the base path instead of replacing its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Lets a caller supply a preconfigured client; its base address and timeout are used
    /// unchanged.
    /// </summary>
    internal ProApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<ProPublicConfigResult> GetConfigAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync("pro/config", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<ProPublicConfigResult>(response, cancellationToken);
    }

    public async Task<ProPurchaseStartResult> StartPurchaseAsync(DeviceIdentity device, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("pro/purchase/start",
            new { deviceId = device.DeviceId, deviceName = device.DeviceName }, _json, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<ProPurchaseStartResult>(response, cancellationToken);
    }

    public async Task<ProPurchaseStatusResult?> GetPurchaseStatusAsync(Guid claimId, string claimSecret, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("pro/purchase/status",
            new { claimId, claimSecret }, _json, cancellationToken);
        // Checked before EnsureSuccessAsync so an unknown claim yields null instead of an
        // exception; every other failing status still throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<ProPurchaseStatusResult>(response, cancellationToken);
    }

    public async Task<ProActivationResult> ActivateAsync(string licenseKey, DeviceIdentity device, CancellationToken cancellationToken)
    {
        // The prefix check runs on the formatted key, so a key typed in lower case or with spaces
        // still picks the access-code route, and the server always receives the dashed upper-case
        // form.
        using var response = await _http.PostAsJsonAsync(ProCodeFormat.IsAccessCode(licenseKey) ? "pro/access/activate" : "pro/activate", new
        {
            licenseKey = ProCodeFormat.Format(licenseKey),
            deviceId = device.DeviceId,
            deviceName = device.DeviceName,
            appVersion = typeof(ProApiClient).Assembly.GetName().Version?.ToString() ?? "unknown"
        }, _json, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<ProActivationResult>(response, cancellationToken);
    }

    public async Task<ProAiRuntimePackageResult> GetAiRuntimePackageAsync(
        string licenseKey,
        DeviceIdentity device,
        CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "pro/ai/runtime",
            new
            {
                licenseKey = ProCodeFormat.Format(licenseKey),
                deviceId = device.DeviceId,
                platform = "win-x64",
                appVersion = typeof(ProApiClient).Assembly.GetName().Version?.ToString() ?? "unknown"
            },
            _json,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<ProAiRuntimePackageResult>(response, cancellationToken);
    }

    public async Task DeactivateAsync(string licenseKey, DeviceIdentity device, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(ProCodeFormat.IsAccessCode(licenseKey) ? "pro/access/deactivate" : "pro/deactivate", new
        {
            licenseKey = ProCodeFormat.Format(licenseKey),
            deviceId = device.DeviceId
        }, _json, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A JSON body of literal null deserializes to null and is turned into
        // InvalidDataException, so callers never receive a null result.
        var value = await response.Content.ReadFromJsonAsync<T>(_json, cancellationToken);
        return value ?? throw new InvalidDataException("The Talvelio Pro service returned an empty response.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = string.Empty;
        // A failure while reading the error body is swallowed, so the status-code message below is
        // used instead.
        try { body = await response.Content.ReadAsStringAsync(cancellationToken); } catch { }
        // A non-blank response body becomes the exception message verbatim; the status code is
        // passed along either way.
        throw HttpRequestException.Create(
            string.IsNullOrWhiteSpace(body) ? $"Talvelio Pro service returned {(int)response.StatusCode}." : body,
            null,
            response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}

internal static class ProCodeFormat
{
    internal static string Format(string value)
    {
        // Normalizes by removing dashes, spaces and line breaks and upper-casing, e.g. "wzc abcd
        // efgh ijkl" becomes "WZCABCDEFGHIJKL".
        var normalized = (value ?? "").Replace("-", "").Replace(" ", "").Replace("\r", "").Replace("\n", "").Trim().ToUpperInvariant();
        // Input with any other character is returned upper-cased but otherwise untouched, e.g.
        // "ab_c" gives "AB_C", so it can never pass IsAccessCode or IsComplete.
        if (normalized.Any(c => !char.IsAsciiLetterOrDigit(c))) return (value ?? "").ToUpperInvariant();
        var prefix = normalized.StartsWith("WZC", StringComparison.Ordinal) || normalized.StartsWith("WZP", StringComparison.Ordinal) ? 3 : 0;
        // A bare prefix or empty input is returned without grouping: "" stays "" and "WZC" stays
        // "WZC".
        if (normalized.Length <= prefix) return normalized;
        var payload = normalized.Substring(prefix);
        // Splits the payload into groups of four with a shorter last group; for "ABCDEFGHIJKL" (12
        // chars) there are (12+3)/4 = 3 groups, and the final result is "WZC-ABCD-EFGH-IJKL".
        var chunks = Enumerable.Range(0, (payload.Length + 3) / 4)
            .Select(i => payload.Substring(i * 4, Math.Min(4, payload.Length - i * 4)));
        var grouped = string.Join("-", chunks);
        return prefix == 0 ? grouped : normalized[..prefix] + "-" + grouped;
    }

    /// <summary>
    /// Requires the dash after the prefix, so a bare "WZC" with nothing after it is not treated as
    /// an access code.
    /// </summary>
    internal static bool IsAccessCode(string value) => Format(value).StartsWith("WZC-", StringComparison.Ordinal);

    internal static bool IsComplete(string value)
    {
        // Works on the dash-free form, so the lengths below count the three-letter prefix plus
        // payload: 23 is 3 + 20 and 35 is 3 + 32.
        var normalized = Format(value).Replace("-", "");
        // The first allowed set leaves out I, O, 0 and 1.
        if (normalized.StartsWith("WZC", StringComparison.Ordinal) && normalized.Length == 23 &&
            normalized[3..].All(c => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Contains(c)))
            return true;
        // The second allowed set has all 26 letters but only the digits 2 to 7.
        return normalized.StartsWith("WZP", StringComparison.Ordinal) && normalized.Length == 35 &&
               normalized[3..].All(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".Contains(c));
    }
}
