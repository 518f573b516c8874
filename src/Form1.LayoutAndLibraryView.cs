/*
 * Batches layout changes on the main form and builds and maintains the library card view beside
 * it. A depth counter makes begin/end transitions nest, so only the outermost pair turns redraw
 * and layout off on a fixed set of controls and then lays out and repaints once. Resize events are
 * deferred while a drag or transition is open and are applied through one responsive layout pass,
 * which also rescales title cards. Library loading rebuilds the cards from a scan, while sync
 * reconciles the existing cards by series id, re-sorts them and then auto-selects the top card
 * when nothing is playing or selected. The category strip, the unidentified-files list and the
 * rejection of suggested matches read and write the library lifecycle store.
 */
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using SolriRen.Subtitles;

using SolriRen.Dtos;
using System.Linq;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Its entries may be null or disposed, so every caller checks each one.
        /// EndAtomicLayoutTransition walks the array backwards, so the form is suspended first and
        /// resumed last.
        /// </summary>
        private Control[] LayoutTransitionControls() => new Control[]
        {
            this, menuPanel, _topMenuRow, middleRegion, topRegion, leftColumnPanel, infoPanel,
            playerPanel, cardContainer, _advertPanel
        };

        /// <summary>
        /// Each control gets its own try, so a control that throws does not stop the rest from
        /// being toggled. The scrollbar is not in the transition list: its redraw is switched here,
        /// but its layout is never suspended.
        /// </summary>
        private void SetLayoutRedraw(bool enabled)
        {
            foreach (var control in LayoutTransitionControls())
                if (control is not null && !control.IsDisposed)
                    try { SetRedraw(control, enabled); } catch { }
            try { if (_libraryScrollbar != null && !_libraryScrollbar.IsDisposed) SetRedraw(_libraryScrollbar, enabled); } catch { }
        }

        /// <summary>
        /// Only the outermost call does any work. For example, Begin, Begin, End, End suspends on
        /// the first call and resumes on the last; the inner pair only moves the depth between 1
        /// and 2.
        /// </summary>
        private void BeginAtomicLayoutTransition()
        {
            _layoutTransitionDepth++;
            if (_layoutTransitionDepth != 1) return;
            SetLayoutRedraw(false);
            foreach (var control in LayoutTransitionControls())
                if (control is not null && !control.IsDisposed)
                    try { control.SuspendLayout(); } catch { }
        }

        private void EndAtomicLayoutTransition()
        {
            // An End without a matching Begin resets the depth to 0 and does nothing, so a stray
            // call cannot take the depth negative.
            if (_layoutTransitionDepth <= 0) { _layoutTransitionDepth = 0; return; }
            _layoutTransitionDepth--;
            if (_layoutTransitionDepth != 0) return;

            var suspended = LayoutTransitionControls();
            // Resuming in the reverse of suspension order releases the children before the form.
            // performLayout is false because the explicit PerformLayout calls below lay everything
            // out in one pass.
            for (int i = suspended.Length - 1; i >= 0; i--)
            {
                var control = suspended[i];
                if (control is not null && !control.IsDisposed)
                    try { control.ResumeLayout(performLayout: false); } catch { }
            }

            // Child docking is restored before any layout runs, so the layout passes below size
            // the docked children correctly.
            try { SyncLeftColumnChildLayout(); } catch { }
            try { PerformLayout(); } catch { }
            try { menuPanel?.PerformLayout(); } catch { }
            try { leftColumnPanel?.PerformLayout(); } catch { }
            try { cardContainer?.PerformLayout(); } catch { }
            try { _libraryScrollbar?.SyncToSource(); } catch { }
            // Redraw comes back only after every layout pass, so in-between states are never
            // painted. Invalidate(true) marks the form and all of its children for painting, and
            // Update paints them at once.
            SetLayoutRedraw(true);
            try { Invalidate(true); Update(); } catch { }
            // The mini-player overlay is synced only outside fullscreen and while no surface
            // reveal cover is showing.
            if (!_isFullscreen && _surfaceRevealCover is null)
                try { SyncMiniPlayerPlaybackOverlay(); } catch { }
        }

        /// <summary>
        /// The finally block keeps Begin and End balanced even when the action throws, so the depth
        /// cannot stay raised and leave the form unpainted.
        /// </summary>
        private void RunAtomicLayoutTransition(Action action)
        {
            BeginAtomicLayoutTransition();
            try { action(); }
            finally { EndAtomicLayoutTransition(); }
        }

        /// <summary>
        /// Repeat calls during one drag are ignored. One transition stays open for the whole drag,
        /// and marking the layout pending makes EndInteractiveResize apply it once at the end.
        /// </summary>
        private void BeginInteractiveResize()
        {
            if (_interactiveResizeActive) return;
            _interactiveResizeActive = true;
            _pendingResponsiveLayout = true;
            BeginAtomicLayoutTransition();
        }

        /// <summary>
        /// The layout runs while the drag's transition is still open, so the end-of-transition
        /// repaint shows only the final result. The finally block clears the pending flag and
        /// closes the transition even if the layout throws.
        /// </summary>
        private void EndInteractiveResize()
        {
            if (!_interactiveResizeActive) return;
            try
            {
                _interactiveResizeActive = false;
                if (_pendingResponsiveLayout || _lastCommittedLayoutClientSize != ClientSize)
                    ApplyResponsiveLayoutCore();
            }
            finally
            {
                _pendingResponsiveLayout = false;
                EndAtomicLayoutTransition();
            }
        }

        private void HandleResponsiveResize()
        {
            // When the policy reports deferral for the current drag flag and depth, the work is
            // only marked pending. EndInteractiveResize later applies it.
            if (LayoutTransitionPolicy.ShouldDeferResize(_interactiveResizeActive, _layoutTransitionDepth)) { _pendingResponsiveLayout = true; return; }
            // Nothing is done when no layout is pending and the client size matches the last
            // committed size.
            if (!_pendingResponsiveLayout && _lastCommittedLayoutClientSize == ClientSize) return;
            RunAtomicLayoutTransition(ApplyResponsiveLayoutCore);
        }

        private void ApplyResponsiveLayoutCore()
        {
            // The reference size is taken only from an ordinary normal window with a positive
            // client area, so pseudo-maximized and other window states never overwrite it.
            if (!_isPseudoMaximized && WindowState == FormWindowState.Normal && ClientSize.Width > 0 && ClientSize.Height > 0)
                _normalLayoutReferenceClientSize = ClientSize;
            ResizeAllPanels();
            EnsureAdvertPanel();
            PositionAdvertPanel();
            SyncLeftColumnChildLayout();
            if (cardContainer is not null && !cardContainer.IsDisposed)
            {
                // The title card scale comes from comparing the current client size with the
                // stored normal-window reference size.
                var responsiveLayout = MainContentResponsivePolicy.Calculate(
                    ClientSize,
                    _normalLayoutReferenceClientSize,
                    _isPseudoMaximized);
                float scale = responsiveLayout.TitleCardScale;
                // NaN means no scale has been applied yet. Changes under 0.025 are skipped: from a
                // committed 1.00, a new 1.02 leaves the cards alone, while 1.03 rescales every
                // card and becomes the committed value.
                if (float.IsNaN(_lastCommittedTitleCardScale) ||
                    Math.Abs(_lastCommittedTitleCardScale - scale) >= 0.025f)
                {
                    foreach (var card in cardContainer.Controls.OfType<TitleCard>())
                        card.ApplyUiScale(scale);
                    _lastCommittedTitleCardScale = scale;
                }
            }
            // The overlay form's screen position is set to the client origin, and its size to the
            // form's full outer Size.
            if (_overlayForm is not null && !_overlayForm.IsDisposed)
            {
                _overlayForm.Location = PointToScreen(Point.Empty);
                _overlayForm.Size = Size;
            }
            // Committing the size and clearing the pending flag let HandleResponsiveResize skip
            // repeat work and let IsEmbeddedLayoutReadyForReveal report true.
            _lastCommittedLayoutClientSize = ClientSize;
            _pendingResponsiveLayout = false;
        }

        /// <summary>
        /// True only when no transition is open, no drag is active, no layout is pending and the
        /// committed size equals the current client size.
        /// </summary>
        private bool IsEmbeddedLayoutReadyForReveal() =>
            _layoutTransitionDepth == 0 &&
            !_interactiveResizeActive &&
            !_pendingResponsiveLayout &&
            _lastCommittedLayoutClientSize == ClientSize;

        /// <summary>
        /// The panel is created at most once. If either child panel is missing, the method returns
        /// and leaves leftColumnPanel unset, so a later call can try again.
        /// </summary>
        private void EnsureLeftColumnPanel()
        {
            if (leftColumnPanel is not null && !leftColumnPanel.IsDisposed) return;
            if (infoPanel is null || playerPanel is null) return;

            // The gradient frame owns one surface around the grouped
            // info+preview column, independently of their child layout.
            leftColumnPanel = new GradientFramePanel
            {
                BackColor = Color.Transparent,
                TopColor = Color.FromArgb(75, 75, 75),
                BottomColor = Color.FromArgb(15, 15, 15),
                BorderColor = Color.FromArgb(95, 95, 95)
            };

            // The z-order puts the new column in front and then the menu panel in front of it.
            Controls.Add(leftColumnPanel);
            try { leftColumnPanel.BringToFront(); } catch { }
            try { menuPanel?.BringToFront(); } catch { }

            try
            {
                // Both panels are detached from their current parents before they are moved into
                // the column.
                if (infoPanel.Parent is not null) infoPanel.Parent.Controls.Remove(infoPanel);
                if (playerPanel.Parent is not null) playerPanel.Parent.Controls.Remove(playerPanel);
            }
            catch { }

            // Children sit directly behind the shared gradient surface. A black
            // child backcolor would become an opaque inner frame.
            try { infoPanel.BackColor = Color.Transparent; } catch { }
            // Unlike the info panel, the player panel keeps a black background behind the video.
            try { playerPanel.BackColor = Color.Black; } catch { }
            leftColumnPanel.Controls.Add(infoPanel);
            leftColumnPanel.Controls.Add(playerPanel);
            infoPanel.Left = 0;
            infoPanel.Top = 0;
            playerPanel.Left = 0;
            // One hard source-frame pixel stays visible around the complete
            // preview/info group while per-title dynamic rims remain untouched.
            leftColumnPanel.Padding = new Padding(1);
            // The offsets of 1 match the one-pixel padding, so the children sit inside the visible
            // frame pixel.
            infoPanel.Left = 1;
            infoPanel.Top = 1;
            playerPanel.Left = 1;
        }

        /// <summary>
        /// Hosted children are forced to fill their panels. Dock is written only when it differs,
        /// so settled controls do not trigger extra layout. The video view is docked only while it
        /// is parented to the video host.
        /// </summary>
        private void SyncLeftColumnChildLayout()
        {
            if (infoPanel is not null && !infoPanel.IsDisposed)
            {
                try
                {
                    if (_topLeftInfoTmdb is not null && !_topLeftInfoTmdb.IsDisposed && _topLeftInfoTmdb.Dock != DockStyle.Fill)
                        _topLeftInfoTmdb.Dock = DockStyle.Fill;
                    if (_topLeftInfo is not null && !_topLeftInfo.IsDisposed && _topLeftInfo.Dock != DockStyle.Fill)
                        _topLeftInfo.Dock = DockStyle.Fill;
                }
                catch { }
            }

            if (playerPanel is not null && !playerPanel.IsDisposed)
            {
                try
                {
                    if (_playerVideoHost is not null && !_playerVideoHost.IsDisposed && _playerVideoHost.Dock != DockStyle.Fill)
                        _playerVideoHost.Dock = DockStyle.Fill;
                    if (videoViewPlayer is not null && !videoViewPlayer.IsDisposed && _playerVideoHost is not null && ReferenceEquals(videoViewPlayer.Parent, _playerVideoHost) && videoViewPlayer.Dock != DockStyle.Fill)
                        videoViewPlayer.Dock = DockStyle.Fill;

                    if (_playerOverlayHost is not null && !_playerOverlayHost.IsDisposed && _playerOverlayHost.Dock != DockStyle.Fill)
                        _playerOverlayHost.Dock = DockStyle.Fill;
                }
                catch { }
            }
        }


        /// <summary>
        /// Pairs requested series with response items by position, after dropping items whose
        /// requested media type is "movie". For example, request [A, B] and response [A-tv,
        /// M-movie, B-tv] map A to A-tv and B to B-tv. Extra entries on either side are ignored, a
        /// duplicate title keeps the later item, and a null response gives an empty map.
        /// </summary>
        private static IReadOnlyDictionary<string, LibrarySeriesMatchItemDto> AssociateMatchResponse(
            LibraryMatchRequest request,
            LibrarySeriesMatchResponseDto? response)
        {
            var result = new Dictionary<string, LibrarySeriesMatchItemDto>(StringComparer.Ordinal);
            if (response?.Series is null) return result;

            var matched = response.Series
                .Where(item => !string.Equals(item.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase))
                .ToList();

            int count = Math.Min(request.Series.Count, matched.Count);
            for (int i = 0; i < count; i++)
                result[request.Series[i].SeriesTitle] = matched[i];
            return result;
        }

        /// <summary>
        /// The returned task is discarded; LoadLibraryFromFolderAsync catches its own errors and
        /// shows them in a dialog.
        /// </summary>
        private void LoadLibraryFromFolderQuick(string folder) => _ = LoadLibraryFromFolderAsync(folder);

        /// <summary>
        /// Starts the progress-showing sync overload and discards its result without awaiting it.
        /// </summary>
        private void SyncLibraryFromFolder(string folder)
            => _ = SyncLibraryFromFolder(folder, showProgress: true);

        /// <summary>
        /// Replaces every card with fresh ones from a full scan, in the order the scanner returns
        /// them.
        /// </summary>
        private async Task LoadLibraryFromFolderAsync(string folder)
        {
            try
            {
                var structures = await LibraryScanner.ScanLibraryAsync(folder);

                cardContainer.SuspendLayout();
                try
                {
                    // The old cards are disposed (which takes each out of the container), as
                    // Controls.Clear does not release their handles.
                    cardContainer.Controls.OfType<TitleCard>().ToList().ForEach(card => card.Dispose());
                    cardContainer.Controls.Clear();
                    // When the container is a flow panel, it is set to stack top-down so the cards
                    // form a single column.
                    if (cardContainer is FlowLayoutPanel flp)
                        flp.FlowDirection = FlowDirection.TopDown;

                    // The running index stripes odd rows in scan order; this method does not
                    // re-sort the cards.
                    int index = 0;

                    foreach (var series in structures)
                    {
                        var card = new TitleCard
                        {
                            Dock = DockStyle.Top,
                            Margin = new Padding(0),
                            Structure = series,
                            SeriesTitle = series.SeriesTitle,
                            Plot = series.Plot ?? string.Empty,
                            EpisodeCountText = series.Episodes.Count > 0 ? $"{series.Episodes.Count} Episodes" : "0 Episodes",
                            NextEpisode = series.NextEpisodeRelativePath ?? string.Empty,
                            PosterUrl = (!string.IsNullOrWhiteSpace(series.ArtworkPath) && System.IO.File.Exists(series.ArtworkPath))
                                ? series.ArtworkPath
                                : string.Empty,
                            IsAlternateRow = (index % 2 == 1)
                        };

                        // The handler reads the card's structure at click time, so a sync that
                        // replaces it in place is followed.
                        card.Click += (s, e) => OnSeriesSelected(card.Structure);
                        cardContainer.Controls.Add(card);
                        index++;
                    }
                }
                finally
                {
                    // Resuming in finally keeps the container from staying suspended if building a
                    // card throws.
                    cardContainer.ResumeLayout();
                }

                cardContainer.Invalidate(true);
                AutoSelectTopTitleCardIfIdle();
            }
            catch (Exception ex)
            {
                // Any scan or build failure ends here as an error dialog, so the cards may be only
                // partly rebuilt.
                MessageBox.Show($"Library scan failed: {ex.Message}", "Library Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Selects the top visible card only while no video path is set and no preview series is
        /// selected. The check is repeated inside the posted delegate because that state can change
        /// before the delegate runs. BeginInvoke throws when the form has no handle yet, and the
        /// empty catch turns that case into a no-op.
        /// </summary>
        private void AutoSelectTopTitleCardIfIdle()
{
    if (cardContainer == null || cardContainer.IsDisposed)
        return;

    if (_currentVideoPath != null || _selectedPreviewSeriesId != null)
        return;

    try
    {
        BeginInvoke(new Action(() =>
        {
            if (cardContainer == null || cardContainer.IsDisposed)
                return;

            if (_currentVideoPath != null || _selectedPreviewSeriesId != null)
                return;

            // The top card is the visible card with the smallest Top, which does not depend on
            // child index order.
            var topCard = cardContainer.Controls
                .OfType<TitleCard>()
                .Where(card => card.Visible)
                .OrderBy(card => card.Top)
                .FirstOrDefault();

            if (topCard != null)
                OnSeriesSelected(topCard.Structure);
        }));
    }
    catch
    {
    }
}
        /// <summary>
        /// Reconciles the existing cards with a fresh sync result by SeriesId: stale cards are
        /// removed, surviving cards are updated in place and new series are appended.
        /// </summary>
        private async Task SyncLibraryFromFolderAsync(
            string folder,
            IReadOnlyCollection<string>? forcedTvTitles = null,
            IReadOnlyCollection<string>? forcedMovieTitles = null,
            bool showProgress = true)
        {
            try
            {
                // The scanner's fraction is scaled to a percentage for the status display, so 0.4
                // is reported as 40.
                var scannedStructures = showProgress
                    ? await RunWithLibraryStatusProgress(progress => LibraryScanner.SyncLibraryAsync(
                        folder,
                        forcedTvTitles,
                        forcedMovieTitles,
                        new Progress<double>(value => progress.Report(value * 100))))
                    : await LibraryScanner.SyncLibraryAsync(
                        folder,
                        forcedTvTitles,
                        forcedMovieTitles);

                // ToDictionary throws on a duplicate SeriesId; the outer catch then shows the
                // warning dialog and no card is changed.
                var scannedBySeriesId = scannedStructures.ToDictionary(
                    s => s.SeriesId,
                    s => s,
                    StringComparer.Ordinal);

                cardContainer.SuspendLayout();
                try
                {
                    // Remove cards whose series is no longer in the library scan result
                    var removedCards = cardContainer.Controls
                        .OfType<TitleCard>()
                        .Where(card => card.Structure is null ||
                                       !scannedBySeriesId.ContainsKey(card.Structure.SeriesId))
                        .ToList();

                    // Each card is taken out of the container before it is disposed.
                    foreach (var card in removedCards)
                    {
                        cardContainer.Controls.Remove(card);
                        card.Dispose();
                    }

                    // Update existing cards in-place where the series still exists
                    foreach (var card in cardContainer.Controls.OfType<TitleCard>())
                    {
                        // Cards without a structure were removed above, so this skip only guards
                        // the lookup.
                        if (card.Structure is null) continue;

                        if (!scannedBySeriesId.TryGetValue(card.Structure.SeriesId, out var updated))
                            continue;

                        // The structure is replaced in place; the card's Click handler selects it.
                        card.Structure = updated;
                        card.SeriesTitle = updated.SeriesTitle;
                        card.Plot = updated.Plot ?? string.Empty;
                        card.EpisodeCountText = updated.Episodes.Count > 0
                            ? $"{updated.Episodes.Count} Episodes"
                            : "0 Episodes";
                        card.NextEpisode = updated.NextEpisodeRelativePath ?? string.Empty;
                        card.PosterUrl = (!string.IsNullOrWhiteSpace(updated.ArtworkPath) &&
                                          System.IO.File.Exists(updated.ArtworkPath))
                            ? updated.ArtworkPath
                            : string.Empty;
                    }

                    // Add cards for series discovered in the refreshed scan, preserving
                    // the existing card objects for any series already displayed.
                    var displayedSeriesIds = new HashSet<string>(
                        cardContainer.Controls
                            .OfType<TitleCard>()
                            .Where(card => card.Structure is not null)
                            .Select(card => card.Structure.SeriesId),
                        StringComparer.Ordinal);

                    // The set of displayed ids is built after the removals and updates, so only
                    // series missing from the view get new cards. Striping is set to false here
                    // and recalculated after the sort.
                    foreach (var series in scannedStructures)
                    {
                        if (displayedSeriesIds.Contains(series.SeriesId)) continue;

                        var card = new TitleCard
                        {
                            Dock = DockStyle.Top,
                            Margin = new Padding(0),
                            Structure = series,
                            SeriesTitle = series.SeriesTitle,
                            Plot = series.Plot ?? string.Empty,
                            EpisodeCountText = series.Episodes.Count > 0
                                ? $"{series.Episodes.Count} Episodes"
                                : "0 Episodes",
                            NextEpisode = series.NextEpisodeRelativePath ?? string.Empty,
                            PosterUrl = (!string.IsNullOrWhiteSpace(series.ArtworkPath) &&
                                         System.IO.File.Exists(series.ArtworkPath))
                                ? series.ArtworkPath
                                : string.Empty,
                            IsAlternateRow = false
                        };

                        card.Click += (s, e) => OnSeriesSelected(card.Structure);
                        cardContainer.Controls.Add(card);
                    }
                }
                finally
                {
                    cardContainer.ResumeLayout();
                }

                // Sorting and striping run after layout resumes so that they cover both surviving
                // and new cards.
                ReorderAndRestyleTitleCards();
                AutoSelectTopTitleCardIfIdle();

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Library sync failed: {ex.Message}", "Library Sync Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }


        /// <summary>
        /// Sorts the cards by title, ignoring case under the invariant culture, and then reapplies
        /// striping. Any failure is swallowed, leaving the current order as it is.
        /// </summary>
        private void ReorderAndRestyleTitleCards()
{
    try
    {
        if (cardContainer == null)
            return;

        var cards = cardContainer.Controls
            .OfType<TitleCard>()
            .OrderBy(x => x.SeriesTitle, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // Top-docked cards stack from the last child index upwards, so moving each card to index 0
        // in sorted order leaves the first card at the last index, on top.
        for (int i = 0; i < cards.Count; i++)
        {
            cardContainer.Controls.SetChildIndex(cards[i], 0);
        }

        // Striping follows the sorted order: the first card is plain, the second striped, and so
        // on.
        for (int i = 0; i < cards.Count; i++)
        {
            cards[i].IsAlternateRow = (i % 2 == 1);
        }

        cardContainer.Invalidate(true);
    }
    catch
    {
        // no-op
    }
}

        /// <summary>
        /// Builds the category strip under the menu, with one flat button per LibraryCategory
        /// value. The Unidentified button shows the fixed text UMF; every other button shows its
        /// upper-cased enum name passed through UiText.T.
        /// </summary>
        private void InitializeLibraryCategories()
        {
            bottomRegion = new DoubleBufferedPanel
            {
                BackColor = Color.FromArgb(15, 20, 28),
                Height = MainWindowLayoutPolicy.CategoryStripHeight
            };
            menuPanel.Controls.Add(bottomRegion);

            _categoryChoices = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(10, 0, 0, 0)
            };
            bottomRegion.Controls.Add(_categoryChoices);

            foreach (var category in Enum.GetValues<LibraryCategory>())
            {
                var button = new Button
                {
                    Text = category == LibraryCategory.Unidentified ? "UMF" : UiText.T(category.ToString().ToUpperInvariant()),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Height = 30,
                    Padding = new Padding(10, 0, 10, 0),
                    Margin = new Padding(2, 1, 2, 1),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.Silver,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                button.FlatAppearance.BorderSize = 0;
                button.Click += (_, _) => SelectLibraryCategory(category);
                // The buttons are kept by category so that UpdateLibraryCategoryButtons and
                // PositionLibraryCategories can reach each one.
                _categoryButtons[category] = button;
                _categoryChoices.Controls.Add(button);
            }

            // The strip's left offset follows topLeft's width, so a resize of either control
            // repositions it.
            bottomRegion.Resize += (_, _) => PositionLibraryCategories();
            topLeft.Resize += (_, _) => PositionLibraryCategories();
            PositionLibraryCategories();
            UpdateLibraryCategoryButtons();
        }

        /// <summary>
        /// Stacks the header bands top to bottom at the menu panel's full width. A null control is
        /// skipped and takes up no height. For example, if TopMenuHeight were 40 and
        /// SeparatorHeight 1, the middle region would start at y = 41.
        /// </summary>
        private void LayoutHeaderBands(MainWindowLayoutGeometry geometry)
        {
            int y = 0;

            void Set(Control control, int height)
            {
                if (control is null) return;
                control.SetBounds(0, y, menuPanel.ClientSize.Width, height);
                y += height;
            }

            menuPanel.SuspendLayout();
            try
            {
                Set(_topMenuRow, geometry.TopMenuHeight);
                Set(_sepTop, MainWindowLayoutPolicy.SeparatorHeight);
                Set(middleRegion, geometry.MiddleRegionHeight);
                Set(_sepMid, MainWindowLayoutPolicy.SeparatorHeight);
                Set(topRegion, geometry.TitleSortHeight);
                Set(bottomRegion, geometry.CategoryStripHeight);
            }
            finally { menuPanel.ResumeLayout(performLayout: true); }

            // The right-hand light is hidden and given zero width before the rows inside the bands
            // are positioned.
            topRightLight.Visible = false;
            topRightLight.Width = 0;
            LayoutTopMenuRow();
            PositionMiddleButtons();
            PositionLibraryStatus();
            PositionLibraryCategories();
        }

        /// <summary>
        /// Lays the category buttons out in equal thirds of the strip to the right of topLeft. With
        /// a strip 1000 wide and topLeft 250, the buttons start at 250, each cell is 250, and each
        /// button is 246 wide, which leaves room for its 2-pixel side margins.
        /// </summary>
        private void PositionLibraryCategories()
        {
            if (_categoryChoices is null || bottomRegion is null) return;
            // The clamp keeps at least one pixel of width when the strip is wider than zero; a
            // zero-width strip gives left 0 and width 0.
            int left = Math.Clamp(topLeft.Width, 0, Math.Max(0, bottomRegion.ClientSize.Width - 1));
            int width = bottomRegion.ClientSize.Width - left;
            _categoryChoices.SetBounds(left, 0, width, bottomRegion.ClientSize.Height);
            _categoryChoices.Padding = Padding.Empty;
            _categoryChoices.SuspendLayout();
            try
            {
                int cellWidth = Math.Max(1, width / 3);
                foreach (var button in _categoryButtons.Values)
                {
                    button.AutoSize = false;
                    // The third is taken whatever the number of categories; AutoSize is turned off
                    // so that the fixed width holds.
                    button.Width = Math.Max(1, cellWidth - 4);
                    button.Height = Math.Max(1, bottomRegion.ClientSize.Height - 2);
                    button.TextAlign = ContentAlignment.MiddleCenter;
                }
            }
            finally { _categoryChoices.ResumeLayout(performLayout: true); }
        }

        /// <summary>
        /// Records that the user picked the category, highlights its button, reapplies the current
        /// search without selecting the first result and refreshes the unidentified view.
        /// </summary>
        private void SelectLibraryCategory(LibraryCategory category)
        {
            _libraryCategoryChosenByUser = true;
            _libraryCategory = category;
            UpdateLibraryCategoryButtons();
            ApplyLibrarySearch(_titleSearchQuery, selectFirst: false);
            RefreshUnidentifiedLibraryView();
        }

        /// <summary>
        /// Only the button for the current category is drawn white on blue; all others are silver
        /// on a transparent background.
        /// </summary>
        private void UpdateLibraryCategoryButtons()
        {
            foreach (var pair in _categoryButtons)
            {
                bool selected = pair.Key == _libraryCategory;
                pair.Value.ForeColor = selected ? Color.White : Color.Silver;
                pair.Value.BackColor = selected ? Color.FromArgb(25, 85, 125) : Color.Transparent;
            }
        }

        /// <summary>
        /// The list and its heading are created in the card container the first time the
        /// Unidentified category is shown, and are then only shown or hidden.
        /// </summary>
        private void RefreshUnidentifiedLibraryView()
        {
            if (cardContainer is null || cardContainer.IsDisposed)
                return;

            bool selected = _libraryCategory == LibraryCategory.Unidentified;
            if (_unidentifiedLibraryList is null && selected)
            {
                _unidentifiedLibraryList = new ListView
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    BackColor = Color.FromArgb(20, 23, 28),
                    ForeColor = Color.Gainsboro,
                    Font = new Font("Segoe UI", 10F),
                    BorderStyle = BorderStyle.None
                };
                _unidentifiedLibraryList.Columns.Add(UiText.T("Title"), 200);
                _unidentifiedLibraryList.Columns.Add(UiText.T("Status"), 250);
                _unidentifiedLibraryList.Columns.Add(UiText.T("Local file"), 400);
                cardContainer.Controls.Add(_unidentifiedLibraryList);

                _unidentifiedLibraryHeading = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 68,
                    Text = UiText.T("Unidentified media files"),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(24, 0, 0, 0),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(20, 23, 28),
                    Font = new Font("Segoe UI", 18F, FontStyle.Bold)
                };
                cardContainer.Controls.Add(_unidentifiedLibraryHeading);
            }
            if (_unidentifiedLibraryList is null) return;
            if (_unidentifiedLibraryHeading is not null)
                _unidentifiedLibraryHeading.Height = Math.Max(1, (cardContainer.Controls.OfType<TitleCard>().FirstOrDefault()?.Height ?? 136) / 2);
            _unidentifiedLibraryList.Visible = selected;
            if (_unidentifiedLibraryHeading is not null) _unidentifiedLibraryHeading.Visible = selected;
            // Lifecycle data is read only while the category is shown and an active root is set.
            if (!selected || string.IsNullOrWhiteSpace(_activeLifecycleRoot)) return;
            var unidentified = LifecycleStore.Read(_activeLifecycleRoot, LibraryProcessingState.Unidentified);
            // The signature joins each item's key, reason and fingerprint. When it is unchanged,
            // the list is not rebuilt, which keeps the current rows and selection.
            string signature = string.Join(
                "|",
                unidentified.Select(item => item.Key + ":" + item.Reason + ":" + item.Fingerprint));
            if (signature == _unidentifiedRowsSignature) return;
            _unidentifiedRowsSignature = signature;
            _unidentifiedLibraryList.BeginUpdate();
            try
            {
                _unidentifiedLibraryList.Items.Clear();
                foreach (var item in unidentified)
                {
                    // Each item adds one row per file path in its structure, and every row repeats
                    // the title and reason.
                    foreach (string path in LibraryLifecycleStore.Paths(item.Structure))
                        _unidentifiedLibraryList.Items.Add(new ListViewItem([item.Structure.SeriesTitle, item.Reason, path]));
                }
            }
            finally { _unidentifiedLibraryList.EndUpdate(); }
        }

        /// <summary>
        /// Marks as rejected every lifecycle entry whose requested title and media type match,
        /// ignoring case. Movies must also match the year and, when a folder is given, the
        /// requested folder. Each entry is saved, and its paths are collected so the matching cards
        /// can be found.
        /// </summary>
        private void RejectSuggestedLibraryMatch(
            string root,
            string requestedTitle,
            string mediaType,
            int? year = null,
            string? folder = null)
        {
            var store = new LibraryLifecycleStore();
            var rejectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in store.Read(root).Where(x =>
                         string.Equals(x.RequestedTitle, requestedTitle, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(x.Structure.MediaType, mediaType, StringComparison.OrdinalIgnoreCase) &&
                         (!x.Structure.IsMovie ||
                          (x.Structure.ReleaseYear == year &&
                           (string.IsNullOrWhiteSpace(folder) ||
                            string.Equals(x.RequestedFolder, folder, StringComparison.OrdinalIgnoreCase))))))
            {
                LibraryLifecycleStore.RejectSuggestedMatch(state);
                store.Save(root, state);
                rejectedPaths.UnionWith(LibraryLifecycleStore.Paths(state.Structure));
            }

            // The card of the match chosen earlier is taken down (on the UI thread; a change
            // rebuild rejects from its worker). When it was the selected title, the info panel
            // goes to the top card, as after an import.
            Action takeDown = () =>
            {
                // A card counts as rejected when any of its paths is in the rejected set, compared
                // without regard to case.
                Func<TitleCard, bool> rejected = card => LibraryLifecycleStore.Paths(card.Structure).Any(rejectedPaths.Contains);
                // The selection is cleared before removal; a stale id would block
                // AutoSelectTopTitleCardIfIdle from choosing a new top card.
                if (cardContainer != null && cardContainer.Controls.OfType<TitleCard>().Any(card => rejected(card) && card.Structure?.SeriesId == _selectedPreviewSeriesId))
                    _selectedPreviewSeriesId = null;
                RemoveTitleCards(rejected);
                AutoSelectTopTitleCardIfIdle();
            };
            // Calls from a worker thread are posted to the UI thread; calls on the UI thread run
            // at once.
            if (InvokeRequired) BeginInvoke(takeDown);
            else takeDown();
        }

        /// <summary>
        /// True when any user-rejected entry that is not a movie has the same requested title,
        /// ignoring case.
        /// </summary>
        private static bool IsRejectedLibraryGroup(string root, string requestedTitle)
            => new LibraryLifecycleStore().Read(root).Any(x =>
                x.MatchRejectedByUser &&
                !x.Structure.IsMovie &&
                string.Equals(x.RequestedTitle, requestedTitle, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Removes, in place, every structure that shares any path with a user-rejected lifecycle
        /// entry, movie or not. Paths are compared without regard to case.
        /// </summary>
        private static void RemoveRejectedLibraryStructures(string root, List<SeriesStructure> structures)
        {
            var rejectedPaths = new HashSet<string>(
                new LibraryLifecycleStore().Read(root)
                    .Where(x => x.MatchRejectedByUser)
                    .SelectMany(x => LibraryLifecycleStore.Paths(x.Structure)),
                StringComparer.OrdinalIgnoreCase);
            structures.RemoveAll(x => LibraryLifecycleStore.Paths(x).Any(rejectedPaths.Contains));
        }
    }
}
