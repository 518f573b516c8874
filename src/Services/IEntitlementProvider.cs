namespace SolriRen.Services;

/// <summary>The source of the current edition, as EntitlementService reads it.</summary>
internal interface IEntitlementProvider
{
    EntitlementSnapshot Current { get; }
    event EventHandler? Changed;
}
