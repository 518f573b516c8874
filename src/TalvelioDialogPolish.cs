/*
 * Restyles chosen WinForms dialogs into borderless windows with a docked custom header and custom
 * scrollbars. Install registers one application-wide message filter. When a show, window-position
 * or paint message reaches a form that has options, either from Mark or from the built-in
 * defaults, the filter queues Apply on the form's thread. Apply records per-form state in a weak
 * table, so each form is polished once and its state is dropped along with the form. The scrollbar
 * scan runs again on the next UI turn and whenever controls are added, and every resize re-syncs
 * the scrollbars it created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SolriRen;

internal static class TalvelioDialogPolish
{
    /// <summary>
    /// Win32 message ids the filter reacts to: WM_PAINT, WM_SHOWWINDOW and WM_WINDOWPOSCHANGED.
    /// </summary>
    private const int WmPaint = 0x000F;
    private const int WmShowWindow = 0x0018;
    private const int WmWindowPosChanged = 0x0047;
    /// <summary>
    /// Height of the header strip, and also how far undocked controls are pushed down when content
    /// shifting is requested.
    /// </summary>
    private const int HeaderHeight = 42;
    /// <summary>
    /// Right padding reserved on auto-scroll containers so the custom vertical scrollbar does not
    /// cover content.
    /// </summary>
    private const int ScrollbarWidth = 18;

    /// <summary>
    /// Options registered by Mark, keyed weakly so that a marked form can still be collected after
    /// it closes.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, DialogOptions> Options = new();
    /// <summary>
    /// Forms already polished, mapped to their state; being present here is what makes later Apply
    /// calls return early.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, AppliedState> Applied = new();
    private static bool _installed;

    internal static void Install()
    {
        // Guards against repeated calls, so only one filter is ever added.
        if (_installed)
            return;

        _installed = true;
        Application.AddMessageFilter(new DialogMessageFilter());
    }

    internal static void Mark(
        Form form,
        string title,
        bool allowMaximize = false,
        bool shiftAbsoluteContent = false)
    {
        ArgumentNullException.ThrowIfNull(form);
        // ConditionalWeakTable.Add throws when the key exists, so any earlier entry is removed
        // first; calling Mark again replaces the options.
        Options.Remove(form);
        Options.Add(form, new DialogOptions(title, allowMaximize, shiftAbsoluteContent));
    }

    /// <summary>
    /// Explicit marks take precedence; otherwise settings and watch-history forms get default
    /// titles with maximize allowed, and every other form is left untouched.
    /// </summary>
    private static bool TryGetOptions(Form form, out DialogOptions options)
    {
        if (Options.TryGetValue(form, out options))
            return true;

        if (form is SettingsForm)
        {
            options = new DialogOptions("Settings", true, false);
            return true;
        }

        if (form is WatchHistoryForm)
        {
            options = new DialogOptions("Watch History", true, false);
            return true;
        }

        options = null!;
        return false;
    }

    private static void Apply(Form form, DialogOptions options)
    {
        // The filter can queue several Apply calls before the first one runs; this check turns the
        // later ones into no-ops.
        if (form.IsDisposed || Applied.TryGetValue(form, out _))
            return;

        var state = new AppliedState();
        // The state is registered before any changes are made, so messages raised while restyling
        // already see the form as applied.
        Applied.Add(form, state);

        form.SuspendLayout();
        try
        {
            // Docked controls are skipped because the header's docking already pushes them down;
            // only absolutely placed ones need the offset. The snapshot array keeps the loop safe
            // if the collection changes.
            if (options.ShiftAbsoluteContent)
            {
                foreach (Control control in form.Controls.Cast<Control>().ToArray())
                {
                    if (control.Dock == DockStyle.None)
                        control.Top += HeaderHeight;
                }
            }

            form.FormBorderStyle = FormBorderStyle.None;
            form.Text = options.Title;
            // Only the default system background is replaced; a colour the form set itself is
            // kept.
            if (form.BackColor == SystemColors.Control)
                form.BackColor = Color.FromArgb(13, 15, 19);

            var header = new TalvelioDialogHeader(form, options.Title, options.AllowMaximize)
            {
                Dock = DockStyle.Top,
                Height = HeaderHeight
            };
            form.Controls.Add(header);
            // Sent to the back so it docks before the other docked controls (WinForms docks from
            // the back of the z-order): it takes the top strip and the content lays out below it.
            header.SendToBack();
            state.Header = header;

            if (options.AllowMaximize)
            {
                // Reading form.Handle creates the handle if needed; the native window subclasses
                // it and is released when the handle is destroyed.
                var native = new TalvelioResizableNativeWindow(form);
                native.AssignHandle(form.Handle);
                state.NativeWindow = native;
                form.HandleDestroyed += (_, _) =>
                {
                    try { native.ReleaseHandle(); }
                    catch { }
                };
            }

            PolishScrollableDescendants(form, state);
            // Controls added later also get custom scrollbars; the header is sent to the back again
            // after each add, so it still docks first.
            form.ControlAdded += (_, e) =>
            {
                // The header needs no scrollbar work, and re-sending it to the back on its own add
                // would be pointless.
                if (e.Control is null || ReferenceEquals(e.Control, header))
                    return;
                try { PolishScrollableDescendants(e.Control, state); }
                catch { }

                try { header.SendToBack(); }
                catch { }
            };

            // The header is repainted, and each custom scrollbar re-reads its source's size and
            // position after the form changes size.
            form.Resize += (_, _) =>
            {
                header.Invalidate();
                foreach (ITalvelioDialogScrollbar scrollbar in state.Scrollbars.ToArray())
                    scrollbar.SyncToSource();
            };

            form.Paint += (_, e) =>
            {
                // Draws a one-pixel frame inside the client area; the -1 keeps the right and
                // bottom edges visible, and tiny sizes are skipped.
                using var pen = new Pen(Color.FromArgb(54, 63, 75));
                Rectangle rect = form.ClientRectangle;
                if (rect.Width > 1 && rect.Height > 1)
                    e.Graphics.DrawRectangle(pen, 0, 0, rect.Width - 1, rect.Height - 1);
            };
        }
        finally
        {
            // Layout runs here so that the newly added header docks and the content moves below
            // it.
            form.ResumeLayout(performLayout: true);
        }

        try
        {
            // Entire-table DataGridView scrollbars can only be measured after handle
            // creation/layout. Repeat the capability scan on the next UI turn and
            // force a synchronous repaint, so the history table appears scrollable
            // immediately when opened rather than after switching tabs.
            form.BeginInvoke(() =>
            {
                if (form.IsDisposed)
                    return;
                PolishScrollableDescendants(form, state);
                foreach (ITalvelioDialogScrollbar scrollbar in state.Scrollbars.ToArray())
                    scrollbar.SyncToSource();
                state.Header?.SendToBack();
                form.PerformLayout();
                form.Invalidate(true);
                form.Update();
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Walks the root and all of its descendants; PolishedControls ensures no control gets a second
    /// custom scrollbar. Grids lose their native bars, while auto-scroll containers get a padding
    /// gutter and a suppressed native vertical bar. A control with AutoScroll off is not recorded,
    /// so a later scan can still pick it up.
    /// </summary>
    private static void PolishScrollableDescendants(Control root, AppliedState state)
    {
        foreach (Control control in DescendantsAndSelf(root))
        {
            if (control.IsDisposed || state.PolishedControls.Contains(control))
                continue;

            if (control is DataGridView dataGrid)
            {
                state.PolishedControls.Add(control);
                dataGrid.ScrollBars = ScrollBars.None;
                var gridScrollbar = new TalvelioDataGridScrollbarControl(dataGrid);
                state.Scrollbars.Add(gridScrollbar);
                gridScrollbar.SyncToSource();
                continue;
            }

            if (control is ScrollableControl scrollable &&
                control is not DataGridView &&
                scrollable.AutoScroll)
            {
                state.PolishedControls.Add(control);
                EnsureScrollbarGutter(scrollable);
                TalvelioNativeScrollbar.SuppressVertical(scrollable);
                var scrollbar = new TalvelioScrollableControlScrollbar(scrollable);
                state.Scrollbars.Add(scrollbar);
                scrollbar.SyncToSource();
            }
        }
    }

    /// <summary>
    /// Depth-first walk using an explicit stack; each parent is yielded before its children, and
    /// the children come out in reverse collection order.
    /// </summary>
    private static IEnumerable<Control> DescendantsAndSelf(Control root)
    {
        var stack = new Stack<Control>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Control next = stack.Pop();
            yield return next;
            foreach (Control child in next.Controls)
                stack.Push(child);
        }
    }

    /// <summary>
    /// Example: a right padding of 4 becomes 22 (4 + 18), while 20 is already wide enough and is
    /// left unchanged.
    /// </summary>
    private static void EnsureScrollbarGutter(ScrollableControl source)
    {
        if (source.Padding.Right >= ScrollbarWidth)
            return;

        Padding padding = source.Padding;
        source.Padding = new Padding(padding.Left, padding.Top, padding.Right + ScrollbarWidth, padding.Bottom);
    }

    /// <summary>
    /// Per-form state: PolishedControls prevents duplicate scrollbars across scans, and Scrollbars
    /// is the list re-synced on resize and in the deferred pass.
    /// </summary>
    private sealed class AppliedState
    {
        internal TalvelioDialogHeader? Header;
        internal TalvelioResizableNativeWindow? NativeWindow;
        internal HashSet<Control> PolishedControls { get; } = [];
        internal List<ITalvelioDialogScrollbar> Scrollbars { get; } = [];
    }

    private sealed class DialogMessageFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Only show messages (nonzero WParam) start polishing; hide messages are ignored.
            // WM_SHOWWINDOW, like WM_WINDOWPOSCHANGED on Windows, is sent straight to the window
            // and never reaches a filter: the first WM_PAINT of a visible form, which is queued,
            // stands in for it, as does the first WM_WINDOWPOSCHANGED that Mono's loop hands on.
            bool show = m.Msg == WmShowWindow && m.WParam != IntPtr.Zero;
            if (!show && m.Msg != WmWindowPosChanged && m.Msg != WmPaint)
                return false;

            // FromHandle gives null for windows that are not WinForms controls, so such messages
            // pass straight through.
            Control? control = Control.FromHandle(m.HWnd);
            if (control is not Form form || !TryGetOptions(form, out DialogOptions options))
                return false;
            // For paint and position messages, hidden or already-applied forms are skipped; a show
            // message always queues, and Apply itself drops duplicates.
            if (!show && (!form.Visible || Applied.TryGetValue(form, out _)))
                return false;

            try
            {
                // Apply runs later on the form's thread, not inside message filtering; a failure
                // to queue the call is ignored.
                form.BeginInvoke(() => Apply(form, options));
            }
            catch
            {
            }

            // Always returns false, so every message is still delivered normally.
            return false;
        }
    }

    private sealed record DialogOptions(string Title, bool AllowMaximize, bool ShiftAbsoluteContent);
}
