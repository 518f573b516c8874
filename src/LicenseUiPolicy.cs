namespace SolriRen;

/// <summary>The texts and enabled buttons of LicenseInfoForm.</summary>
internal sealed record LicenseUiState(
    string StatusText,
    string PrimaryButtonText,
    bool PrimaryEnabled,
    bool CopyEnabled,
    bool DeactivateEnabled);

internal static class LicenseUiPolicy
{
    /// <summary>
    /// Pro needs no upgrade button; a stored key can be copied; deactivation is offered while Pro is
    /// active or a key is stored. The texts are given untranslated (the form translates them); the
    /// masked key is not repeated here, since the form's details line already shows it.
    /// </summary>
    internal static LicenseUiState Build(bool isPro, bool hasKey, string maskedKey)
    {
        if (isPro)
            return new LicenseUiState("Talvelio Pro is active on this computer.", "PRO ACTIVE", false, hasKey, true);
        if (hasKey)
            return new LicenseUiState("The stored license is not active on this computer.", "GO PRO / ACTIVATE", true, true, true);
        return new LicenseUiState("Free edition", "GO PRO / ACTIVATE", true, false, false);
    }
}
