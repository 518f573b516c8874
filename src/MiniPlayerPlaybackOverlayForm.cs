/*
 * Draws a borderless overlay holding a play/stop button, a fullscreen button and a seek bar, and
 * reports presses and seeks to its owner through three events. Callers place it with
 * SetTargetBounds, push playback state with SetState or SetPlaybackPosition, and show or hide it
 * with ShowOverlay and HideOverlay. Each state or hover change repaints a fresh
 * premultiplied-alpha bitmap in RenderLayered. That bitmap goes to the window through
 * UpdateLayeredWindow, or becomes the background image where user32 or gdi32 cannot be loaded. The
 * same three rectangle helpers drive drawing, hit testing and the window region, so a layout
 * change there moves all three together.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolriRen
{
    /// <summary>
    /// Holds no playback logic of its own: presses only raise events, and the displayed play state
    /// and position change only through SetState and SetPlaybackPosition.
    /// </summary>
    internal sealed class MiniPlayerPlaybackOverlayForm : Form
    {
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_LAYERED = 0x00080000;

        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow use the blend function, and AC_SRC_ALPHA declares
        /// that the source bitmap carries premultiplied per-pixel alpha, which is why RenderLayered
        /// draws into a Format32bppPArgb bitmap.
        /// </summary>
        private const int ULW_ALPHA = 0x00000002;
        private const byte AC_SRC_OVER = 0x00;
        private const byte AC_SRC_ALPHA = 0x01;

        private bool _isPlaying;
        private bool _fullscreenEnabled;
        private bool _hoverPlay;
        private bool _hoverFullscreen;
        /// <summary>
        /// Fraction of playback from 0 to 1; both setters clamp before storing, and DrawSeekBar
        /// multiplies it by the track width.
        /// </summary>
        private float _playbackPosition;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr hdcDst,
            ref POINT pptDst,
            ref SIZE psize,
            IntPtr hdcSrc,
            ref POINT pptSrc,
            int crKey,
            ref BLENDFUNCTION pblend,
            int dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        public event Action? PlayStopClicked;
        public event Action? FullscreenClicked;
        /// <summary>
        /// Carries a target fraction clamped to 0..1, computed from the pointer's horizontal
        /// position along the seek bar.
        /// </summary>
        public event Action<float>? SeekRequested;

        internal MiniPlayerPlaybackOverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = false;
            BackColor = Color.Black;
            TabStop = false;

            MouseMove += HandleMouseMove;
            // Clears hover only if something was hovered, so leaving an idle overlay causes no
            // repaint.
            MouseLeave += (_, _) =>
            {
                if (!_hoverPlay && !_hoverFullscreen)
                {
                    return;
                }

                _hoverPlay = false;
                _hoverFullscreen = false;
                Cursor = Cursors.Default;
                RenderLayered();
            };
            MouseDown += HandleMouseDown;
            // By the time Shown fires the handle exists, so this first frame is not skipped by
            // RenderLayered's handle check.
            Shown += (_, _) => RenderLayered();
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE, this keeps focus on the owner when the overlay appears
        /// or is clicked.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_LAYERED is required before UpdateLayeredWindow accepts the window;
                // WS_EX_TOOLWINDOW keeps it out of the taskbar and the Alt+Tab list.
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED;
                return cp;
            }
        }

        internal void SetTargetBounds(Rectangle screenBounds)
        {
            // Zero or negative sizes are ignored, so the overlay keeps its last layout instead of
            // building an empty bitmap.
            if (screenBounds.Width <= 0 || screenBounds.Height <= 0)
            {
                return;
            }

            // Assigning identical bounds is skipped; a real size change also runs OnResize, which
            // rebuilds the region and frame on its own.
            if (Bounds != screenBounds)
            {
                Bounds = screenBounds;
            }

            // Region and frame are rebuilt even when the bounds did not change.
            UpdateInteractiveRegion();
            RenderLayered();
        }

        internal void SetState(bool isPlaying, bool fullscreenEnabled, float playbackPosition)
        {
            // The change test runs before storing, so a position step under 0.0005, such as 0.5000
            // to 0.5003, triggers no repaint on its own, yet the new value is still stored.
            bool changed = _isPlaying != isPlaying
                || _fullscreenEnabled != fullscreenEnabled
                || Math.Abs(_playbackPosition - playbackPosition) > 0.0005f;

            _isPlaying = isPlaying;
            _fullscreenEnabled = fullscreenEnabled;
            _playbackPosition = Math.Clamp(playbackPosition, 0f, 1f);

            if (changed)
            {
                RenderLayered();
            }
        }

        internal void SetPlaybackPosition(float playbackPosition)
        {
            var normalized = Math.Clamp(playbackPosition, 0f, 1f);
            // Comparing after clamping means a repeated out-of-range value, such as 1.2 while
            // already at 1, repaints nothing.
            if (Math.Abs(_playbackPosition - normalized) < 0.0005f)
            {
                return;
            }

            _playbackPosition = normalized;
            RenderLayered();
        }

        internal void ShowOverlay(Form owner)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // An owned form stays above its owner and minimizes with it; the owner is
                // reassigned only when it differs.
                if (!ReferenceEquals(Owner, owner))
                {
                    Owner = owner;
                }

                if (!IsHandleCreated)
                {
                    // Reading Handle forces window creation, so RenderLayered, which returns early
                    // without a handle, can paint before the form becomes visible.
                    _ = Handle;
                }

                UpdateInteractiveRegion();
                RenderLayered();

                if (!Visible)
                {
                    Show();
                }
                else
                {
                    BringToFront();
                }

                // A second render after Show or BringToFront pushes a frame to the now-visible
                // window.
                RenderLayered();
            }
            catch
            {
                // Every overlay feature is optional; nothing may throw.
            }
        }

        internal void HideOverlay()
        {
            // Nothing is done for a disposed or already hidden overlay, and failures during Hide
            // are swallowed as in ShowOverlay.
            if (IsDisposed || !Visible)
            {
                return;
            }

            try
            {
                Hide();
            }
            catch
            {
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateInteractiveRegion();
            RenderLayered();
        }

        private void HandleMouseMove(object? sender, MouseEventArgs e)
        {
            // While the left button is held, every move over the seek bar issues a seek, which
            // gives drag scrubbing; moves outside the bar's rectangle do not seek.
            if (e.Button == MouseButtons.Left && GetSeekBounds().Contains(e.Location))
            {
                RequestSeek(e.X);
            }

            bool hoverPlay = GetPlayBounds().Contains(e.Location);
            // Fullscreen hover counts only while fullscreen is enabled, so a disabled button never
            // gets the hand cursor or the highlight.
            bool hoverFullscreen = _fullscreenEnabled && GetFullscreenBounds().Contains(e.Location);

            // Cursor and frame change only on a hover transition, not on every mouse move.
            if (hoverPlay == _hoverPlay && hoverFullscreen == _hoverFullscreen)
            {
                return;
            }

            _hoverPlay = hoverPlay;
            _hoverFullscreen = hoverFullscreen;
            Cursor = (_hoverPlay || _hoverFullscreen) ? Cursors.Hand : Cursors.Default;
            RenderLayered();
        }

        private void HandleMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Checks run play, then fullscreen, then seek, and the first hit wins, so overlapping
            // rectangles resolve in that order.
            if (GetPlayBounds().Contains(e.Location))
            {
                PlayStopClicked?.Invoke();
                return;
            }

            if (_fullscreenEnabled && GetFullscreenBounds().Contains(e.Location))
            {
                FullscreenClicked?.Invoke();
                return;
            }

            if (GetSeekBounds().Contains(e.Location))
            {
                RequestSeek(e.X);
            }
        }

        private void RequestSeek(int x)
        {
            var rect = GetSeekBounds();
            // Example: with the bar at left 14 and width 318, x = 173 gives (173 − 14) / 318 =
            // 0.5; Math.Max prevents division by zero.
            float normalized = (float)(x - rect.Left) / Math.Max(1, rect.Width);
            SeekRequested?.Invoke(Math.Clamp(normalized, 0f, 1f));
        }

        private Rectangle GetPlayBounds()
        {
            // A centred square about a third of the smaller side, held to 92..132 px; at 400×300
            // it is 102 px at left 149, top 99, and Math.Max pins it to the origin on forms
            // smaller than the button.
            int size = Math.Clamp((int)Math.Round(Math.Min(Width, Height) * 0.34), 92, 132);
            int left = Math.Max(0, (Width - size) / 2);
            int top = Math.Max(0, (Height - size) / 2);
            return new Rectangle(left, top, size, size);
        }

        private Rectangle GetFullscreenBounds()
        {
            return MiniPlayerOverlayPolicy.CalculateFullscreenBounds(Width, Height);
        }

        private Rectangle GetSeekBounds()
        {
            // Example at 400×300: side margin 14, trailing margin 54, top 278, width 400 − 28 − 54
            // = 318, height 10; the bar stops trailingMargin short of the right margin, and
            // Math.Max keeps its width at least 1 on narrow forms.
            int sideMargin = Math.Clamp((int)Math.Round(Width * 0.035), 14, 24);
            int seekThickness = 10;
            int trailingMargin = Math.Clamp((int)Math.Round(Math.Min(Width, Height) * 0.18), 54, 72);
            int top = Math.Max(0, Height - 22);
            return new Rectangle(sideMargin, top, Math.Max(1, Width - sideMargin * 2 - trailingMargin), seekThickness);
        }

        /// <summary>
        /// The region restricts where the form paints and takes mouse input to the three controls,
        /// so clicks elsewhere reach the windows beneath.
        /// </summary>
        private void UpdateInteractiveRegion()
        {
            if (Width <= 0 || Height <= 0 || IsDisposed)
            {
                return;
            }

            try
            {
                var old = Region;
                var region = new Region(GetPlayBounds());
                region.Union(GetFullscreenBounds());
                // The seek hit area grows 6 px above and below, turning the 10 px bar into a 22 px
                // target.
                var seekBounds = Rectangle.Inflate(GetSeekBounds(), 0, 6);
                region.Union(seekBounds);
                Region = region;
                // Mono's X11 driver only clips painting to a Region; the window takes the shape
                // through X11WindowShape.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && IsHandleCreated)
                    X11WindowShape.Apply(this, [GetPlayBounds(), GetFullscreenBounds(), seekBounds]);
                // The old region is disposed only after the new one is assigned, so the form never
                // holds a disposed region.
                old?.Dispose();
            }
            catch
            {
            }
        }

        private void RenderLayered()
        {
            if (IsDisposed || !IsHandleCreated || Width <= 0 || Height <= 0)
            {
                return;
            }

            // The frame is cleared to transparent, so only the drawn controls are visible.
            using var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                DrawPlayStop(g, GetPlayBounds());
                DrawFullscreen(g, GetFullscreenBounds());
                DrawSeekBar(g, GetSeekBounds());
            }

            // Without user32/gdi32 (Mono outside Windows) the frame becomes the form's background.
            try { ApplyBitmap(bitmap); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // The previous background is disposed first, and a clone is stored because the
                // using declaration disposes the drawn bitmap when the method ends.
                BackgroundImage?.Dispose();
                BackgroundImage = (Bitmap)bitmap.Clone();
            }
        }

        private void DrawPlayStop(Graphics g, Rectangle bounds)
        {
            // The ring sits 6 px inside the play bounds, and its pen grows brighter and thicker
            // while hovered.
            Rectangle ring = bounds;
            ring.Inflate(-6, -6);

            using Pen pen = new(Color.FromArgb(_hoverPlay ? 235 : 185, 255, 255, 255), _hoverPlay ? 4f : 3f);
            g.DrawEllipse(pen, ring);

            using SolidBrush fill = new(Color.FromArgb(83, 177, 238));

            float centerX = ring.Left + ring.Width / 2f;
            float centerY = ring.Top + ring.Height / 2f;

            if (!_isPlaying)
            {
                // For a ring 90 px wide the triangle spans 27 px on each side of centre
                // vertically, its back edge at centerX − 13.5 and its tip at centerX + 27.
                float triangleWidth = ring.Width * 0.30f;
                float triangleHeight = ring.Height * 0.30f;
                g.FillPolygon(fill, new[]
                {
                    new PointF(centerX - triangleWidth * 0.50f, centerY - triangleHeight),
                    new PointF(centerX - triangleWidth * 0.50f, centerY + triangleHeight),
                    new PointF(centerX + triangleWidth, centerY)
                });
            }
            else
            {
                // The stop square's side is half the ring width, 45 px for a 90 px ring.
                float side = ring.Width * 0.25f;
                g.FillRectangle(fill, centerX - side, centerY - side, side * 2f, side * 2f);
            }
        }

        private void DrawFullscreen(Graphics g, Rectangle rect)
        {
            // With per-pixel alpha, fully transparent pixels of a layered window let mouse input
            // pass through, so this faint fill keeps the enabled button clickable; a disabled one
            // draws gray with no fill.
            if (_fullscreenEnabled)
            {
                using SolidBrush hitArea = new(Color.FromArgb(MiniPlayerOverlayPolicy.LayeredHitSurfaceAlpha, 255, 255, 255));
                g.FillRectangle(hitArea, rect);
            }

            using Pen pen = new(_fullscreenEnabled
                ? (_hoverFullscreen ? Color.White : Color.FromArgb(83, 177, 238))
                : Color.Gray, _hoverFullscreen ? 2.6f : 2f);

            // For a 50 px rect both inset and arm length are 10; each pair of lines below draws
            // one L-shaped corner bracket.
            int inset = Math.Max(8, rect.Width / 5);
            int cornerLength = Math.Max(8, rect.Width / 5);

            g.DrawLine(pen, rect.Left + inset, rect.Top + inset, rect.Left + inset + cornerLength, rect.Top + inset);
            g.DrawLine(pen, rect.Left + inset, rect.Top + inset, rect.Left + inset, rect.Top + inset + cornerLength);

            g.DrawLine(pen, rect.Right - inset, rect.Top + inset, rect.Right - inset - cornerLength, rect.Top + inset);
            g.DrawLine(pen, rect.Right - inset, rect.Top + inset, rect.Right - inset, rect.Top + inset + cornerLength);

            g.DrawLine(pen, rect.Left + inset, rect.Bottom - inset, rect.Left + inset + cornerLength, rect.Bottom - inset);
            g.DrawLine(pen, rect.Left + inset, rect.Bottom - inset, rect.Left + inset, rect.Bottom - inset - cornerLength);

            g.DrawLine(pen, rect.Right - inset, rect.Bottom - inset, rect.Right - inset - cornerLength, rect.Bottom - inset);
            g.DrawLine(pen, rect.Right - inset, rect.Bottom - inset, rect.Right - inset, rect.Bottom - inset - cornerLength);
        }

        private void DrawSeekBar(Graphics g, Rectangle bounds)
        {
            using SolidBrush track = new(Color.FromArgb(170, 45, 45, 45));
            using SolidBrush progress = new(Color.FromArgb(83, 177, 238));

            g.FillRectangle(track, bounds);

            // Example: a 318 px track at position 0.5 fills 159 px; a zero width skips the fill.
            int filledWidth = (int)Math.Round(bounds.Width * _playbackPosition);
            if (filledWidth > 0)
            {
                g.FillRectangle(progress, new Rectangle(bounds.Left, bounds.Top, filledWidth, bounds.Height));
            }
        }

        /// <summary>
        /// Selects a GDI copy of the frame into a memory DC compatible with the screen and hands it
        /// to UpdateLayeredWindow at the form's current Left and Top; a missing DLL or entry point
        /// propagates to RenderLayered's catch.
        /// </summary>
        private void ApplyBitmap(Bitmap bitmap)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memoryDc = CreateCompatibleDC(screenDc);
            IntPtr bitmapHandle = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;

            try
            {
                bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = SelectObject(memoryDc, bitmapHandle);

                SIZE size = new(bitmap.Width, bitmap.Height);
                POINT source = new(0, 0);
                POINT topPos = new(Left, Top);

                // SourceConstantAlpha 255 leaves per-pixel alpha unscaled.
                BLENDFUNCTION blend = new()
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = AC_SRC_ALPHA
                };

                UpdateLayeredWindow(Handle, screenDc, ref topPos, ref size, memoryDc, ref source, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                // The old bitmap is reselected before DeleteObject because a GDI object still
                // selected into a DC should not be deleted; the finally block frees all handles
                // whether or not the update succeeded.
                if (oldBitmap != IntPtr.Zero)
                {
                    SelectObject(memoryDc, oldBitmap);
                }

                if (bitmapHandle != IntPtr.Zero)
                {
                    DeleteObject(bitmapHandle);
                }

                DeleteDC(memoryDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;

            public SIZE(int cx, int cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }

        /// <summary>
        /// These layouts match the Win32 POINT, SIZE and BLENDFUNCTION structures; Pack = 1 keeps
        /// BLENDFUNCTION at four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
    }
}
