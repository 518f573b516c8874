/*
 * Shows a chosen title's poster, title, genre and year line, release date, overview and cast, with
 * the overview and cast text each placed in a padded viewport panel that clips it. SetSeriesInfo
 * or SetOverview fills the labels, resets the scroll offsets to 3 (the top padding) and calls
 * LayoutNow. LayoutNow sizes the viewports from the control's height, sizes each text label to its
 * wrapped height, and then clamps the offsets. Hovering any hooked control sets both targets to
 * the offset that shows the end of the text and starts a 16 ms timer that eases the labels there.
 * Leaving the control sends them back to 3.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolriRen
{
    /// <summary>
    /// Child controls are placed by absolute coordinates on a root panel, and only the right-hand
    /// column is recomputed when the control is resized.
    /// </summary>
    public sealed class TopLeftInfoPanelControl : UserControl
    {
        private PictureBox _poster = null!;
        private Label _lblTitleUnderPoster = null!;
        private Label _lblMetaUnderPoster = null!;
        private Label _lblOriginalRelease = null!;
        private Panel _overviewViewport = null!;
        private Label _lblOverviewContent = null!;
        private Label _lblCast = null!;
        private Panel _castViewport = null!;
        private Label _lblCastContent = null!;
        /// <summary>
        /// Drives the easing animation and stops itself once neither label moved on a tick.
        /// </summary>
        private System.Windows.Forms.Timer? _scrollTimer;
        /// <summary>
        /// These are the vertical positions of the text labels inside their viewports: 3 matches
        /// the top padding, so the text shows from its start, and negative values scroll it up. The
        /// Current fields hold what is on screen and the Target fields hold where the timer is
        /// easing toward; layout, the hover handlers and the timer all share them.
        /// </summary>
        private int _overviewCurrentY;
        private int _overviewTargetY;
        private int _castCurrentY;
        private int _castTargetY;
        private static readonly Color MetadataSurface = Color.FromArgb(78, 78, 78);
        private static readonly Color MetadataInset = Color.FromArgb(72, 72, 72);

        public TopLeftInfoPanelControl()
        {
            // Custom painting with double buffering avoids flicker, and ResizeRedraw repaints the
            // border whenever the size changes.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw,
                true);

            BackColor = MetadataSurface;
            Dock = DockStyle.Top;
            Height = 260;

            BuildUi();
            BuildScrollTimer();

            // Starts with placeholder text and the default poster, so the panel has content before
            // a title is chosen.
            SetSeriesInfo(
                title: "TALVELIO",
                year: "",
                genres: "–",
                overview: "Choose a title from the list...",
                cast: "",
                originalReleaseDate: "",
                posterPath: GetDefaultPosterPathSafe(),
                backdropPath: null
            );
        }

        private void BuildUi()
        {
            var root = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = MetadataSurface
            };
            Controls.Add(root);
            _poster = new PictureBox
            {
                Width = 120,
                Height = 180,
                SizeMode = PictureBoxSizeMode.Zoom,
                Left = 12,
                Top = 12,
                BackColor = Color.FromArgb(28, 28, 28)
            };
            root.Controls.Add(_poster);

            _lblTitleUnderPoster = new Label
            {
                AutoSize = false,
                Left = _poster.Left,
                Top = _poster.Bottom + 6,
                Width = _poster.Width,
                Height = 18,
                ForeColor = Color.FromArgb(83, 177, 238),
                BackColor = MetadataSurface,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = ""
            };
            root.Controls.Add(_lblTitleUnderPoster);

            _lblMetaUnderPoster = new Label
            {
                AutoSize = false,
                Left = _poster.Left,
                Top = _lblTitleUnderPoster.Bottom + 2,
                Width = _poster.Width,
                Height = 18,
                ForeColor = Color.White,
                BackColor = MetadataSurface,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = ""
            };
            root.Controls.Add(_lblMetaUnderPoster);
            // Thirty pixels tall so it can hold the two lines SetSeriesInfo writes, the heading
            // and the date.
            _lblOriginalRelease = new Label
            {
                AutoSize = false,
                Left = _poster.Left,
                Top = _lblMetaUnderPoster.Bottom + 2,
                Width = _poster.Width,
                Height = 30,
                ForeColor = Color.Gainsboro,
                BackColor = MetadataSurface,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                TextAlign = ContentAlignment.TopLeft,
                Text = ""
            };
            root.Controls.Add(_lblOriginalRelease);
            _overviewViewport = new Panel
            {
                BackColor = MetadataInset,
                Left = _poster.Right + 12,
                Top = 12,
                Padding = new Padding(4, 3, 4, 3)
            };
            root.Controls.Add(_overviewViewport);

            // Starts at the viewport's padding offset (4, 3); its height is later set from its
            // wrapped text and may exceed the viewport, which clips it, and that overflow is what
            // the hover scroll moves through.
            _lblOverviewContent = new Label
            {
                AutoSize = false,
                Left = 4,
                Top = 3,
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = MetadataInset
            };
            _overviewViewport.Controls.Add(_lblOverviewContent);
            _lblCast = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(83, 177, 238),
                BackColor = MetadataSurface,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Text = UiText.T("CAST")
            };
            root.Controls.Add(_lblCast);
            _castViewport = new Panel
            {
                BackColor = MetadataInset,
                Padding = new Padding(4, 3, 4, 3)
            };
            root.Controls.Add(_castViewport);

            _lblCastContent = new Label
            {
                AutoSize = false,
                Left = 4,
                Top = 3,
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = MetadataInset
            };
            _castViewport.Controls.Add(_lblCastContent);

            // Both the viewports and their labels are hooked because moving onto a child raises
            // MouseLeave on the parent; BeginAutoScrollReturnIfMouseLeft ignores such leaves while
            // the cursor is still inside this control.
            HookScrollHover(this);
            HookScrollHover(root);
            HookScrollHover(_overviewViewport);
            HookScrollHover(_lblOverviewContent);
            HookScrollHover(_castViewport);
            HookScrollHover(_lblCastContent);

            // Layout runs on every resize and once now, so the viewports have sizes before any
            // text is set.
            Resize += (_, __) => LayoutNow();
            LayoutNow();
        }

        private void BuildScrollTimer()
        {
            // A 16 ms interval gives roughly 60 ticks a second.
            _scrollTimer = new System.Windows.Forms.Timer
            {
                Interval = 16
            };
            _scrollTimer.Tick += (_, __) =>
            {
                bool changed = false;
                // The non-short-circuit |= makes both labels advance on every tick; the timer
                // stops only when neither moved.
                changed |= AnimateVertical(ref _overviewCurrentY, _overviewTargetY, _lblOverviewContent);
                changed |= AnimateVertical(ref _castCurrentY, _castTargetY, _lblCastContent);

                if (!changed)
                {
                    _scrollTimer!.Stop();
                }
            };
        }

        private void HookScrollHover(Control c)
        {
            c.MouseEnter += (_, __) => BeginAutoScrollDown();
            c.MouseLeave += (_, __) => BeginAutoScrollReturnIfMouseLeft();
        }

        private void BeginAutoScrollDown()
        {
            // Each target is the lowest allowed offset, which brings the bottom of the text to the
            // viewport's bottom padding; text that already fits gets 3 and does not move.
            _overviewTargetY = GetMinY(_overviewViewport, _lblOverviewContent);
            _castTargetY = GetMinY(_castViewport, _lblCastContent);

            _scrollTimer!.Start();
        }

        private void BeginAutoScrollReturnIfMouseLeft()
        {
            // MouseLeave also fires when the cursor moves onto a child, so the return is skipped
            // while the cursor is still within this control's client area; if that check throws,
            // the text scrolls back anyway.
            try
            {
                Point cursor = Cursor.Position;
                Point local = PointToClient(cursor);
                if (ClientRectangle.Contains(local))
                {
                    return;
                }
            }
            catch
            {
            }

            _overviewTargetY = 3;
            _castTargetY = 3;
            _scrollTimer!.Start();
        }

        private bool AnimateVertical(ref int currentY, int targetY, Control content)
        {
            // A missing or disposed label reports no movement, so it cannot keep the timer
            // running.
            if (content == null || content.IsDisposed)
            {
                return false;
            }

            if (currentY == targetY)
            {
                return false;
            }

            int distance = targetY - currentY;
            // Each tick covers an eighth of the remaining distance, at least 1 pixel, which gives
            // an ease-out. From 3 toward -53 the offsets go -4, then -10, and so on, and the last
            // 15 pixels move one per tick. The Min and Max calls keep the offset from
            // overshooting.
            int step = Math.Max(1, Math.Abs(distance) / 8);

            if (distance > 0)
            {
                currentY = Math.Min(currentY + step, targetY);
            }
            else
            {
                currentY = Math.Max(currentY - step, targetY);
            }

            content.Top = currentY;
            return true;
        }

        private static int GetMinY(Control viewport, Control content)
        {
            if (viewport == null || content == null)
            {
                // Without both controls, or when the text fits, the only position is the top
                // padding offset.
                return 3;
            }

            // For example, a viewport 158 high with padding 3+3 shows 152 pixels. A 200-pixel
            // label overflows by 48, so the minimum offset is 3 - 48 = -45. That puts the label's
            // bottom at 155, the inner edge of the bottom padding.
            int visibleHeight = viewport.Height - viewport.Padding.Vertical;
            int overflow = content.Height - visibleHeight;

            if (overflow <= 0)
            {
                return 3;
            }

            return 3 - overflow;
        }

        private void LayoutNow()
        {
            int pad = 12;

            int topY = pad;
            int infoX = _poster.Right + 12;

            // The right column starts 12 pixels right of the poster (x 144) and takes the
            // remaining width less the 12-pixel margin, with a floor of 240 pixels.
            int rightBoxW = Math.Max(240, Width - infoX - pad);

            _overviewViewport.Left = infoX;
            _overviewViewport.Top = topY;
            _overviewViewport.Width = rightBoxW;

            _lblCast.Left = infoX;
            _lblCast.Width = 120;

            _castViewport.Left = infoX;
            _castViewport.Width = rightBoxW;

            int bottomH = 70;
            int gapBetweenBoxes = 8;

            // At the default height of 260 the overview viewport gets 260 - 12 - 12 - 70 - 8 =
            // 158. The cast heading then sits at 178–196, and the cast viewport starts at 200 with
            // 260 - 200 - 12 = 48. The minimums of 90 and 40 apply on shorter controls.
            int requestedTopBoxH = Math.Max(90, (Height - topY - pad - bottomH - gapBetweenBoxes));
            _overviewViewport.Height = requestedTopBoxH;

            _lblCast.Top = _overviewViewport.Bottom + gapBetweenBoxes;
            _lblCast.Height = 18;

            _castViewport.Top = _lblCast.Bottom + 4;
            _castViewport.Height = Math.Max(40, Height - _castViewport.Top - pad);

            // The text sizes and scroll limits depend on the viewport sizes just set, so this has
            // to come after them.
            LayoutTextBlocks();

            _lblTitleUnderPoster.Width = _poster.Width;
            _lblMetaUnderPoster.Width = _poster.Width;
            _lblOriginalRelease.Width = _poster.Width;
        }

        private void LayoutTextBlocks()
        {
            // The wrap width is the viewport's inner width, floored at 10 so the preferred-size
            // query gets a positive width.
            int overviewTextWidth = Math.Max(10, _overviewViewport.Width - _overviewViewport.Padding.Horizontal);
            // The label takes the size of its text wrapped at the viewport width, as tall as the
            // text needs (an AutoSize label with a maximum width keeps one line under Mono).
            _lblOverviewContent.Size = _lblOverviewContent.GetPreferredSize(new Size(overviewTextWidth, 0));
            _lblOverviewContent.Left = 4;
            _lblOverviewContent.Top = _overviewCurrentY;

            int castTextWidth = Math.Max(10, _castViewport.Width - _castViewport.Padding.Horizontal);
            _lblCastContent.Size = _lblCastContent.GetPreferredSize(new Size(castTextWidth, 0));
            _lblCastContent.Left = 4;
            _lblCastContent.Top = _castCurrentY;

            int overviewMinY = GetMinY(_overviewViewport, _lblOverviewContent);
            int castMinY = GetMinY(_castViewport, _lblCastContent);

            // New text or a new size changes how far each label overflows, so the targets and
            // current offsets are clamped into [minY, 3]. For example, -53 becomes -20 when the
            // text now overflows by only 23, and any positive value becomes 3.
            _overviewTargetY = Math.Max(overviewMinY, Math.Min(3, _overviewTargetY));
            _castTargetY = Math.Max(castMinY, Math.Min(3, _castTargetY));

            _overviewCurrentY = Math.Max(overviewMinY, Math.Min(3, _overviewCurrentY));
            _castCurrentY = Math.Max(castMinY, Math.Min(3, _castCurrentY));

            _lblOverviewContent.Top = _overviewCurrentY;
            _lblCastContent.Top = _castCurrentY;
        }

        public void SetOverview(string overview)
        {
            // An empty overview shows the translated "Description unavailable." instead of the
            // dash SetSeriesInfo uses, and the overview scroll returns to the top.
            _lblOverviewContent.Text = string.IsNullOrWhiteSpace(overview) ? UiText.T("Description unavailable.") : overview.Trim();
            _overviewCurrentY = _overviewTargetY = 3;
            LayoutNow();
        }

        public void SetSeriesInfo(
            string title,
            string year,
            string genres,
            string overview,
            string cast,
            string originalReleaseDate,
            string posterPath,
            string backdropPath
        )
        {
            _lblTitleUnderPoster.Text =
                string.IsNullOrWhiteSpace(title) ? "–" : title.Trim();
            string yearPart =
                string.IsNullOrWhiteSpace(year) ? "" : year.Trim();

            string genresPart =
                string.IsNullOrWhiteSpace(genres) ? "" : genres.Trim();

            // The meta line joins whichever parts are present: "Drama" and "2020" give "Drama •
            // 2020", either alone is shown alone, and neither gives "–".
            if (!string.IsNullOrWhiteSpace(genresPart) && !string.IsNullOrWhiteSpace(yearPart))
            {
                _lblMetaUnderPoster.Text = genresPart + " • " + yearPart;
            }
            else if (!string.IsNullOrWhiteSpace(genresPart))
            {
                _lblMetaUnderPoster.Text = genresPart;
            }
            else if (!string.IsNullOrWhiteSpace(yearPart))
            {
                _lblMetaUnderPoster.Text = yearPart;
            }
            else
            {
                _lblMetaUnderPoster.Text = "–";
            }
            if (!string.IsNullOrWhiteSpace(originalReleaseDate))
            {
                _lblOriginalRelease.Text =
                    "Original release:" + Environment.NewLine + originalReleaseDate.Trim();
            }
            else
            {
                _lblOriginalRelease.Text = "";
            }

            _lblOverviewContent.Text = string.IsNullOrWhiteSpace(overview) ? "–" : overview.Trim();
            _lblCastContent.Text = string.IsNullOrWhiteSpace(cast) ? "–" : cast.Trim();

            // The scroll offsets are reset before layout so new text starts at its beginning;
            // LayoutNow then clamps them to the new text.
            _overviewCurrentY = 3;
            _overviewTargetY = 3;
            _castCurrentY = 3;
            _castTargetY = 3;

            LayoutNow();

            SetPosterSafe(posterPath);
            SetBackdropSafe(backdropPath);
        }

        private void SetPosterSafe(string posterPath)
        {
            try
            {
                string path = GetDefaultPosterPathSafe();
                // Falls back to the default placeholder when no poster path is given or the file
                // does not exist.
                if (!string.IsNullOrWhiteSpace(posterPath) && File.Exists(posterPath))
                {
                    path = posterPath;
                }

                // The file is loaded into a temporary bitmap and copied, so the file handle held
                // by a path-built Bitmap is released when the using block ends; the previous image
                // is disposed before it is replaced.
                using (var tmp = new Bitmap(path))
                {
                    _poster.Image?.Dispose();
                    _poster.Image = new Bitmap(tmp);
                }
            }
            catch
            {
                // On any load failure the poster shows no image.
                try { _poster.Image = null; } catch { }
            }
        }

        private void SetBackdropSafe(string backdropPath)
        {
            Invalidate();
        }

        private static string GetDefaultPosterPathSafe()
        {
            try
            {
                // The placeholder is expected in an "elemek" folder under the application's base
                // directory; if the path cannot be built, an empty string is returned.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elemek", "placeholder.jpg");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stops the timer before disposing it and disposes the poster bitmap created by
        /// SetPosterSafe; each step swallows its own exception so the later steps still run.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _scrollTimer?.Stop(); } catch { }
                try { _scrollTimer?.Dispose(); } catch { }
                try { _poster.Image?.Dispose(); } catch { }
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Fills the background and draws a 1-pixel border at Width-1 and Height-1 so its right
            // and bottom edges fall inside the client area, then lets the base paint run.
            using (var bgBrush = new SolidBrush(MetadataSurface))
            {
                e.Graphics.FillRectangle(bgBrush, ClientRectangle);

                using (var borderPen = new Pen(Color.FromArgb(96, 96, 96), 1f))
                {
                    if (Width > 1 && Height > 1)
                    {
                        e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
                    }

                    base.OnPaint(e);
                }
            }
        }
    }
}
