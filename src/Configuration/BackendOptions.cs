namespace SolriRen.Configuration;

/// <summary>
/// The backend and image base addresses, read from the user's settings, so one setting points
/// every client at the same server.
/// </summary>
internal sealed class BackendOptions
{
    public string BaseUrl { get; set; } = AppSettingsStore.Current.BackendUrl;
    public string BaseImageUrl { get; set; } = AppSettingsStore.Current.ImageBaseUrl;
}
