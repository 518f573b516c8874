namespace SolriRen;

/// <summary>
/// What the keyboard and mouse hooks share: Start sets the low-level hook, or, where it cannot be
/// set (Mono outside Windows), registers the hook as a message filter on the program's own
/// windows; Stop undoes whichever was done.
/// </summary>
internal abstract class LowLevelHook : IDisposable, IMessageFilter
{
    private readonly int _hookId;
    // Held in a field so the delegate handed to user32 is not collected while the hook is set.
    private readonly LowLevelHookNative.HookProc _proc;
    private IntPtr _hook;
    private bool _filtering;

    protected LowLevelHook(int hookId)
    {
        _hookId = hookId;
        _proc = HookCallback;
    }

    public void Start()
    {
        if (_hook != IntPtr.Zero || _filtering) return;
        _hook = LowLevelHookNative.Install(_hookId, _proc);
        if (_hook != IntPtr.Zero) return;
        Application.AddMessageFilter(this);
        _filtering = true;
    }

    public void Stop()
    {
        LowLevelHookNative.Uninstall(_hook);
        _hook = IntPtr.Zero;
        if (_filtering) Application.RemoveMessageFilter(this);
        _filtering = false;
    }

    public void Dispose() => Stop();

    protected abstract IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam);

    protected IntPtr CallNext(int nCode, IntPtr wParam, IntPtr lParam) =>
        LowLevelHookNative.CallNext(_hook, nCode, wParam, lParam);

    bool IMessageFilter.PreFilterMessage(ref Message m) => PreFilterMessage(ref m);

    /// <summary>
    /// The message filter used where the hook cannot be set; true drops the message.
    /// </summary>
    protected abstract bool PreFilterMessage(ref Message m);
}
