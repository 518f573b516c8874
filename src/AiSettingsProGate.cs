/*
 * Adjusts the settings window after it appears. A process-wide message filter spots a SettingsForm
 * being shown and queues Apply on that form's UI thread. Apply finds the AI page by its heading
 * label, rewrites chosen label, checkbox and button texts, swaps a legacy translation card for a
 * language catalog card, and adds a Pro status card. It then records each interactive control's
 * Enabled state, which RefreshAccess combines with entitlement, again whenever EntitlementService
 * raises Changed. Per-form state sits in a ConditionalWeakTable keyed by the form, which marks the
 * form as processed.
 */
using System.Runtime.CompilerServices;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;

namespace SolriRen;

internal static class AiSettingsProGate
{
    private const int WmShowWindow = 0x0018;
    private const int WmWindowPosChanged = 0x0047;

    /// <summary>
    /// An entry here is the "already applied" marker that both Apply and the message filter check;
    /// being a weak table, it does not by itself keep a closed form alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SettingsForm, AppliedState> Applied = new();
    private static bool _installed;

    /// <summary>
    /// Idempotent: the flag means a second call adds no second filter.
    /// </summary>
    internal static void Install()
    {
        if (_installed)
            return;
        _installed = true;
        Application.AddMessageFilter(new SettingsMessageFilter());
    }

    private static void Apply(SettingsForm form)
    {
        // More than one Apply can be queued for the same form before the first one runs, so every
        // call after the first returns here.
        if (form.IsDisposed || Applied.TryGetValue(form, out _))
            return;

        FlowLayoutPanel? page = FindAiPage(form);
        // No state is recorded when the page isn't found, so a later show message gets another
        // attempt.
        if (page is null)
            return;

        AppliedState state = new(form, page);
        // The state is registered before any UI change, so an Apply queued meanwhile returns
        // early.
        Applied.Add(form, state);

        // Replacement values are never keys, so running this a second time changes only labels
        // that still carry the old wording.
        SanitizeSettingsCopy(form, page);
        ReplaceLegacyTranslationCard(page, state);
        AddProStatusCard(page, state);
        // Runs after the legacy card is removed, so its disposed controls are never recorded. The
        // injected cards hold only labels and panels, so none of their controls are gated.
        CaptureInteractiveControls(page, state);
        RefreshAccess(state);
        SanitizeSettingsCopy(form, page);
        HookStatusRefresh(page);

        page.Resize += (_, _) => LayoutInjectedCards(state);
        EntitlementService.Changed += state.EntitlementChangedHandler;
        // The event is static and its handler reaches the form through the state, so unsubscribing
        // on dispose stops it firing for a dead form and stops it holding the form.
        form.Disposed += (_, _) => EntitlementService.Changed -= state.EntitlementChangedHandler;
    }

    private static FlowLayoutPanel? FindAiPage(Control root)
    {
        // Depth-first pre-order, so an outer matching panel wins over one nested inside it.
        foreach (Control candidate in Descendants(root))
        {
            if (candidate is not FlowLayoutPanel flow)
                continue;
            // Only the panel's direct Label children are checked, not nested ones.
            bool hasAiHeading = flow.Controls.OfType<Label>()
                .Any(label => string.Equals(label.Text, "AI & Translation", StringComparison.Ordinal));
            if (hasAiHeading)
                return flow;
        }

        return null;
    }

