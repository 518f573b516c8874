namespace SolriRen;

/// <summary>
/// A drawn scrollbar that stands in for the native one of a control in a polished dialog.
/// </summary>
internal interface ITalvelioDialogScrollbar
{
    /// <summary>Reads the source's scroll range and position again and repaints.</summary>
    void SyncToSource();
}
