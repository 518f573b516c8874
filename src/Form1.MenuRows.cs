/*
 * Builds the stacked rows of the main menu panel and filters the title-card library by search
 * text. Each Build method docks a new row to the top of menuPanel and brings it to the front, and
 * WinForms docks front-most controls last, so rows built later sit below earlier ones; the call
 * order of BuildTopMenuRow, BuildTopSeparator, BuildMiddleRegion, BuildMidSeparator and
 * BuildTitleSortRow therefore fixes their vertical order. Layout of the top menu row and the
 * middle buttons is recomputed on Resize, on HandleCreated and once when they are built, from
 * CurrentUiScale and the current size. ApplyLibrarySearch works on the TitleCard children of
 * cardContainer: it shows or hides each card, restripes the visible ones and returns how many
 * matched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using SkiaSharp;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns 0 without touching _titleSearchQuery when the card container is missing or
        /// disposed; otherwise returns the number of cards that pass both the category filter and
        /// the text filter.
        /// </summary>
        private int ApplyLibrarySearch(string query, bool selectFirst)
        {
            if (cardContainer == null || cardContainer.IsDisposed) return 0;
            // A null query is treated as empty, and the trimmed text is both matched against and
            // stored.
            string normalized = (query ?? string.Empty).Trim();
            // Top-docked cards stack from the last child index upwards, so the reversed child order
            // lists them from the top.
            List<TitleCard> allCards = cardContainer.Controls.OfType<TitleCard>().Reverse().ToList();
            // Matches keep the top-to-bottom order of allCards, so matches[0] is the topmost
            // matching card that selectFirst opens.
            List<TitleCard> matches = allCards
                .Where(card => LibraryCategoryPolicy.ShowsTitle(_libraryCategory, card.IsMovie))
                .Where(card => LibrarySearchPolicy.Matches(normalized, card.SeriesTitle, card.Metadata?.Title, card.Metadata?.OriginalTitle, card.Structure.SeriesId))
                .ToList();
            // A set gives constant-time membership checks in the visibility loop over every card.
            HashSet<TitleCard> visibleCards = matches.ToHashSet();

            // The stored query is updated before UpdateSearchUiState runs.
            _titleSearchQuery = normalized;
            UpdateSearchUiState();

            // Layout is suspended and SetRedraw(false) is paired with SetRedraw(true) in the
            // finally block, so many Visible changes apply as one update and redraw comes back
            // even if a step throws.
            cardContainer.SuspendLayout();
            SetRedraw(cardContainer, false);
            try
            {
                foreach (TitleCard card in allCards)
                    card.Visible = visibleCards.Contains(card);

                int order = 0;
                foreach (TitleCard card in allCards.Where(card => card.Visible))
                {
                    // Striping counts visible cards only, so hidden cards do not break the
                    // alternation: the first, second and third visible cards get false, true and
                    // false, whatever lies between them.
                    card.IsAlternateRow = order % 2 == 1;
                    card.Invalidate();
                    order++;
                }
                // Setting AutoScrollPosition to Point.Empty scrolls the filtered list back to its
                // top.
                cardContainer.AutoScrollPosition = Point.Empty;
            }
            finally
            {
                SetRedraw(cardContainer, true);
                // ResumeLayout(true) runs the pending layout at once, and Invalidate(true) also
                // repaints every child card.
                cardContainer.ResumeLayout(true);
                cardContainer.Invalidate(true);
            }

            // With selectFirst, the first match from the top is opened. Any error from
            // opening it is swallowed, so the count is still returned.
            if (selectFirst && matches.Count > 0)
            {
                try { OnSeriesSelected(matches[0].Structure); }
                catch { }
            }

            // Runs whether or not a card was opened or opening it threw.
            RefreshUnidentifiedLibraryView();
            return matches.Count;
        }

        /// <summary>
        /// Builds the top menu row and the two drop panels, then wires the layout handlers and lays
        /// the row out once.
        /// </summary>
        private void BuildTopMenuRow()
        {
            _topMenuRow = new DoubleBufferedPanel
            {
                Dock = DockStyle.Top,
                Height = MainWindowLayoutPolicy.TopMenuHeight,
                BackColor = Color.Black,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            menuPanel.Controls.Add(_topMenuRow);
            _topMenuRow.BringToFront();
            // The zero-size guard is needed because a LinearGradientBrush cannot be built from an
            // empty rectangle, which can occur before the row is laid out.
            _topMenuRow.Paint += (s, e) =>
            {
                Rectangle r = _topMenuRow.ClientRectangle;
                if (r.Width <= 0 || r.Height <= 0) return;
                using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(10, 10, 10), Color.FromArgb(35, 35, 35), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(lg, r);
            };

            _logoBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
                Left = 10,
                Top = 7
            };
            _topMenuRow.Controls.Add(_logoBox);
            // Sizes the logo once here; LayoutTopMenuRow reloads it at the same 1.2 scale on every
            // layout.
            LoadLogoAndSize(1.2f);

            _btnHistory = new MenuTextButton("HISTORY");
            _btnSettings = new MenuTextButton("SETTINGS");
            // The badge is attached to the settings button only, which is why WidthFor gives that
            // button 24 px of extra width instead of 6.
            UpdateNotificationBadge.AttachPainted(_btnSettings);
            _btnHelp = new MenuTextButton("HELP");
            _btnInfo = new MenuTextButton("INFO");

            _topMenuRow.Controls.Add(_btnHistory);
            _topMenuRow.Controls.Add(_btnSettings);
            _topMenuRow.Controls.Add(_btnHelp);
            _topMenuRow.Controls.Add(_btnInfo);

            _btnHistory.Click += (_, __) => ShowWatchHistory();
            _btnSettings.Click += (_, __) => ShowSettings();
            _btnHelp.Click += (_, __) => HelpAboutForms.ShowHelp(this);
            // INFO opens a context menu; the drop panels are not opened by these click handlers.
            _btnInfo.Click += (_, __) => ShowInfoContextMenu();

            _btnMinimize = new RoundWindowButton(RoundWindowButton.SymbolKind.Minus) { Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnMaximize = new RoundWindowButton(RoundWindowButton.SymbolKind.Maximize) { Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnClose = new RoundWindowButton(RoundWindowButton.SymbolKind.X) { Anchor = AnchorStyles.Top | AnchorStyles.Right };

            _topMenuRow.Controls.Add(_btnMinimize);
            _topMenuRow.Controls.Add(_btnMaximize);
            _topMenuRow.Controls.Add(_btnClose);

            _btnMinimize.Click += (_, __) => WindowState = FormWindowState.Minimized;
            _btnMaximize.Click += (_, __) => ToggleWindowMaximize();
            _btnClose.Click += (_, __) => Close();
            // Double-clicking the empty area of the row toggles maximize, and a mouse press there
            // goes to the window-move handler.
            _topMenuRow.DoubleClick += (_, __) => ToggleWindowMaximize();
            _topMenuRow.MouseDown += TopMenuRow_MouseDownForWindowMove;

            // The drop panels are children of the form, not of the row, so they can extend below
            // the row; PositionDropPanelUnderButton therefore works in form client coordinates.
            _helpDropPanel = CreateDropPanel("info@mediaplayer.example");
            _infoDropPanel = CreateDropPanel("Created by Alex\nProgrammed by Sam and Robin");
            Controls.Add(_helpDropPanel);
            Controls.Add(_infoDropPanel);
            _helpDropPanel.Visible = false;
            _infoDropPanel.Visible = false;
            _helpDropPanel.BringToFront();
            _infoDropPanel.BringToFront();

            // This second MouseDown handler runs alongside the window-move handler, so any press
            // on the row also closes both drop panels.
            _topMenuRow.MouseDown += (_, __) => HideDropPanels();
            _topMenuRow.Resize += (_, __) => LayoutTopMenuRow();
            _topMenuRow.HandleCreated += (_, __) => LayoutTopMenuRow();
            LayoutTopMenuRow();
        }

        private void ShowWatchHistory()
        {
            // The history form is modal and is disposed once it closes.
            using (var history = new WatchHistoryForm())
                history.ShowDialog(this);
        }

        /// <summary>
        /// The menu is built on first use and then reused; it opens 2 px below the bottom-left
        /// corner of the INFO button.
        /// </summary>
        private void ShowInfoContextMenu()
        {
            if (_btnInfo == null) return;
            if (_infoContextMenu == null)
                _infoContextMenu = BuildInfoContextMenu();
            _infoContextMenu.Show(_btnInfo, new Point(0, _btnInfo.Height + 2));
        }

        private ContextMenuStrip BuildInfoContextMenu()
        {
            var menu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(22, 22, 22),
                ForeColor = Color.White,
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 10f)
            };

            // Each item copies the menu's back colour explicitly, and the license item gets a
            // yellow foreground instead of the menu's white.
            var about = new ToolStripMenuItem(UiText.T("About DraviVex"))
            {
                BackColor = menu.BackColor,
                ForeColor = menu.ForeColor
            };
            about.Click += (_, __) => HelpAboutForms.ShowAbout(this);
            var license = new ToolStripMenuItem(UiText.T("LICENSE"))
            {
                BackColor = menu.BackColor,
                ForeColor = Color.FromArgb(255, 210, 55)
            };
            license.Click += (_, __) =>
            {
                using (var form = new LicenseInfoForm()) form.ShowDialog(this);
            };
            menu.Items.Add(about);
            menu.Items.Add(license);
            return menu;
        }

        /// <summary>
        /// Settings are applied only when the dialog returns OK; a library rescan runs after
        /// ApplyPlaybackSettings and only when the dialog asked for one.
        /// </summary>
        private void ShowSettings()
        {
            using (var form = new SettingsForm(AppSettingsStore.Current))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                ApplyPlaybackSettings();
                if (form.RescanRequested)
                    ScanConfiguredLibrary();
            }
        }

        /// <summary>
        /// Without the logo file, the box keeps an 80 by 40 placeholder size and no image. With it,
        /// the logo is fitted to the row height while keeping its aspect ratio.
        /// </summary>
        private void LoadLogoAndSize(float logoScale)
        {
            if (_logoBox == null || _topMenuRow == null) return;
            try
            {
                string imgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wezoplaya_logo.png");
                if (!File.Exists(imgPath))
                {
                    _logoBox.Image = null;
                    _logoBox.Width = 80;
                    _logoBox.Height = 40;
                    return;
                }

                // The file-backed bitmap is copied and then disposed, because a Bitmap built from
                // a path keeps that file locked for as long as it exists.
                using (var bmpTmp = new Bitmap(imgPath))
                {
                    // The previous image is disposed before it is replaced, so repeated layouts do
                    // not pile up GDI+ bitmaps.
                    _logoBox.Image?.Dispose();
                    _logoBox.Image = new Bitmap(bmpTmp);
                    int maxH = (int)(_topMenuRow.Height * 0.7f);
                    // Height is 70% of the row times the scale, at least 20 px: a 60 px row gives
                    // maxH 42 and targetH 50. A 300 by 100 image then gets scaledW 150, and Top
                    // becomes (60 - 50) / 2 = 5.
                    int targetH = Math.Max(20, (int)(maxH * logoScale));
                    int scaledW = (int)((float)_logoBox.Image.Width / _logoBox.Image.Height * targetH);
                    _logoBox.Height = targetH;
                    _logoBox.Width = scaledW;
                    _logoBox.Top = (_topMenuRow.Height - _logoBox.Height) / 2;
                }
            }
            catch
            {
                // If loading fails after the old image was disposed, Image would still reference
                // that disposed bitmap, so it is cleared; the clearing is wrapped too, so no error
                // leaves this method.
                try { _logoBox.Image = null; } catch { }
            }
        }

        /// <summary>
        /// Makes a fixed 400 by 400 black bordered panel whose only child is a centred label
        /// filling it.
        /// </summary>
        private Panel CreateDropPanel(string text)
        {
            var panel = new DoubleBufferedPanel
            {
                Width = 400,
                Height = 400,
                BackColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle
            };

            var lbl = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                Text = text
            };
            panel.Controls.Add(lbl);
            panel.MouseDown += (_, __) => { };
            lbl.MouseDown += (_, __) => { };
            return panel;
        }




        private void HideDropPanels()
        {
            if (_helpDropPanel != null) _helpDropPanel.Visible = false;
            if (_infoDropPanel != null) _infoDropPanel.Visible = false;
        }

        /// <summary>
        /// Help and info panels are exclusive: opening one hides the other, and a panel is
        /// positioned only when it becomes visible. All three controls must exist, or nothing
        /// changes.
        /// </summary>
        private void ToggleHelpPanel()
        {
            if (_helpDropPanel == null || _infoDropPanel == null || _btnHelp == null) return;
            _infoDropPanel.Visible = false;
            _helpDropPanel.Visible = !_helpDropPanel.Visible;
            if (_helpDropPanel.Visible)
            {
                PositionDropPanelUnderButton(_helpDropPanel, _btnHelp);
                _helpDropPanel.BringToFront();
            }
        }
        private void ToggleInfoPanel()
        {
            if (_helpDropPanel == null || _infoDropPanel == null || _btnInfo == null) return;
            _helpDropPanel.Visible = false;
            _infoDropPanel.Visible = !_infoDropPanel.Visible;
            if (_infoDropPanel.Visible)
            {
                PositionDropPanelUnderButton(_infoDropPanel, _btnInfo);
                _infoDropPanel.BringToFront();
            }
        }

        /// <summary>
        /// The button's bottom centre goes through screen coordinates into form client coordinates,
        /// and the panel is centred on it horizontally.
        /// </summary>
        private void PositionDropPanelUnderButton(Panel drop, Control btn)
        {
            Point bottomCenter = btn.PointToScreen(new Point(btn.Width / 2, btn.Height));
            Point local = this.PointToClient(bottomCenter);

            int x = local.X - drop.Width / 2;
            int y = _topMenuRow != null ? _topMenuRow.Bottom : local.Y; // DropPanel sits UNDER _topMenuRow, directly on the form

            // Clamped to the client area. On an 800 px wide form, a 400 px panel under a button
            // centred at 750 gets x = 550, clamped to 400. When the form is narrower than the
            // panel, Max brings a negative value back to 0.
            x = Math.Max(0, Math.Min(this.ClientSize.Width - drop.Width, x));
            y = Math.Max(0, Math.Min(this.ClientSize.Height - drop.Height, y));
            drop.Location = new Point(x, y);
        }

        /// <summary>
        /// Lays out the logo, the three window buttons on the right and the text menu buttons
        /// centred in the space between, then moves any open drop panel under its button again.
        /// </summary>
        private void LayoutTopMenuRow()
        {
            if (_topMenuRow == null) return;

            // The logo is reloaded each time because its size follows the current row height.
            try { LoadLogoAndSize(1.2f); } catch { /* layout carries on */ }

            int rowH = _topMenuRow.Height;
            float scale = CurrentUiScale;
            // Button size is 30 px times the UI scale, kept within 26 to 44: scale 1 gives 30 and
            // scale 2 gives 44. With a 1000 px row and 30 px buttons, close sits at x 958,
            // maximize at 918 and minimize at 878.
            int btnW = Math.Clamp((int)Math.Round(30f * scale), 26, 44);
            int btnY = (rowH - btnW) / 2;
            int rightPad = 12;

            // Placed right to left: close, then maximize, then minimize. Each is offset from the
            // button to its right by 10 px, and a missing button falls back to the next anchor.
            if (_btnClose != null)
            {
                _btnClose.Size = new Size(btnW, btnW);
                _btnClose.Location = new Point(_topMenuRow.Width - rightPad - btnW, btnY);
            }
            if (_btnMaximize != null)
            {
                _btnMaximize.Size = new Size(btnW, btnW);
                _btnMaximize.Location = new Point((_btnClose?.Left ?? _topMenuRow.Width - rightPad) - 10 - btnW, btnY);
            }
            if (_btnMinimize != null)
            {
                _btnMinimize.Size = new Size(btnW, btnW);
                _btnMinimize.Location = new Point((_btnMaximize?.Left ?? _btnClose?.Left ?? _topMenuRow.Width - rightPad) - 10 - btnW, btnY);
            }

            // The menu area runs from 18 px right of the logo to 18 px left of the minimize
            // button.
            int menuLeft = _logoBox != null ? _logoBox.Right + 18 : 18;
            int menuRight = (_btnMinimize != null ? _btnMinimize.Left - 18 : _topMenuRow.Width - 18);
            int availW = Math.Max(0, menuRight - menuLeft);
            var menuButtons = new[] { _btnHistory, _btnSettings, _btnHelp, _btnInfo }
                .Where(b => b != null).ToList();
            int WidthFor(MenuTextButton button)
                => TextRenderer.MeasureText(button.Text, button.Font).Width + (button == _btnSettings ? 24 : 6);
            int itemGap = 24;

            // Every layout first resets all menu fonts to the full chrome size, so any shrinking
            // below starts from full size again rather than compounding from last time. Each old
            // font is disposed after its replacement is set.
            foreach (MenuTextButton button in menuButtons)
            {
                if (Math.Abs(button.Font.Size - UiScaleController.ChromeMenuFontSize) >= 0.1f)
                {
                    Font old = button.Font;
                    button.Font = new Font(old.FontFamily, UiScaleController.ChromeMenuFontSize, old.Style);
                    old.Dispose();
                }
            }

            int totalW = menuButtons.Sum(WidthFor) + itemGap * (menuButtons.Count - 1);
            // Shrinking only happens when there is some room at all. With availW 300 and totalW
            // 400, shrink is 0.75, so a 12-point chrome font becomes 9. The factor never goes
            // below 0.6, and the size never goes below 9 divided by the UI scale.
            if (totalW > availW && availW > 0)
            {
                float shrink = Math.Max(0.6f, Math.Min(1f, (float)availW / totalW));
                foreach (MenuTextButton button in menuButtons)
                {
                    float size = Math.Max(9f / UiScaleController.UiScale, UiScaleController.ChromeMenuFontSize * shrink);
                    if (Math.Abs(button.Font.Size - size) > 0.1f)
                    {
                        Font old = button.Font;
                        button.Font = new Font(old.FontFamily, size, old.Style);
                        old.Dispose();
                    }
                }
                // WidthFor measures with each button's current font, so the total is measured
                // again after the fonts shrink.
                totalW = menuButtons.Sum(WidthFor) + itemGap * (menuButtons.Count - 1);
            }

            // The buttons are centred in the free width; if they still do not fit, they start at
            // menuLeft and run past menuRight.
            int menuStartX = menuLeft + Math.Max(0, (availW - totalW) / 2);
            int menuTop = (rowH - UiScaleController.Chrome(28)) / 2;
            int x = menuStartX;
            foreach (MenuTextButton button in menuButtons)
            {
                button.SetBounds(x, menuTop, WidthFor(button), UiScaleController.Chrome(28));
                x += button.Width + itemGap;
            }

            // Drop panels that are open follow their buttons after those buttons move.
            if (_helpDropPanel != null && _helpDropPanel.Visible && _btnHelp != null)
                PositionDropPanelUnderButton(_helpDropPanel, _btnHelp);
            if (_infoDropPanel != null && _infoDropPanel.Visible && _btnInfo != null)
                PositionDropPanelUnderButton(_infoDropPanel, _btnInfo);
        }

        /// <summary>
        /// Adds a separator strip that, by the docking order, sits below the top menu row.
        /// </summary>
        private void BuildTopSeparator()
        {
            _sepTop = new FadeBlueSeparator
            {
                Dock = DockStyle.Top,
                Height = MainWindowLayoutPolicy.SeparatorHeight
            };
            menuPanel.Controls.Add(_sepTop);
            _sepTop.BringToFront();
        }

        /// <summary>
        /// Hosts the folder, sync and search buttons plus the clear-search button on a vertical
        /// gradient from dark grey to almost black.
        /// </summary>
        private void BuildMiddleRegion()
        {
            middleRegion = new DoubleBufferedPanel
            {
                Dock = DockStyle.Top,
                Height = MainWindowLayoutPolicy.MiddleRegionHeight,
                BackColor = Color.Black,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            menuPanel.Controls.Add(middleRegion);
            middleRegion.BringToFront();

            middleRegion.Paint += (s, e) =>
            {
                var r = middleRegion.ClientRectangle;
                if (r.Width <= 0 || r.Height <= 0) return;

                using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    r,
                    Color.FromArgb(28, 28, 28),
                    Color.FromArgb(1, 1, 1),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(lg, r);
                }
            };

            middleRegion.Controls.Add(btnSelectFolder);
            middleRegion.Controls.Add(btnSync);
            middleRegion.Controls.Add(btnSearch);
            middleRegion.Controls.Add(btnClearSearch);
            // The clear button can be pushed left over the search button in a narrow region, so it
            // is brought to the front to stay clickable.
            btnClearSearch.BringToFront();

            middleRegion.Resize += (s, e) => PositionMiddleButtons();
            middleRegion.HandleCreated += (s, e) => PositionMiddleButtons();
            PositionMiddleButtons();
        }

        /// <summary>
        /// Returns without changes until the region has a real size.
        /// </summary>
        private void PositionMiddleButtons()
        {
            int regionW = middleRegion.Width;
            int regionH = middleRegion.Height;

            if (regionW <= 0 || regionH <= 0)
                return;

            float scale = CurrentUiScale;
            // At scale 1 the buttons are 75 px with a 10 px gap, a 245 px group. In an 800 by 140
            // region, startX is 277, availH is 100 and y is 20 + 12 = 32. A region narrower than
            // the group gives a negative startX.
            int btnSize = Math.Clamp((int)Math.Round(75f * scale), 62, 104);
            int gap = Math.Clamp((int)Math.Round(10f * scale), 8, 16);

            int groupW = btnSize * 3 + gap * 2;

            int marginY = 20;
            int availH = Math.Max(1, regionH - marginY * 2);

            int startX = (regionW - groupW) / 2;
            int y = marginY + (availH - btnSize) / 2;

            btnSelectFolder.Width = btnSize;
            btnSelectFolder.Height = btnSize;
            btnSelectFolder.Left = startX;
            btnSelectFolder.Top = y;

            btnSync.Width = btnSize;
            btnSync.Height = btnSize;
            btnSync.Left = startX + btnSize + gap;
            btnSync.Top = y;

            btnSearch.Width = btnSize;
            btnSearch.Height = btnSize;
            btnSearch.Left = startX + 2 * (btnSize + gap);
            btnSearch.Top = y;

            int clearSize = ClearSearchButtonPolicy.CalculateSize(btnSize);
            btnClearSearch.Size = new Size(clearSize, clearSize);
            // The clear button sits max(4, gap / 2) px right of the search button, 5 px at gap 10.
            // It is capped to stay 4 px inside the region's right edge, and it is centred
            // vertically on the search button.
            btnClearSearch.Left = Math.Min(regionW - clearSize - 4, btnSearch.Right + Math.Max(4, gap / 2));
            btnClearSearch.Top = btnSearch.Top + (btnSearch.Height - clearSize) / 2;
        }

        /// <summary>
        /// Adds the second separator strip, which sits below the middle region by the same docking
        /// order.
        /// </summary>
        private void BuildMidSeparator()
        {
            _sepMid = new FadeBlueSeparator
            {
                Dock = DockStyle.Top,
                Height = MainWindowLayoutPolicy.SeparatorHeight
            };
            menuPanel.Controls.Add(_sepMid);
            _sepMid.BringToFront();
        }

        /// <summary>
        /// Builds the title and sort row: a left panel holding the centred library title and a
        /// right panel holding two sub-panels, and then adds the sort buttons.
        /// </summary>
        private void BuildTitleSortRow()
        {
            topRegion = new DoubleBufferedPanel
            {
                Dock = DockStyle.Top,
                Height = MainWindowLayoutPolicy.TitleSortHeight,
                BackColor = Color.Black,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            menuPanel.Controls.Add(topRegion);
            topRegion.BringToFront();

            // ---------- LEFT ----------
            topLeft = new DoubleBufferedPanel
            {
                Dock = DockStyle.Left,
                BackColor = Color.Transparent
            };
            topRegion.Controls.Add(topLeft);

            // The left panel's size is recomputed whenever the row resizes or gets its handle.
            topRegion.Resize += (_, __) => SizeTopLeft();
            topRegion.HandleCreated += (_, __) => SizeTopLeft();
            SizeTopLeft();

            topLeft.Paint += (s, e) =>
            {
                var r = topLeft.ClientRectangle;
                if (r.Width <= 0 || r.Height <= 0) return;

                using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    r,
                    Color.FromArgb(3, 3, 3),
                    Color.FromArgb(57, 57, 57),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(lg, r);
                }
            };

            // --- Title label (name given to the library / folder name) ---
            lblHeaderTitle = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(83, 177, 238),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Light", 15f, FontStyle.Regular),
                AutoSize = true
            };

            topLeft.Controls.Add(lblHeaderTitle);

            // Centre it
            topLeft.Resize += (_, __) => CenterHeaderTitle();
            topLeft.HandleCreated += (_, __) => CenterHeaderTitle();
            CenterHeaderTitle();

            // ---------- RIGHT ----------
            topRight = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            topRegion.Controls.Add(topRight);

            topRight.Paint += (s, e) =>
            {
                var r = topRight.ClientRectangle;
                if (r.Width <= 0 || r.Height <= 0) return;

                // Each half gets its own gradient from mid grey to near black. The right half
                // takes the remainder, so an odd width such as 301 splits into 150 and 151.
                int halfW = r.Width / 2;

                // left half
                Rectangle rLeft = new Rectangle(0, 0, halfW, r.Height);
                using (var lg2 = new System.Drawing.Drawing2D.LinearGradientBrush(
                    rLeft,
                    Color.FromArgb(57, 57, 57),
                    Color.FromArgb(2, 2, 2),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(lg2, rLeft);
                }

                // right half
                Rectangle rRight = new Rectangle(halfW, 0, r.Width - halfW, r.Height);
                using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    rRight,
                    Color.FromArgb(57, 57, 57),
                    Color.FromArgb(2, 2, 2),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(lg, rRight);
                }
            };

            topRightDark = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            topRight.Controls.Add(topRightDark);

            topRightLight = new DoubleBufferedPanel
            {
                Dock = DockStyle.Left,
                BackColor = Color.Transparent,
                Width = topRight.Width / 2
            };
            topRight.Controls.Add(topRightLight);

            // Runs last, once the right-hand sub-panels exist.
            BuildSortButtons();
        }
    }
}
