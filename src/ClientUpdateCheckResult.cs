namespace SolriRen;

/// <summary>The outcome of one update check, with the manifest the backend offered, if any.</summary>
internal sealed class ClientUpdateCheckResult
{
    public ClientUpdateCheckStatus Status { get; set; }
    public ClientUpdateManifest? Manifest { get; set; }
}
