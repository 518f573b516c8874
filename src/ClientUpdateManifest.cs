/*
 * Holds an update description: version, installer address, SHA-256 hash, optional publish time and
 * notes. Strings default to empty and notes to an empty array, so none of them start null.
 */
namespace SolriRen;

internal sealed class ClientUpdateManifest
{
	public string Version { get; set; } = "";
	public string InstallerUrl { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public DateTimeOffset? PublishedUtc { get; set; }
	public string[] Notes { get; set; } = Array.Empty<string>();
}
