/*
 * Immutable record of public Pro settings: flags, device limit and signing key.
 */
namespace SolriRen.Services;

internal sealed record ProPublicConfigResult(
    bool Enabled,
    bool PurchaseConfigured,
    int MaxDevices,
    string SigningKeyId,
    string SigningPublicKeyPem);
