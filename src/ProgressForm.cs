namespace SolriRen;

/// <summary>
/// Progress window of a library import, sync or rescan: title, phase, status, the overall bar
/// with its text, a busy stage line and a coloured log. Every member may be called from worker
/// threads; the work is posted to the UI thread, and calls on a closed window are dropped.
/// </summary>
public sealed class ProgressForm : Form
{
    private static readonly Color Accent = Color.FromArgb(83, 177, 238);

    private readonly CancellationTokenSource _cts = new();
    private readonly Label _titleLabel;
    private readonly Label _phaseLabel;
    private readonly Label _statusLabel;
    private readonly Label _progressLabel;
    private readonly Label _stageLabel;
    private readonly DoubleBufferedPanel _bar;
    private readonly ListBox _log;
    private readonly Button _cancelButton;
    private readonly Button _entryButton;
    private readonly Button _closeButton;
    private readonly System.Windows.Forms.Timer _marqueeTimer;

    private double _overall;
    private double? _stageFraction;
    private int _marqueeOffset;
    private bool _requireReadyContent;
    private bool _entryAllowed;
    private bool _completed;

    /// <summary>
    /// Raised once when the user cancels; <see cref="Token"/> is cancelled at the same time.
    /// </summary>
    public event Action? CancelRequested;

    /// <param name="cancellable">Shows a Cancel button.</param>
    public ProgressForm(bool cancellable = true)
    {
        Text = UiText.T("Library");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        // No title-bar buttons: the window is left by its own buttons only, so a programmatic
        // Close() from the caller is never mistaken for the user's.
        ControlBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 430);
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        Padding = new Padding(16, 12, 16, 12);