    private static void SanitizeSettingsCopy(SettingsForm form, FlowLayoutPanel aiPage)
    {
        // Keys must match the existing text exactly (ordinal); any change to the source wording
        // silently stops an entry from applying.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Set preferred languages, download behavior and renderer appearance."] =
                "Set preferred languages, download behavior and subtitle appearance.",
            ["These are bounded renderer options only. They cannot affect media recognition, playback identity or Watch History."] =
                "Customize how subtitles look during playback.",
            ["Subtitle renderer changes are persisted immediately after Save. If an already-playing video keeps the old renderer style, the next playback session will use the new settings."] =
                "Subtitle appearance changes are saved when you choose Save. An already-playing video may apply them on the next playback session.",
            ["Inspect local AI components and control only safe runtime preferences."] =
                "Manage AI subtitles, translation, and local storage.",
            ["AI subtitle engine"] = "AI subtitles",
            ["AI helpers run as separate low-priority processes. Disabling GPU preference never disables AI subtitles; it only forces the CPU fallback when available."] =
                "AI subtitles are created locally on this device. Your media is not uploaded for AI subtitle generation.",
            ["Service configuration"] = "Connectivity",
            ["Core service endpoints are managed by DraviVex and are intentionally not user-editable. This prevents accidental loss of metadata, licensing or history connectivity."] =
                "Online services are configured automatically by DraviVex.",
            ["Developer builds can still use documented environment-variable overrides. Normal users never need to configure server or image URLs."] =
                "No manual network configuration is required.",
            ["Pro is verified locally from a signed entitlement, so an activated computer keeps working offline."] =
                "After activation, Talvelio Pro continues to work offline on this computer.",
            ["Deactivation is online-only because it frees a device slot on the Talvelio server."] =
                "An internet connection is required to deactivate this computer and free a device slot.",
        };

        // Scans the whole form, not just the AI page, so matching texts on other pages are
        // rewritten too.
        foreach (Label label in Descendants(form).OfType<Label>())
        {
            if (replacements.TryGetValue(label.Text, out string? replacement))
                label.Text = replacement;
        }

        foreach (CheckBox check in Descendants(form).OfType<CheckBox>())
        {
            if (string.Equals(check.Text, "Prefer GPU acceleration when an audited GPU runtime is installed", StringComparison.Ordinal))
                check.Text = UiText.T("Prefer hardware acceleration when available");
        }

        // Buttons are hidden, not removed, so any handlers they have stay attached.
        foreach (Button button in Descendants(form).OfType<Button>().ToArray())
        {
            if (button.Text is "Open AI components folder" or "Open language pack folder")
                button.Visible = false;
        }

