namespace SolriRen;

/// <summary>What an update check found.</summary>
internal enum ClientUpdateCheckStatus
{
    UpToDate,
    Available,
    Postponed,
    Skipped,
    Failed,
}
