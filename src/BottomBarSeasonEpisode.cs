using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SolriRen
{
    /// <summary>
    /// Renders and interacts with Season/Episode lists in the bottom bar.
    /// - No bottom bar boxes.
    /// - Shows up to 10 season circles and 10 episode circles.
    /// - Left/Right arrows scroll (while hovered) when there are more than 10.
    ///
    /// Layout:
    /// - "{SERIES TITLE}   SEASON" label, season circles, "EPISODE" label, episode circles,
    ///   all on one row starting at the provided start X.
    /// - The series title is truncated with an ellipsis when the row would overflow the width.
    ///
    /// Visual:
    /// - Selected circles: thicker outline (3px) + white number
    /// - Played: white outline, Downloaded: blue outline, otherwise dark grey outline
    /// - Progress (progress > 0): 2px lime ring arc around the circle
    ///
    /// State and progress are read from BottomBarStateCalculator.
    /// </summary>
    public sealed class BottomBarSeasonEpisode
    {
        // Rectangles for arrow hit testing (client coordinates)
        private Rectangle _seasonLeftArrowRect = Rectangle.Empty;
        private Rectangle _seasonRightArrowRect = Rectangle.Empty;
        private Rectangle _episodeLeftArrowRect = Rectangle.Empty;
        private Rectangle _episodeRightArrowRect = Rectangle.Empty;

        private readonly BottomBarStateCalculator _state;

        private SeriesStructure _ctx;
        private string _seriesTitle = "N/A";

        // Series = has seasons, Movies = flat list (no season/episode lists)
        private bool _movieMode = false;

        private int _selectedSeason = 1;
        private int _selectedEpisode = 1;

        // Seasons list as loaded (ordered)
        private List<int> _seasons = new List<int>();

        private int _episodeCountForSeason = 0;

        // Offsets (window start index)
        private int _seasonOffset = 0;
        private int _episodeOffset = 0;

        // Rectangles for hit testing
        private readonly List<(Rectangle Rect, int SeasonNum)> _seasonRects = new();
        private readonly List<(Rectangle Rect, int EpisodeNum)> _episodeRects = new();

        // Timers for hovering arrows (scroll)
        private readonly Timer _seasonScrollTimer = new Timer { Interval = 35 }; // smooth
        private readonly Timer _episodeScrollTimer = new Timer { Interval = 35 };

        // Direction: -1 = left, 1 = right, 0 = none
        private int _seasonDir = 0;
        private int _episodeDir = 0;

        // Arrow and label colors: light blue / blue
        private readonly Color _accentBlue = Color.FromArgb(210, 105, 185, 242); // RGB 105,185,242
        private readonly Color _labelBlue = Color.FromArgb(150, 120, 180, 240);

        private int _width;
        private int _height;

        // Row start X provided by the host (bottom bar client coords); 0 = fallback.
        private int _startXFromPlayback;

        // Layout (relative to bottom bar)
        private const int LEFT_PAD = 520; // fallback when the row start isn't provided
        private const int TOP_ROW_Y = 56;

        private const int MAX_VISIBLE_ITEMS = 10; // max circles visible per group

        // Event: user clicked a valid episode circle and it has a mapped file path.
        public event Action<string> EpisodePathClicked;

        public BottomBarSeasonEpisode(BottomBarStateCalculator state)
        {
            _state = state;

            _seasonScrollTimer.Tick += (_, __) =>
            {
                if (_seasonDir < 0) StepSeasonLeft();
                else if (_seasonDir > 0) StepSeasonRight();
            };

            _episodeScrollTimer.Tick += (_, __) =>
            {
                if (_episodeDir < 0) StepEpisodeLeft();
                else if (_episodeDir > 0) StepEpisodeRight();
            };
        }

        // Backwards compatible entrypoint. Width-dependent UI adjusts to the available row width.
        public void RecalcLayout(int width, int height) => RecalcLayout(width, height, startXFromPlayback: 0);

        /// <summary>
        /// Provides the row start X (bottom bar client coords).
        /// startXFromPlayback &lt;= 0 -> fallback LEFT_PAD layout.
        /// </summary>
        public void RecalcLayout(int width, int height, int startXFromPlayback)
        {
            _width = width;
            _height = height;
            _startXFromPlayback = Math.Max(0, startXFromPlayback);
        }

        public void SetContext(SeriesStructure structure, int currentSeason, int currentEpisode)
        {
            _ctx = structure;
            _seriesTitle = structure?.SeriesTitle ?? "N/A";
            _movieMode = structure?.IsMovie == true;

            // Movie mode clears every list, selection and offset. Draw then shows only the title,
            // and arrow and circle hit tests find nothing.
            if (_movieMode)
            {
                _seasons = new List<int>();
                _selectedSeason = 0;
                _selectedEpisode = 0;
                _episodeCountForSeason = 0;
                _seasonOffset = 0;
                _episodeOffset = 0;
                return;
            }

            // An explicit Seasons list wins over the EpisodesBySeason keys. Both are sorted
            // ascending, so circle order never depends on input order.
            _seasons =
                (structure?.Seasons?.Count > 0
                    ? structure.Seasons.OrderBy(s => s).ToList()
                    : structure?.EpisodesBySeason?.Keys.OrderBy(s => s).ToList())
                ?? new List<int>();

            // Even an empty structure gets a single season 1, so the season group always has at
            // least one circle outside movie mode.
            if (_seasons.Count == 0) _seasons = new List<int> { 1 };

            _selectedSeason = Math.Max(1, currentSeason);
            // A requested season that is not in the list falls back to the lowest loaded season,
            // so the selection always names a drawn circle.
            if (!_seasons.Contains(_selectedSeason)) _selectedSeason = _seasons.First();

            _selectedEpisode = Math.Max(1, currentEpisode);

            _episodeCountForSeason = _state.GetEpisodeCountForSeason(structure, _selectedSeason);

            _seasonOffset = ClampOffsetToShowSelected(_seasons.Count, _seasons.IndexOf(_selectedSeason), MAX_VISIBLE_ITEMS);
            // Episode numbers are 1-based, so the selected episode maps to index selectedEpisode -
            // 1. It is not checked against the count here; ClampOffsetToShowSelected clamps the
            // index instead.
            _episodeOffset = ClampOffsetToShowSelected(_episodeCountForSeason, _selectedEpisode - 1, MAX_VISIBLE_ITEMS);
        }

        public bool HandleMouseMove(Point clientPt)
        {
            // Before RecalcLayout supplies a size, hover is ignored and no scroll timer can start.
            if (_width <= 0 || _height <= 0) return false;

            bool sLeft = _seasonLeftArrowRect.Contains(clientPt);
            bool sRight = _seasonRightArrowRect.Contains(clientPt);
            bool eLeft = _episodeLeftArrowRect.Contains(clientPt);
            bool eRight = _episodeRightArrowRect.Contains(clientPt);

            int newSeasonDir = sLeft ? -1 : (sRight ? 1 : 0);
            int newEpisodeDir = eLeft ? -1 : (eRight ? 1 : 0);

            bool changed = false;

            // The timer is touched only when the hover direction changes, so mouse moves inside
            // the same arrow do not restart the 35 ms tick.
            if (newSeasonDir != _seasonDir)
            {
                _seasonDir = newSeasonDir;
                if (_seasonDir == 0)
                    _seasonScrollTimer.Stop();
                else
                {
                    // Stop before Start restarts the interval from zero when the pointer jumps
                    // straight from one arrow to the opposite one.
                    _seasonScrollTimer.Stop();
                    _seasonScrollTimer.Start();
                }
                changed = true;
            }

            if (newEpisodeDir != _episodeDir)
            {
                _episodeDir = newEpisodeDir;
                if (_episodeDir == 0)
                    _episodeScrollTimer.Stop();
                else
                {
                    _episodeScrollTimer.Stop();
                    _episodeScrollTimer.Start();
                }
                changed = true;
            }

            // True only when a hover direction changed, so the host can decide whether to repaint.
            // Offsets stepped by the timers are not reported here.
            return changed;
        }

        public bool HandleMouseDown(Point clientPt)
        {
            // Season circles are tested first. Circles never overlap, so at most one list can
            // match a point.
            foreach (var (rect, seasonNum) in _seasonRects)
            {
                if (!rect.Contains(clientPt)) continue;
                SelectSeason(seasonNum);
                return true;
            }

            foreach (var (rect, episodeNum) in _episodeRects)
            {
                if (!rect.Contains(clientPt)) continue;
                SelectEpisode(episodeNum);
                return true;
            }

            return false;
        }

        public void Draw(Graphics g)
        {
            // Hit rectangles are rebuilt on every Draw, so clicks always match the last painted
            // frame. Before the first Draw, clicks do nothing.
            _seasonRects.Clear();
            _episodeRects.Clear();

            using var fLabel = new Font("Segoe UI", 14f, FontStyle.Regular);

            // Start of the row: provided start X, or the fallback LEFT_PAD.
            int startX = _startXFromPlayback;
            if (startX <= 0) startX = LEFT_PAD;

            const int rowY = TOP_ROW_Y;

            // ---------------- MOVIES mode -------------------------------------
            // No season/episode lists: just show the title label.
            if (_movieMode)
            {
                var upperM = (_seriesTitle ?? "N/A").ToUpperInvariant();
                TextRenderer.DrawText(
                    g,
                    upperM,
                    fLabel,
                    new Point(startX, rowY - 12),
                    _labelBlue,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                );
                return;
            }

            // Render positions
            const int CIRCLE_D = 30;
            const int GAP = 7;
            const int STEP = CIRCLE_D + GAP;

            const int ARROW_W = 14;
            const int ARROW_H = 12;

            int seasonCount = _seasons.Count;
            int episodeCount = Math.Max(0, _episodeCountForSeason);

            int seasonVisible = Math.Min(MAX_VISIBLE_ITEMS, Math.Max(0, seasonCount));
            int episodeVisible = Math.Min(MAX_VISIBLE_ITEMS, Math.Max(0, episodeCount));

            // Visible width is one step per circle minus the trailing gap. For example, 10 circles
            // give 10 * 37 - 7 = 363 px.
            int seasonCirclesW = seasonVisible > 0 ? (seasonVisible * STEP - GAP) : 0;
            int episodeCirclesW = episodeVisible > 0 ? (episodeVisible * STEP - GAP) : 0;

            // Arrows are only shown when there is more to scroll to:
            bool seasonHasMoreLeft = _seasonOffset > 0;
            // The right arrow appears only while circles remain past the window. For 14 episodes
            // at offset 4, 4 + 10 = 14, so no right arrow is drawn.
            bool seasonHasMoreRight = (_seasonOffset + seasonVisible) < seasonCount;

            bool episodeHasMoreLeft = _episodeOffset > 0;
            bool episodeHasMoreRight = (_episodeOffset + episodeVisible) < episodeCount;

            int seasonArrowsW = (seasonHasMoreLeft ? ARROW_W : 0) + (seasonHasMoreRight ? ARROW_W : 0);
            int episodeArrowsW = (episodeHasMoreLeft ? ARROW_W : 0) + (episodeHasMoreRight ? ARROW_W : 0);

            // ---------------- DRAW THE ROW ----------------
            var upper = (_seriesTitle ?? "N/A").ToUpperInvariant();

            // Label bits (the series part may be compacted when the full label would overflow the window width).
            const string seasonLabel = "SEASON";
            const string episodeLabel = "EPISODE";
            var fullLabel = upper + "   " + seasonLabel;
            var sz = TextRenderer.MeasureText(fullLabel, fLabel);
            var seriesAndSeasonLabelW = sz.Width;
            sz = TextRenderer.MeasureText(episodeLabel, fLabel);
            var episodeLabelW = sz.Width;

            // Width the row would naturally require with the current label widths.
            int fullRowWidth = seriesAndSeasonLabelW + 12 + seasonArrowsW + seasonCirclesW + 24 + episodeLabelW + 12 + episodeArrowsW + episodeCirclesW;

            // Usable horizontal space to the right of the row start (small right margin).
            int rowSpace = Math.Max(0, _width - startX - 20);

            // If the full label would overflow, compact it:
            // truncates the title with an ellipsis, but keeps the "SEASON" label intact.
            if (fullRowWidth > rowSpace && rowSpace > 0)
            {
                int reservedEpisodePortion = 12 + seasonArrowsW + seasonCirclesW + 24 + episodeLabelW + 12 + episodeArrowsW + episodeCirclesW;
                // The title-plus-SEASON part is never squeezed below 120 px, so on very narrow
                // bars the circles can run past the right margin.
                int maxSeriesSeasonWidth = Math.Max(120, rowSpace - reservedEpisodePortion); // keep a usable minimum
                fullLabel = BuildSeriesSeasonTextToFit(upper, fLabel, maxSeriesSeasonWidth, seasonLabel);
                sz = TextRenderer.MeasureText(fullLabel, fLabel);
                seriesAndSeasonLabelW = sz.Width;
            }

            int x = startX;
            TextRenderer.DrawText(
                g,
                fullLabel,
                fLabel,
                new Point(x, rowY - 12),
                _labelBlue,
                TextFormatFlags.NoPadding
            );
            // The x advance uses the measured label width (possibly truncated) so the circles
            // start right after the text actually drawn.
            x += seriesAndSeasonLabelW + 12;

            // Season seek arrowLeft
            _seasonLeftArrowRect = Rectangle.Empty;
            if (seasonHasMoreLeft)
            {
                _seasonLeftArrowRect = new Rectangle(x, rowY - (ARROW_H / 2), ARROW_W, ARROW_H);
                DrawTriangle(g, _seasonLeftArrowRect, left: true);
                x += ARROW_W;
            }

            // Season circles.
            int seasonCirclesX = x;
            for (int i = 0; i < seasonVisible; i++)
            {
                int fullIdx = _seasonOffset + i;
                if (fullIdx < 0 || fullIdx >= seasonCount) continue;

                int seasonNum = _seasons[fullIdx];
                var rect = new Rectangle(seasonCirclesX + (i * STEP), rowY - (CIRCLE_D / 2), CIRCLE_D, CIRCLE_D);

                // State for this season
                int tcStatus;
                float tcProgress;
                if (_ctx != null)
                {
                    var tc = _state.ComputeSeasonState(_ctx, seasonNum);
                    tcStatus = tc.Status;
                    tcProgress = tc.ProgressPct;
                }
                else
                {
                    tcStatus = 0;
                    tcProgress = 0f;
                }

                bool isSelected = (seasonNum == _selectedSeason);
                DrawStateCircle_TitleCardColors(g, rect, seasonNum.ToString(), tcStatus, tcProgress, isSelected);
                _seasonRects.Add((rect, seasonNum));
            }

            // This uses the computed group width, not the loop position, so a skipped index cannot
            // shift the later items.
            x = seasonCirclesX + seasonCirclesW;

            // Season seek arrowRight
            _seasonRightArrowRect = Rectangle.Empty;
            if (seasonHasMoreRight)
            {
                _seasonRightArrowRect = new Rectangle(x, rowY - (ARROW_H / 2), ARROW_W, ARROW_H);
                DrawTriangle(g, _seasonRightArrowRect, left: false);
                x += ARROW_W;
            }

            // "Episode" label to the right of season circles (24px spacing).
            x += 24;
            TextRenderer.DrawText(
                g,
                episodeLabel,
                fLabel,
                new Point(x, rowY - 12),
                _labelBlue,
                TextFormatFlags.NoPadding
            );
            x += episodeLabelW + 12;

            // Episode seek arrowLeft
            _episodeLeftArrowRect = Rectangle.Empty;
            if (episodeHasMoreLeft)
            {
                _episodeLeftArrowRect = new Rectangle(x, rowY - (ARROW_H / 2), ARROW_W, ARROW_H);
                DrawTriangle(g, _episodeLeftArrowRect, left: true);
                x += ARROW_W;
            }

            // Episode circles
            int episodeCirclesX = x;
            for (int i = 0; i < episodeVisible; i++)
            {
                int globalIdx = _episodeOffset + i; // 0-based
                int epNo = globalIdx + 1;
                // Episode circles are numbered 1..count from the offset. They assume episodes are
                // contiguous and do not look up actual episode numbers.
                if (epNo <= 0 || epNo > episodeCount) continue;

                var rect = new Rectangle(episodeCirclesX + (i * STEP), rowY - (CIRCLE_D / 2), CIRCLE_D, CIRCLE_D);

                // State for this episode of the selected season
                int tcStatus;
                float tcProgress;
                if (_ctx != null)
                {
                    var tc = _state.ComputeEpisodeState(_ctx, _selectedSeason, epNo);
                    tcStatus = tc.Status;
                    tcProgress = tc.ProgressPct;
                }
                else
                {
                    tcStatus = 0;
                    tcProgress = 0f;
                }

                bool isSelected = (epNo == _selectedEpisode);
                DrawStateCircle_TitleCardColors(g, rect, epNo.ToString(), tcStatus, tcProgress, isSelected);
                _episodeRects.Add((rect, epNo));
            }

            x = episodeCirclesX + episodeCirclesW;

            // Episode seek arrowRight
            _episodeRightArrowRect = Rectangle.Empty;
            if (episodeHasMoreRight)
            {
                _episodeRightArrowRect = new Rectangle(x, rowY - (ARROW_H / 2), ARROW_W, ARROW_H);
                DrawTriangle(g, _episodeRightArrowRect, left: false);
                x += ARROW_W;
            }
        }

        // ── season/episode series label: width-fit via truncation ─────────────────
        // Builds "{title}   SEASON" and compacts it (truncation with a trailing
        // ellipsis) so the whole measured width fits [maxWidth]. The "SEASON" part
        // stays intact, only the series title is compacted.
        private string BuildSeriesSeasonTextToFit(string titleUpper, Font fLabel, int maxWidth, string seasonLabelUpper)
        {
            string suffix = "   " + seasonLabelUpper;
            // With no room left, only the "   SEASON" suffix is returned and the title is dropped
            // entirely.
            if (maxWidth <= 0) return suffix;

            string full = titleUpper + suffix;
            if (TextRenderer.MeasureText(full, fLabel).Width <= maxWidth) return full;

            const string ELLIPSIS = "…";
            string baseTitle = (titleUpper ?? "").Trim();
            if (baseTitle.Length == 0) return suffix;

            // Binary search the max number of title characters that fits.
            int lo = 1;
            int hi = baseTitle.Length;
            int best = 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                string candidate = baseTitle.Substring(0, mid) + ELLIPSIS + suffix;
                if (TextRenderer.MeasureText(candidate, fLabel).Width <= maxWidth)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else hi = mid - 1;
            }

            return baseTitle.Substring(0, best) + ELLIPSIS + suffix;
        }

        private void SelectSeason(int seasonNum)
        {
            if (_ctx == null) return;
            if (!_seasons.Contains(seasonNum)) return;

            _selectedSeason = seasonNum;

            _episodeCountForSeason = _state.GetEpisodeCountForSeason(_ctx, _selectedSeason);
            // Keeps the selected episode within the new season's count. A season with zero
            // episodes still leaves episode 1 selected.
            if (_selectedEpisode > _episodeCountForSeason)
                _selectedEpisode = Math.Max(1, _episodeCountForSeason);

            _episodeOffset = ClampOffsetToShowSelected(_episodeCountForSeason, _selectedEpisode - 1, MAX_VISIBLE_ITEMS);
        }

        private void SelectEpisode(int episodeNum)
        {
            if (_ctx == null) return;
            if (episodeNum <= 0) return;

            _selectedEpisode = episodeNum;

            // Map episode selection -> file path; ignore clicks without a file.
            var path = _state.TryGetEpisodePath(_ctx, _selectedSeason, _selectedEpisode);
            // Selection changes even when no playable file exists, so the circle shows as selected
            // without anything starting to play.
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!File.Exists(path)) return;

            // Notify the form to play the selected episode via the existing player pipeline.
            try { EpisodePathClicked?.Invoke(path); } catch { }
        }

        // ---------------- Seek (smooth arrows) ----------------

        private void StepSeasonLeft()
        {
            // With ten or fewer items the window never moves, so a stale offset cannot scroll.
            if (_seasons.Count <= MAX_VISIBLE_ITEMS)
                return;
            if (_seasonOffset <= 0)
                return;

            _seasonOffset = Math.Max(0, _seasonOffset - 1);
        }

        private void StepSeasonRight()
        {
            if (_seasons.Count <= MAX_VISIBLE_ITEMS)
                return;

            // The highest start index keeps a full window. For example, 23 episodes give max 13,
            // showing episodes 14..23.
            int max = Math.Max(0, _seasons.Count - MAX_VISIBLE_ITEMS);
            if (_seasonOffset >= max)
                return;

            _seasonOffset = Math.Min(max, _seasonOffset + 1);
        }

        private void StepEpisodeLeft()
        {
            if (_episodeCountForSeason <= MAX_VISIBLE_ITEMS)
                return;
            if (_episodeOffset <= 0)
                return;

            _episodeOffset = Math.Max(0, _episodeOffset - 1);
        }

        private void StepEpisodeRight()
        {
            if (_episodeCountForSeason <= MAX_VISIBLE_ITEMS)
                return;

            int max = Math.Max(0, _episodeCountForSeason - MAX_VISIBLE_ITEMS);
            if (_episodeOffset >= max)
                return;

            _episodeOffset = Math.Min(max, _episodeOffset + 1);
        }

        /// <summary>
        /// Centers the selected item in the window and then clamps it to the valid range. For
        /// example, with 30 items, window 10 and index 3, desired is -2, which becomes 0. With
        /// index 28, desired is 23, which becomes the maximum of 20.
        /// </summary>
        private int ClampOffsetToShowSelected(int totalCount, int selectedIndex, int window)
        {
            if (totalCount <= window) return 0;

            selectedIndex = Math.Clamp(selectedIndex, 0, totalCount - 1);

            int maxStart = Math.Max(0, totalCount - window);

            int desired = selectedIndex - (window / 2);
            return Math.Clamp(desired, 0, maxStart);
        }

        // Triangles (faded light-blue)
        private void DrawTriangle(Graphics g, Rectangle r, bool left)
        {
            Point p1, p2, p3;
            if (left)
            {
                p1 = new Point(r.Right, r.Top);
                p2 = new Point(r.Left, r.Top + r.Height / 2);
                p3 = new Point(r.Right, r.Bottom);
            }
            else
            {
                p1 = new Point(r.Left, r.Top);
                p2 = new Point(r.Right, r.Top + r.Height / 2);
                p3 = new Point(r.Left, r.Bottom);
            }

            // _accentBlue already carries alpha 210. FromArgb replaces that alpha with 210, so the
            // alpha values do not stack.
            using var b = new SolidBrush(Color.FromArgb(210, _accentBlue));
            g.FillPolygon(b, new[] { p1, p2, p3 });
        }

        // -------------------------
        // DRAW HELPERS
        // -------------------------

        /// <summary>
        /// State circle:
        /// - Played => white outline, Downloaded => blue outline, otherwise dark grey outline.
        /// - Selected => thicker border (3px) instead of 2px.
        /// - Progress => lime ring arc (2px).
        /// Text is always white.
        /// </summary>
        private void DrawStateCircle_TitleCardColors(Graphics g, Rectangle r, string text, int status, float progress, bool selected)
        {
            // Outline color by state
            Color outlineColor =
                status == 2 ? Color.White :                                    // Played
                status == 1 ? Color.FromArgb(83, 177, 238) :                   // Downloaded
                              Color.FromArgb(80, 80, 80);                      // None / neutral
            // Selected => thicker outline, else 2
            int thickness = selected ? 3 : 2;

            using (var pen = new Pen(outlineColor, thickness))
                g.DrawEllipse(pen, r);

            // Progress ring for ANY partially-watched, any status
            if (progress > 0.001f)
            {
                // A NaN progress fails the > 0.001 check above, so the NaN and infinity guard here
                // only catches positive infinity.
                float sweep = progress;
                if (float.IsNaN(sweep) || float.IsInfinity(sweep)) sweep = 0f;
                sweep = Math.Clamp(sweep, 0f, 1f);

                float sweepDeg = 360f * sweep;
                // The 0.1 degree floor keeps any tiny positive progress visible as a round-capped
                // dot.
                if (sweepDeg < 0.1f) sweepDeg = 0.1f;

                using (var prog = new Pen(Color.Lime, 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    // Start at 12 o'clock, draw clockwise
                    g.DrawArc(prog, r, -90f, sweepDeg);
                }
            }

            // White text regardless of state
            var fText = new Font("Segoe UI", 10f, FontStyle.Regular);
            try
            {
                TextRenderer.DrawText(
                    g,
                    text,
                    fText,
                    r,
                    Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
                );
            }
            finally { fText.Dispose(); }
        }

    }
}