        RefreshUserFacingAiStatus(aiPage);
    }

    private static void HookStatusRefresh(FlowLayoutPanel page)
    {
        // Takes the first match in depth-first order; if there is none, the status label is only
        // refreshed by SanitizeSettingsCopy.
        Button? refreshButton = Descendants(page)
            .OfType<Button>()
            .FirstOrDefault(button => string.Equals(button.Text, "Refresh status", StringComparison.Ordinal));
        if (refreshButton is null)
            return;

        // Handlers run in subscription order, so this runs after any Click handlers added earlier,
        // and its text is what remains.
        refreshButton.Click += (_, _) => RefreshUserFacingAiStatus(page);
    }

    private static void RefreshUserFacingAiStatus(Control page)
    {
        // After the first rewrite the label starts with "AI subtitles:", so later refreshes find
        // the same label again.
        Label? status = Descendants(page)
            .OfType<Label>()
            .FirstOrDefault(label => label.Text.StartsWith("Speech-to-text:", StringComparison.Ordinal) ||
                                     label.Text.StartsWith("AI subtitles:", StringComparison.Ordinal) ||
                                     label.Text.Contains("Acceleration:", StringComparison.Ordinal) ||
                                     label.Text.Contains("English → Hungarian:", StringComparison.Ordinal));
        if (status is not null)
            status.Text = BuildUserFacingAiStatusText();
    }

    private static string BuildUserFacingAiStatusText()
    {
        AiSubtitleRuntimePaths paths = AiSubtitleRuntimeLocator.Resolve();
        bool transcriptionReady = AiSubtitleRuntimeLocator.PreferGpuWhisperIfAvailable(paths).TranscriptionReady;
        bool translationReady = AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths)
            .Ready(paths.CTranslate2TranslatorPath, paths.SentencePieceEncodePath, paths.SentencePieceDecodePath);
        // Example: transcription ready, multilingual not ready, Hungarian ready gives "AI
        // subtitles: Ready\nTranslation: Limited translation support available".
        string subtitles = transcriptionReady ? "Ready" : "Additional download required";
        string translation = translationReady
            ? "Ready for all supported languages"
            : paths.HungarianTranslationReady
                ? "Limited translation support available"
                : "Additional download required";
        return "AI subtitles: " + subtitles + "\nTranslation: " + translation;
    }

    private static void ReplaceLegacyTranslationCard(FlowLayoutPanel page, AppliedState state)
    {
        // Looks only at SettingsCards placed directly on the page, matching either heading at any
        // depth inside the card.
        SettingsCard? legacyCard = page.Controls.OfType<SettingsCard>()
            .FirstOrDefault(card => HasDirectOrNestedLabel(card, "Translation language packs") ||
                                    HasDirectOrNestedLabel(card, "AI subtitle translation"));

        // The catalog takes the legacy card's slot; with none, it goes third (index 2), or last if
        // the page has fewer than two controls.
        int insertIndex = legacyCard is null ? Math.Min(2, page.Controls.Count) : page.Controls.GetChildIndex(legacyCard);
        if (legacyCard is not null)
        {
            page.Controls.Remove(legacyCard);
            // Removing a control from Controls does not dispose it, so it is disposed explicitly.
            legacyCard.Dispose();
        }

        SettingsCard catalog = BuildLanguageCatalogCard();
        state.CatalogCard = catalog;
        page.Controls.Add(catalog);
        // After Add, Count is at least 1, so the clamp range stays valid. Example: legacy at index
        // 3 of 6 controls; remove leaves 5, add makes 6, and the catalog is placed at 3.
        page.Controls.SetChildIndex(catalog, Math.Clamp(insertIndex, 0, page.Controls.Count - 1));
    }

    private static SettingsCard BuildLanguageCatalogCard()
    {
        // Starts at a fixed 650 width; LayoutInjectedCards stretches it with the page.
        SettingsCard card = new()
        {
            Width = 650,
            Height = 326,
            Margin = new Padding(0, 0, 0, 14),
            Padding = new Padding(20, 16, 20, 16)
        };
        Label title = new()
        {
            Text = UiText.T("AI subtitles & translation"),
            UseMnemonic = false,
            ForeColor = Color.FromArgb(235, 239, 245),
            Font = new Font("Segoe UI Semibold", 12F),
            Left = 20,
            Top = 16,
            Height = 25,
            Width = 580
        };
        card.Controls.Add(title);

        Label body = new()
        {
            Text = UiText.T("Create subtitles and translations locally on this device. Your media is not uploaded for AI subtitle generation."),
            ForeColor = Color.FromArgb(145, 153, 166),
            Font = new Font("Segoe UI", 9.5F),
            Left = 20,
            Top = 43,
            Height = 38,
            Width = 580
        };
        card.Controls.Add(body);

        // These readiness rows are computed once when the card is built; neither the refresh
        // button hook nor RefreshAccess updates them.
        AiSubtitleRuntimePaths paths = AiSubtitleRuntimeLocator.Resolve();
        bool subtitlesReady = AiSubtitleRuntimeLocator.PreferGpuWhisperIfAvailable(paths).TranscriptionReady;
        bool translationReady = AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths)
            .Ready(paths.CTranslate2TranslatorPath, paths.SentencePieceEncodePath, paths.SentencePieceDecodePath);

        card.Controls.Add(StatusRow(86, "AI SUBTITLES", subtitlesReady ? "READY" : "DOWNLOAD REQUIRED", subtitlesReady));
        card.Controls.Add(StatusRow(124, "TRANSLATION FOR ALL SUPPORTED LANGUAGES", translationReady ? "READY" : "DOWNLOAD REQUIRED", translationReady));

        Label languagesHeading = new()
        {
            Text = $"Supported translation languages ({AiLanguagePackCatalog.Entries.Count})",
            ForeColor = Color.FromArgb(224, 229, 236),
            Font = new Font("Segoe UI Semibold", 9.5F),
            Left = 20,
            Top = 174,
            Height = 22,
            Width = 580
        };
        card.Controls.Add(languagesHeading);

        // The heading count and this list come from the same catalog entries, so they stay
        // consistent.
        string languageList = string.Join(", ", AiLanguagePackCatalog.Entries.Select(entry => entry.DisplayName));
        Label languages = new()
        {
            Text = languageList,
            ForeColor = Color.FromArgb(145, 153, 166),
            Font = new Font("Segoe UI", 8.8F),
            Left = 20,
            Top = 199,
            Height = 74,
            Width = 580
        };
        card.Controls.Add(languages);

        Label note = new()
        {
            Text = UiText.T("English subtitles can be created directly. Other supported languages use the local translation feature when available."),
            ForeColor = Color.FromArgb(126, 137, 152),
            Font = new Font("Segoe UI", 8.7F),
            Left = 20,
            Top = 277,
            Height = 34,
            Width = 580
        };
        card.Controls.Add(note);

        card.Resize += (_, _) => LayoutCatalogCard(card);
        LayoutCatalogCard(card);
        return card;
    }

    private static Panel StatusRow(int top, string caption, string status, bool ready)
    {
        // The caption (390) and status (185) labels are docked to opposite sides, so widening the
        // row only widens the gap between them.
        return new Panel()
        {
            Left = 20,
            Top = top,
            Height = 34,
            Width = 580,
            BackColor = Color.FromArgb(17, 20, 25),
            Controls =
            {
                new Label()
                {
                    Text = caption,
                    Dock = DockStyle.Left,
                    Width = 390,
                    Padding = new Padding(10, 0, 0, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(126, 137, 152),
                    Font = new Font("Segoe UI Semibold", 8.2F)
                },
                new Label()
                {
                    Text = status,
                    Dock = DockStyle.Right,
                    Width = 185,
                    Padding = new Padding(0, 0, 10, 0),
                    TextAlign = ContentAlignment.MiddleRight,
                    ForeColor = ready ? Color.FromArgb(105, 190, 246) : Color.FromArgb(231, 188, 85),
                    Font = new Font("Segoe UI Semibold", 8.7F)
                }
            }
        };
    }

    private static void LayoutCatalogCard(SettingsCard card)
    {
        // Leaves 20 px at each side with a 320 floor. Example: client width 700 gives 660; 300
        // gives 320.
        int usableWidth = Math.Max(320, card.ClientSize.Width - 40);
        foreach (Control child in card.Controls)
        {
            // Left == 20 is the marker for content built by BuildLanguageCatalogCard, status row
            // panels included; anything else keeps its width.
            if (child.Left == 20)
                child.Width = usableWidth;
        }
    }

    private static void AddProStatusCard(FlowLayoutPanel page, AppliedState state)
    {
        SettingsCard card = new()
        {
            Width = 650,
            Height = 96,
            Margin = new Padding(0, 0, 0, 14),
            Padding = new Padding(20, 14, 20, 14)
        };

        Label badge = new()
        {
            Left = 20,
            Top = 14,
            Width = 580,
            Height = 25,
            UseMnemonic = false,
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold)
        };
        Label copy = new()
        {
            Left = 20,
            Top = 42,
            Width = 580,
            Height = 39,
            ForeColor = Color.FromArgb(165, 174, 187),
            Font = new Font("Segoe UI", 9.3F)
        };
        card.Controls.Add(badge);
        card.Controls.Add(copy);
        state.StatusCard = card;
        state.StatusBadge = badge;
        state.StatusCopy = copy;

        // Runs after the catalog card is inserted, so when both land at index 2 this card pushes
        // the catalog to 3 and sits above it.
        int insertIndex = Math.Min(2, page.Controls.Count);
        page.Controls.Add(card);
        page.Controls.SetChildIndex(card, insertIndex);
        card.Resize += (_, _) =>
        {
            int width = Math.Max(320, card.ClientSize.Width - 40);
            badge.Width = width;
            copy.Width = width;
        };
    }

    private static void CaptureInteractiveControls(Control page, AppliedState state)
    {
        foreach (Control control in Descendants(page))
        {
            // ContainsKey keeps the first recorded value, so a state already changed by
            // RefreshAccess is never recorded as the original.
            if (!IsInteractiveAiControl(control) || state.OriginalEnabled.ContainsKey(control))
                continue;
            state.OriginalEnabled[control] = control.Enabled;
        }
    }

    private static bool IsInteractiveAiControl(Control control)
    {
        // Labels are left out, so plain text stays readable; LinkLabel is gated even though it is
        // a kind of Label.
        return control is Button or CheckBox or ComboBox or NumericUpDown or TextBox or LinkLabel;
    }

    private static void RefreshAccess(AppliedState state)
    {
        if (state.Form.IsDisposed)
            return;

        bool isPro = EntitlementService.IsPro;
        // The snapshot lets the dictionary stay untouched while controls are updated.
        foreach ((Control control, bool before) in state.OriginalEnabled.ToArray())
        {
            // Disposed controls are skipped but stay in the dictionary.
            if (control.IsDisposed)
                continue;
            // Both must hold: a control that started disabled stays disabled even for Pro, and
            // when CanModify is false every recorded control is disabled.
            control.Enabled = AiLanguagePackCatalog.CanModify(isPro) && before;
        }

        if (state.StatusBadge is not null)
        {
            state.StatusBadge.Text = isPro ? "TALVELIO PRO ACTIVE · AI & TRANSLATION" : "TALVELIO PRO REQUIRED · PREVIEW MODE";
            state.StatusBadge.ForeColor = isPro ? Color.FromArgb(83, 177, 238) : Color.FromArgb(231, 188, 85);
        }
        if (state.StatusCopy is not null)
        {
            state.StatusCopy.Text = isPro
                ? "AI subtitle generation and translation are available after any required AI download has completed."
                : "You can review supported languages here. Activate Talvelio Pro from the PRO tab to use AI subtitles and translation.";
        }
    }

    private static void LayoutInjectedCards(AppliedState state)
    {
        // Page client width minus its horizontal padding, with a 420 floor. Example: 700 wide with
        // 10 px padding each side gives 680.
        int width = Math.Max(420, state.Page.ClientSize.Width - state.Page.Padding.Horizontal);
        if (state.StatusCard is not null)
            state.StatusCard.Width = width;
        if (state.CatalogCard is not null)
            state.CatalogCard.Width = width;
    }

    private static bool HasDirectOrNestedLabel(Control root, string text)
    {
        return Descendants(root)
            .OfType<Label>()
            .Any(label => string.Equals(label.Text, text, StringComparison.Ordinal));
    }

    /// <summary>
    /// A lazy, recursive pre-order walk; each nesting level adds one iterator, and the tree is read
    /// as it is walked.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in Descendants(child))
                yield return descendant;
        }
    }

    private sealed class AppliedState
    {
        internal AppliedState(SettingsForm form, FlowLayoutPanel page)
        {
            Form = form;
            Page = page;
            // Built once so the same delegate instance can be added and later removed. It may be
            // raised off the UI thread, hence BeginInvoke. An exception from BeginInvoke, such as
            // the handle going away after the check, is swallowed.
            EntitlementChangedHandler = (_, _) =>
            {
                try
                {
                    if (!Form.IsDisposed && Form.IsHandleCreated)
                        Form.BeginInvoke(() => RefreshAccess(this));
                }
                catch
                {
                }
            };
        }

        internal SettingsForm Form { get; }
        internal FlowLayoutPanel Page { get; }
        /// <summary>
        /// Holds each gated control's Enabled value from capture time; RefreshAccess always
        /// combines entitlement with these values, never with the current ones.
        /// </summary>
        internal Dictionary<Control, bool> OriginalEnabled { get; } = new();
        internal SettingsCard? StatusCard { get; set; }
        internal SettingsCard? CatalogCard { get; set; }
        internal Label? StatusBadge { get; set; }
        internal Label? StatusCopy { get; set; }
        internal EventHandler EntitlementChangedHandler { get; }
    }

    private sealed class SettingsMessageFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // WM_SHOWWINDOW with a non-zero WParam means the window is being shown; hides are
            // ignored. Mono's message loop hands filters no WM_SHOWWINDOW: there the first
            // WM_WINDOWPOSCHANGED of a visible form stands in for it.
            bool show = m.Msg == WmShowWindow && m.WParam != IntPtr.Zero;
            // Every other message passes through untouched.
            if (!show && m.Msg != WmWindowPosChanged)
                return false;

            // FromHandle returns null for windows that aren't WinForms controls, so those are
            // skipped by the type test below.
            Control? control = Control.FromHandle(m.HWnd);
            if (control is not SettingsForm form)
                return false;
            // A position change triggers Apply only for a visible form not yet processed; a show
            // message always queues, and Apply itself drops duplicates.
            if (!show && (!form.Visible || Applied.TryGetValue(form, out _)))
                return false;

            try
            {
                // Deferring with BeginInvoke makes Apply run after the current message is handled
                // rather than inside the filter; if the form can't accept the call, the exception
                // is swallowed and no state is recorded.
                form.BeginInvoke(new Action(() => Apply(form)));
            }
            catch
            {
            }
            // Always false, so the message is still dispatched normally.
            return false;
        }
    }
}