        _titleLabel = NewLabel(new Font("Segoe UI Light", 15f), Accent, 34);
        _phaseLabel = NewLabel(new Font("Segoe UI", 10.5f, FontStyle.Bold), Color.White, 24);
        _statusLabel = NewLabel(Font, Color.FromArgb(190, 190, 190), 22);
        _bar = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 12, BackColor = Color.FromArgb(45, 45, 45) };
        _bar.Paint += PaintBar;
        _progressLabel = NewLabel(Font, Color.FromArgb(190, 190, 190), 24);
        _stageLabel = NewLabel(new Font("Segoe UI", 9f, FontStyle.Italic), Color.FromArgb(150, 150, 150), 22);

        _log = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(10, 10, 10),
            ForeColor = Color.White,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 18,
            IntegralHeight = false,
            SelectionMode = SelectionMode.None
        };
        _log.DrawItem += DrawLogLine;

        _cancelButton = NewButton(UiText.T("Cancel"), primary: false);
        _cancelButton.Visible = cancellable;
        _cancelButton.Click += (_, _) => RequestCancel();
        _entryButton = NewButton(UiText.T("Open library"), primary: true);
        _entryButton.Click += (_, _) => EnterLibrary();
        _closeButton = NewButton(UiText.T("Close"), primary: false);
        _closeButton.Visible = false;
        _closeButton.Click += (_, _) => Close();

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = Color.Transparent
        };
        buttons.Controls.AddRange(new Control[] { _closeButton, _entryButton, _cancelButton });

        var logGap = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.Transparent };
        // Docked controls lay out from the back of the z-order, so the fill goes in first and the
        // top rows last, the first of them ending up on top.
        Controls.Add(_log);
        Controls.Add(logGap);
        Controls.Add(_stageLabel);
        Controls.Add(_progressLabel);
        Controls.Add(_bar);
        Controls.Add(_statusLabel);
        Controls.Add(_phaseLabel);
        Controls.Add(_titleLabel);
        Controls.Add(buttons);

        _marqueeTimer = new System.Windows.Forms.Timer { Interval = 40 };
        _marqueeTimer.Tick += (_, _) => { _marqueeOffset = (_marqueeOffset + 8) % 1000; _bar.Invalidate(); };

        _progressLabel.Text = ProgressText(0, string.Empty);
    }

    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// True once the user has sent the window away with "Open library"; the work goes on.
    /// </summary>
    public bool IsHidden { get; private set; }

    public void SetTitle(string title) => Ui(() => { Text = title; _titleLabel.Text = title; });

    public void SetPhaseTitle(string phase) => Ui(() => _phaseLabel.Text = phase);

    public void SetStatus(string status) => Ui(() => _statusLabel.Text = status);

    public void SetOverallProgress(double fraction, string text) => Ui(() =>
    {
        _overall = ClampFraction(fraction);
        _progressLabel.Text = ProgressText(fraction, text);
        _bar.Invalidate();
    });

    /// <summary>
    /// A long step without overall progress of its own, e.g. waiting for the match server: with
    /// no counts the stage bar runs as a marquee, with counts it shows current of total.
    /// </summary>
    public void SetBusyStage(string stage, int? current, int? total) => Ui(() =>
    {
        _stageLabel.Text = BusyStageText(stage, current, total);
        _stageFraction = current is int c && total is int t && t > 0 ? ClampFraction((double)c / t) : null;
        if (_stageFraction is null && !_completed) _marqueeTimer.Start();
        else _marqueeTimer.Stop();
        _bar.Invalidate();
    });

    public void AddInfo(string text) => AddLine(LogKind.Info, text);
    public void AddOk(string text) => AddLine(LogKind.Ok, text);
    public void AddWarning(string text) => AddLine(LogKind.Warning, text);
    public void AddError(string text) => AddLine(LogKind.Error, text);

    /// <summary>
    /// "Open library" is offered from the start, letting the user send the window away while the
    /// work goes on; after this call it appears only once <see cref="AllowLibraryEntry"/> says the
    /// library has content.
    /// </summary>
    public void RequireReadyContent() => Ui(() =>
    {
        _requireReadyContent = true;
        UpdateEntryButton();
    });

    /// <summary>
    /// Enough titles are on screen: shows the message and the "Open library" button.
    /// </summary>
    public void AllowLibraryEntry(string message) => Ui(() =>
    {
        _entryAllowed = true;
        _statusLabel.Text = message;
        AddLineCore(LogKind.Ok, message);
        UpdateEntryButton();
    });

    /// <summary>
    /// The library is fully published: the bar is full and the window may be closed.
    /// </summary>
    public void MarkPublishingCompleted() => Ui(() => Complete(null));

    public void SetComplete(string message) => Ui(() => Complete(message));

    /// <summary>
    /// Callers show the window modeless first and then wait on it. A window already on screen is
    /// waited on where it is, with its owner disabled, until it is closed or sent away: WinForms
    /// refuses ShowDialog on a visible window, and Mono hangs when a window shown modeless before
    /// is closed from a modal loop.
    /// </summary>
    public new DialogResult ShowDialog()
    {
        if (!Visible) return base.ShowDialog(Owner);
        Form? owner = Owner;
        if (owner is not null) owner.Enabled = false;
        try
        {
            while (!IsDisposed && Visible)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
        finally
        {
            if (owner is not null && !owner.IsDisposed) owner.Enabled = true;
        }
        // Mono's DoEvents also takes the quit message of an owner closed meanwhile: post it again.
        if (owner is not null && owner.IsDisposed) Application.ExitThread();
        return DialogResult;
    }

    internal static string ProgressText(double fraction, string text)
    {
        int percent = (int)Math.Round(ClampFraction(fraction) * 100);
        return string.IsNullOrWhiteSpace(text) ? $"{percent}%" : $"{percent}%  ·  {text}";
    }

    internal static string BusyStageText(string stage, int? current, int? total)
    {
        if (current is int c && total is int t) return $"{stage} ({c}/{t})";
        if (current is int only) return $"{stage} ({only})";
        return stage;
    }

    private static double ClampFraction(double fraction)
        => double.IsNaN(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction));

    private void Complete(string? message)
    {
        _completed = true;
        _overall = 1;
        _stageFraction = null;
        _marqueeTimer.Stop();
        _stageLabel.Text = string.Empty;
        if (message is not null)
        {
            _statusLabel.Text = message;
            _progressLabel.Text = ProgressText(1, message);
            AddLineCore(LogKind.Ok, message);
        }
        _cancelButton.Visible = false;
        _closeButton.Visible = true;
        UpdateEntryButton();
        _bar.Invalidate();
    }

    private void UpdateEntryButton()
        => _entryButton.Visible = !_completed && (_entryAllowed || !_requireReadyContent);

    private void RequestCancel()
    {
        if (_cts.IsCancellationRequested || _completed) return;
        _cts.Cancel();
        _cancelButton.Enabled = false;
        CancelRequested?.Invoke();
    }

    private void EnterLibrary()
    {
        IsHidden = true;
        // A modal wait ends by its result; a modeless window only steps aside.
        if (Modal) DialogResult = DialogResult.OK;
        else Hide();
    }

    private void AddLine(LogKind kind, string text) => Ui(() => AddLineCore(kind, text));

    private void AddLineCore(LogKind kind, string text)
    {
        _log.Items.Add(new LogLine(kind, text ?? string.Empty));
        _log.TopIndex = Math.Max(0, _log.Items.Count - 1);
    }

    private void Ui(Action action)
    {
        if (IsDisposed || Disposing) return;
        try
        {
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException) when (IsDisposed || !IsHandleCreated)
        {
        }
    }

    private void PaintBar(object? sender, PaintEventArgs e)
    {
        Rectangle r = _bar.ClientRectangle;
        if (r.Width <= 0 || r.Height <= 0) return;
        using (var fill = new SolidBrush(Accent))
        {
            int width = (int)Math.Round(r.Width * _overall);
            if (width > 0) e.Graphics.FillRectangle(fill, 0, 0, width, r.Height);
        }

        // The lower third of the bar belongs to the busy stage: its own fraction, or a sweeping
        // block while the stage gives no counts.
        int stripeTop = r.Height * 2 / 3;
        using var stage = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
        if (_stageFraction is double f)
        {
            e.Graphics.FillRectangle(stage, 0, stripeTop, (int)Math.Round(r.Width * f), r.Height - stripeTop);
        }
        else if (_marqueeTimer.Enabled)
        {
            int block = Math.Max(20, r.Width / 5);
            int x = (int)((long)_marqueeOffset * (r.Width + block) / 1000) - block;
            e.Graphics.FillRectangle(stage, x, stripeTop, block, r.Height - stripeTop);
        }
    }

    private void DrawLogLine(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _log.Items.Count) return;
        using (var back = new SolidBrush(_log.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
        var line = (LogLine)_log.Items[e.Index];
        Color color = line.Kind switch
        {
            LogKind.Ok => Color.FromArgb(110, 210, 120),
            LogKind.Warning => Color.FromArgb(240, 190, 80),
            LogKind.Error => Color.FromArgb(240, 90, 90),
            _ => Color.FromArgb(210, 210, 210)
        };
        TextRenderer.DrawText(e.Graphics, line.Text, _log.Font, e.Bounds, color,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private static Label NewLabel(Font font, Color color, int height) => new()
    {
        Dock = DockStyle.Top,
        Height = height,
        AutoSize = false,
        AutoEllipsis = true,
        Font = font,
        ForeColor = color,
        BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static Button NewButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(96, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Color.FromArgb(45, 45, 45),
            ForeColor = primary ? Color.Black : Color.White,
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(90, 90, 90);
        return button;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _marqueeTimer.Stop();
            _marqueeTimer.Dispose();
            // The token source is not disposed: callers keep its token after the window is gone,
            // and a source without timers or links holds nothing to release.
        }
        base.Dispose(disposing);
    }

    private enum LogKind { Info, Ok, Warning, Error }

    private sealed record LogLine(LogKind Kind, string Text)
    {
        public override string ToString() => Text;
    }
}
