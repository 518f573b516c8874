namespace SolriRen;

/// <summary>Why a match the backend returned was turned down.</summary>
public enum MediaMatchRejectionReason
{
    MetadataMismatch
}
