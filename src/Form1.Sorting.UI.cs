/*
 * Builds the two owner-drawn sort buttons (ABC and LATEST) on the top-right header panel, reorders
 * the title cards in the card container when one is clicked, and sizes and centers the header
 * title on the left. BuildSortButtons creates the buttons and wires their clicks to SortByAbc and
 * SortByLatest, their hover flags, their Paint handlers and their placement on resize. The sort
 * methods set the shared flags _abcSorted, _abcSortedAsc, _latestSorted and _latestNewestFirst,
 * and the paint methods read those flags to pick which arrow is drawn white. Each sort clears the
 * other button's flag, so at most one button shows a lit arrow.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolriRen
{
    public partial class Form1
    {
        // ==================================================================
        //  SORTING BUTTONS - ABC and LATEST with arrows
        // ==================================================================

        private void BuildSortButtons()
        {
            // ABC button - text + arrows
            btnABC = new Button
            {
                Text = "",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Light", 15F, FontStyle.Regular)
            };
            // No border and transparent hover and pressed colors stop the flat style from drawing
            // its own feedback, so the Paint handler alone shows hover and sort state.
            btnABC.FlatAppearance.BorderSize = 0;
            btnABC.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnABC.FlatAppearance.MouseDownBackColor = Color.Transparent;
            topRightDark.Controls.Add(btnABC);

            // Calculate size accounting for text + arrows
            var abcTextSize = TextRenderer.MeasureText("ABC", btnABC.Font);
            // The width leaves room for the text, both arrows and their gaps: a 40 px text gives
            // 40 + 16 + 8 = 64, and the paint code ends the second arrow at textWidth + 24,
            // exactly the right edge.
            int arrowWidth = 8; // length of each arrow
            int abcWidth = abcTextSize.Width + (arrowWidth * 2) + 8; // text + 2 arrows + padding
            btnABC.Size = new Size(abcWidth, abcTextSize.Height);

            // LATEST button - text + arrows
            btnLatest = new Button
            {
                Text = "",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Light", 15F, FontStyle.Regular)
            };
            btnLatest.FlatAppearance.BorderSize = 0;
            btnLatest.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnLatest.FlatAppearance.MouseDownBackColor = Color.Transparent;
            topRightDark.Controls.Add(btnLatest);

            // The label is measured through UiText.T, the same translated text PaintLatestButton
            // draws, so the button width follows the displayed language.
            var latestTextSize = TextRenderer.MeasureText(UiText.T("LATEST"), btnLatest.Font);
            int latestWidth = latestTextSize.Width + (arrowWidth * 2) + 8; // text + 2 arrows + padding
            btnLatest.Size = new Size(latestWidth, latestTextSize.Height);

            // Events
            btnABC.Click += (s, e) => SortByAbc();
            btnLatest.Click += (s, e) => SortByLatest();

            // The hover flags only change the text color in the paint methods; Invalidate is
            // needed because nothing else triggers a repaint.
            btnABC.MouseEnter += (s, e) => { _abcHover = true; btnABC.Invalidate(); };
            btnABC.MouseLeave += (s, e) => { _abcHover = false; btnABC.Invalidate(); };

            btnLatest.MouseEnter += (s, e) => { _latestHover = true; btnLatest.Invalidate(); };
            btnLatest.MouseLeave += (s, e) => { _latestHover = false; btnLatest.Invalidate(); };

            btnABC.Paint += (s, e) => PaintAbcButton(e.Graphics);
            btnLatest.Paint += (s, e) => PaintLatestButton(e.Graphics);

            // Placement runs on both Resize and HandleCreated; the Position methods return early
            // while the panel still has no size.
            topRightDark.Resize += (s, e) => { PositionAbcButton(); PositionLatestButton(); };
            topRightDark.HandleCreated += (s, e) => { PositionAbcButton(); PositionLatestButton(); };
        }

        private void SortByAbc()
        {
            // Without a container the sort flags stay untouched, so the arrows keep showing the
            // previous state.
            if (cardContainer == null) return;

            // Toggle ascending/descending
            _abcSortedAsc = !_abcSortedAsc;

            // Each click reverses the direction, even when the previous sort was LATEST, whereas
            // SortByLatest always restarts at newest first.
            _abcSorted = true;
            _latestSorted = false;

            // ===== SORT VISUAL CARDS =====
            var cards = cardContainer.Controls.OfType<TitleCard>().ToList();
            // OrderBy is stable, so titles that compare equal under the case-insensitive comparer
            // keep their current relative order.
            cards = _abcSortedAsc
                ? cards.OrderBy(tc => tc.SeriesTitle, System.StringComparer.InvariantCultureIgnoreCase).ToList()
                : cards.OrderByDescending(tc => tc.SeriesTitle, System.StringComparer.InvariantCultureIgnoreCase).ToList();

            // Layout and redraw are held off so the per-card SetChildIndex calls do not relayout
            // or repaint one by one; the finally block restores both even if reordering throws.
            cardContainer.SuspendLayout();
            SetRedraw(cardContainer, false);
            try
            {
                // Top-docked cards stack from the last child index upwards: walking the sorted list
                // forwards and moving each card to index 0 leaves cards[0] last, on top.
                for (int i = 0; i < cards.Count; i++)
                    cardContainer.Controls.SetChildIndex(cards[i], 0);

                // Row striping follows the new order over the visible cards, as in SortByLatest.
                int visibleIndex = 0;
                // Hidden cards are skipped and keep their previous striping; unlike SortByLatest,
                // the scroll position is left where it was.
                foreach (var card in cards.Where(card => card.Visible))
                    card.IsAlternateRow = visibleIndex++ % 2 == 1;
            }
            finally
            {
                SetRedraw(cardContainer, true);
                cardContainer.ResumeLayout(performLayout: true);
                cardContainer.Invalidate(invalidateChildren: true);
            }

            // Both buttons repaint because a sort changes the arrow state of each.
            btnABC.Invalidate();
            btnLatest.Invalidate();
        }

        private void SortByLatest()
        {
            if (cardContainer == null) return;

            // The first click after an ABC sort, or the first click ever, gives newest first; only
            // repeated LATEST clicks flip the direction.
            if (_latestSorted)
                _latestNewestFirst = !_latestNewestFirst;
            else
                _latestNewestFirst = true;

            _latestSorted = true;
            _abcSorted = false;

            System.Collections.Generic.IReadOnlyDictionary<string, DateTimeOffset> latestPlayedByMedia;
            try
            {
                // If the watch history cannot be read, an empty map is used, so the sort still
                // runs and titles decide the order among cards that get equal values.
                latestPlayedByMedia = WatchHistoryRepository.ReadLatestPlayedMedia();
            }
            catch
            {
                latestPlayedByMedia = new System.Collections.Generic.Dictionary<string, DateTimeOffset>(System.StringComparer.InvariantCultureIgnoreCase);
            }

            var cards = cardContainer.Controls.OfType<TitleCard>().ToList();
            // The title tie-break is ascending in both directions, so cards with the same
            // last-played value read A to Z whether newest or oldest comes first.
            cards = _latestNewestFirst
                ? cards.OrderByDescending(card => LibraryLatestPolicy.GetLatestPlayedForMedia(latestPlayedByMedia, card.Structure.MediaType, card.Structure.SeriesId))
                    .ThenBy(card => card.SeriesTitle, System.StringComparer.InvariantCultureIgnoreCase)
                    .ToList()
                : cards.OrderBy(card => LibraryLatestPolicy.GetLatestPlayedForMedia(latestPlayedByMedia, card.Structure.MediaType, card.Structure.SeriesId))
                    .ThenBy(card => card.SeriesTitle, System.StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

            cardContainer.SuspendLayout();
            SetRedraw(cardContainer, false);
            try
            {
                // Moving each card to index 0 in sorted order leaves the first sorted card at
                // index 0, as in SortByAbc.
                for (int i = 0; i < cards.Count; i++)
                    cardContainer.Controls.SetChildIndex(cards[i], 0);

                int visibleIndex = 0;
                foreach (var card in cards)
                {
                    if (!card.Visible)
                        continue;

                    // Striping counts only visible cards: visible A, hidden B, visible C gives A
                    // plain and C alternate.
                    card.IsAlternateRow = (visibleIndex % 2) == 1;
                    card.Invalidate();
                    visibleIndex++;
                }

                // Scrolls back to the top so the first card of the new order is in view.
                cardContainer.AutoScrollPosition = Point.Empty;
            }
            finally
            {
                SetRedraw(cardContainer, true);
                cardContainer.ResumeLayout(performLayout: true);
                cardContainer.Invalidate(invalidateChildren: true);
            }

            btnLatest.Invalidate();
            btnABC.Invalidate();
        }

        private void PaintAbcButton(Graphics g)
        {
            string text = "ABC";
            Color colorNormal = Color.FromArgb(200, 200, 200);
            Color colorHover = Color.FromArgb(83, 177, 238);
            Color textColor = _abcHover ? colorHover : colorNormal;

            // Draw the text
            TextRenderer.DrawText(g, text, btnABC.Font, new Point(0, 0), textColor,
                TextFormatFlags.NoPadding);

            var textSize = TextRenderer.MeasureText(text, btnABC.Font);
            int textWidth = textSize.Width;
            int centerY = btnABC.Height / 2;

            // Both arrows start light blue; while the ABC sort is active, only the arrow for the
            // current direction turns white.
            Color topArrowColor = Color.FromArgb(83, 177, 238);  // light blue
            Color bottomArrowColor = Color.FromArgb(83, 177, 238);  // light blue

            // If sorted, light up active arrow in white
            if (_abcSorted)
            {
                if (_abcSortedAsc)
                {
                    // Ascending active: illuminate top arrow
                    topArrowColor = Color.White;
                    bottomArrowColor = Color.FromArgb(83, 177, 238);
                }
                else
                {
                    // Descending active: illuminate bottom arrow
                    topArrowColor = Color.FromArgb(83, 177, 238);
                    bottomArrowColor = Color.White;
                }
            }

            // UP arrow - white when ascending is active, light blue otherwise
            int arrow1X = textWidth + 4;
            // The up triangle is 8 px wide with its base 4 px below center and its apex 4 px
            // above: a 28 px tall button gives centerY 14, base at y 18, apex at y 10.
            Point[] arrowUp = new Point[]
            {
                new Point(arrow1X, centerY + 4),
                new Point(arrow1X + 8, centerY + 4),
                new Point(arrow1X + 4, centerY - 4)
            };
            using (var brush1 = new SolidBrush(topArrowColor))
            {
                g.FillPolygon(brush1, arrowUp);
            }

            // DOWN arrow - white when descending is active, light blue otherwise
            int arrow2X = arrow1X + 8 + 4;
            // The down arrow starts 4 px after the up arrow's 8 px width and mirrors it, with the
            // base above center and the tip below.
            Point[] arrowDown = new Point[]
            {
                new Point(arrow2X, centerY - 4),
                new Point(arrow2X + 8, centerY - 4),
                new Point(arrow2X + 4, centerY + 4)
            };
            using (var brush2 = new SolidBrush(bottomArrowColor))
            {
                g.FillPolygon(brush2, arrowDown);
            }
        }

        private void PaintLatestButton(Graphics g)
        {
            string text = UiText.T("LATEST");
            Color colorNormal = Color.FromArgb(200, 200, 200);
            Color colorHover = Color.FromArgb(83, 177, 238);
            Color textColor = _latestHover ? colorHover : colorNormal;

            // Draw the text
            TextRenderer.DrawText(g, text, btnLatest.Font, new Point(0, 0), textColor,
                TextFormatFlags.NoPadding);

            var textSize = TextRenderer.MeasureText(text, btnLatest.Font);
            int textWidth = textSize.Width;
            int centerY = btnLatest.Height / 2;

            Color topArrowColor = Color.FromArgb(83, 177, 238);  // light blue
            Color bottomArrowColor = Color.FromArgb(83, 177, 238);  // light blue

            // If sorted by latest, illuminate the active arrow in white
            if (_latestSorted)
            {
                // Only one arrow turns white; the other keeps the light blue set above.
                if (_latestNewestFirst)
                    topArrowColor = Color.White;  // UP arrow active
                else
                    bottomArrowColor = Color.White;  // DOWN arrow active
            }

            // UP arrow (newest first)
            int arrow1X = textWidth + 4;
            Point[] arrowUp = new Point[]
            {
                new Point(arrow1X, centerY + 4),
                new Point(arrow1X + 8, centerY + 4),
                new Point(arrow1X + 4, centerY - 4)
            };
            using (var brush1 = new SolidBrush(topArrowColor))
            {
                g.FillPolygon(brush1, arrowUp);
            }

            // DOWN arrow (oldest first)
            int arrow2X = arrow1X + 8 + 4;
            Point[] arrowDown = new Point[]
            {
                new Point(arrow2X, centerY - 4),
                new Point(arrow2X + 8, centerY - 4),
                new Point(arrow2X + 4, centerY + 4)
            };
            using (var brush2 = new SolidBrush(bottomArrowColor))
            {
                g.FillPolygon(brush2, arrowDown);
            }
        }

        private void PositionAbcButton()
        {
            int heroW = topRightDark.Width;
            int heroH = topRightDark.Height;
            // A panel with no width or height yet would give meaningless coordinates, so placement
            // waits for a later Resize.
            if (heroW <= 0 || heroH <= 0) return;

            // Centers the button on the first third of the panel: width 600 and a 64 px button
            // give x = 200 - 32 = 168. PositionLatestButton uses two thirds the same way.
            int x = (int)(heroW / 3.0f - btnABC.Width / 2f);
            int y = (int)((heroH - btnABC.Height) / 2f);
            btnABC.Location = new Point(x, y);
        }

        private void PositionLatestButton()
        {
            int heroW = topRightDark.Width;
            int heroH = topRightDark.Height;
            if (heroW <= 0 || heroH <= 0) return;

            int x = (int)(heroW * 2.0f / 3.0f - btnLatest.Width / 2f);
            int y = (int)((heroH - btnLatest.Height) / 2f);
            btnLatest.Location = new Point(x, y);
        }

        // ==================================================================
        //  HEADER BOARD - seriesTitle on the left + buttons on the right
        // ==================================================================

        private void SizeTopLeft()
        {
            if (topRegion == null || topLeft == null) return;
            // The left header area always takes half the region width, leaving the rest to the
            // sort panel.
            topLeft.Width = topRegion.Width / 2;
        }

        private void CenterHeaderTitle()
        {
            if (topLeft == null || lblHeaderTitle == null) return;
            // Centers the label in topLeft; if the label is wider or taller than topLeft, the
            // offset goes negative and the text is clipped on both sides.
            lblHeaderTitle.Left = (topLeft.Width - lblHeaderTitle.Width) / 2;
            lblHeaderTitle.Top = (topLeft.Height - lblHeaderTitle.Height) / 2;
        }

        private void UpdateHeaderTitle(string seriesTitle)
        {
            if (lblHeaderTitle == null) return;
            // A null title shows as empty text. AutoSize is set before centering so the label's
            // Width and Height match the new text when CenterHeaderTitle reads them.
            lblHeaderTitle.Text = (seriesTitle ?? "").ToUpperInvariant();
            lblHeaderTitle.AutoSize = true;
            CenterHeaderTitle();
        }
    }
}
