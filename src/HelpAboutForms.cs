/*
 * Builds two modal dark dialogs in code: a resizable, scrollable help window and a fixed-layout
 * About window. ShowHelp hands its text to ShowContent, which adds a scroll body and a footer of
 * action buttons, while ShowAbout places its labels, credits block and links at absolute
 * positions. In both, one Close button is also the Accept and Cancel button, so Enter and Esc
 * close the dialog too, and the form is disposed when ShowDialog returns.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolriRen;

internal static class HelpAboutForms
{
    public static void ShowHelp(IWin32Window owner)
    {
        // Passes logs as true, so the footer gets the log-folder button. The raw string literal
        // drops indentation up to its closing quotes, so every section starts at the left edge.
        ShowContent(
            owner,
            "Help",
            """
            GETTING STARTED
            Open Settings > Library, choose the common parent folder that contains your movies and series, save the setting, then use Rescan Library. DraviVex builds the library from your local media files.

            LIBRARY & RESCANNING
            Use Rescan Library after adding, removing or renaming media files. Search filters the visible library by title. ABC and Latest change the library order without changing your files.

            MATCHING / CORRECTING A TITLE
            If DraviVex cannot identify a title confidently, use Title Selection and choose the correct result. Correcting a match updates the title card and metadata used by the library.

            PLAYING MOVIES & EPISODES
            For a series, choose a season and episode, then press the circular play control. The season and episode rows can be scrolled with their arrow controls. Use the seek bar to move through the video.

            MINI PLAYER
            The center control plays or pauses. The fullscreen control opens the video in fullscreen. The mini player keeps playback available while you continue browsing the library.

            ONLINE SUBTITLES
            Choose your Primary and Secondary subtitle languages in Settings. When you request subtitles, DraviVex searches the Primary language first and can fall back to the Secondary language when needed.

            AI SUBTITLES – PRO
            Talvelio Pro can create subtitles locally when a suitable online subtitle is not available, or when you explicitly choose AI subtitles. The first AI use may require an additional download. AI subtitle generation and supported-language translation run locally on your computer; your media is not uploaded for AI subtitle generation.

            WATCH HISTORY – PRO
            Watch progress works automatically. Talvelio Pro unlocks the full History view with browsing, filtering and the additional history tools available in the app.

            TALVELIO PRO
            Activate one Pro license on up to 3 computers. After activation, Pro continues to work offline on that computer. Pro includes AI subtitles and translation, full Watch History and removes the Free-edition banner when advertising is enabled.

            RESUME PLAYBACK
            When Resume Playback is enabled in Settings, reopening unfinished media continues from its saved position. The watched threshold in Settings determines when an item is considered completed.

            FULLSCREEN CONTROLS
            Space: play/pause  •  Esc: return  •  Left/Right: seek 10 seconds  •  Up/Down: volume.

            TROUBLESHOOTING
            If new files do not appear, run Rescan Library. If artwork or metadata looks stale, try the relevant cache refresh option in Settings. The Open Log Folder button below opens diagnostic logs that can help with support requests.

            SUPPORT
            For support, contact info@mediaplayer.example.
            """,
            true);
    }

    public static void ShowAbout(IWin32Window owner)
    {
        // Version, runtime and OS strings are read once when the dialog opens and baked into the
        // label text.
        string version = ClientUpdateService.CurrentVersionString;
        string runtime = RuntimeInformation.FrameworkDescription;
        string os = RuntimeInformation.OSDescription;
        // One accent color is shared by the title, the credits strip and heading, and the name in
        // every credit row.
        Color accent = Color.FromArgb(83, 177, 238);

        using Form form = new()
        {
            Text = UiText.T("About"),
            BackColor = Color.FromArgb(18, 18, 18),
            ForeColor = Color.White,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(650, 692),
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            Font = new Font("Segoe UI", 10.5f)
        };

        Label title = new()
        {
            Text = $"DRAVIVEX  {version}",
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 20, FontStyle.Bold),
            AutoSize = true,
            Left = 28,
            Top = 24
        };

        // Sizing is fixed rather than automatic: the text wraps within 590 pixels and is cut off
        // past 215, ending at 293, above the credits panel at 310.
        Label body = new()
        {
            Left = 30,
            Top = 78,
            Width = 590,
            Height = 215,
            ForeColor = Color.Gainsboro,
            Text =
                $"{UiText.Format("Version {0}", version)}\r\n\r\n" +
                $"{UiText.T("A local TV-series/media library and player.")}\r\n\r\n" +
                $"{UiText.Format("Runtime: {0}", runtime)}\r\n" +
                $"{UiText.Format("Platform: {0}", os)}\r\n\r\n" +
                $"Copyright © 2026"
        };

        Panel credits = new()
        {
            Left = 30,
            Top = 310,
            Width = 590,
            Height = 158,
            BackColor = Color.FromArgb(24, 24, 24)
        };
        // A 3-pixel strip, as tall as the credits panel, marks its left edge in the accent color.
        credits.Controls.Add(new Panel
        {
            Left = 0,
            Top = 0,
            Width = 3,
            Height = credits.Height,
            BackColor = accent
        });
        credits.Controls.Add(new Label
        {
            Text = UiText.T("CREDITS"),
            Left = 18,
            Top = 13,
            AutoSize = true,
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
        });
        // Rows sit 25 pixels apart, starting 45 pixels down, below the heading. Each row is 22
        // pixels tall, so the last one ends at 142 inside the 158-pixel panel.
        AddCreditRow(credits, "created by", "Mira Holt", 45, accent);
        AddCreditRow(credits, "core programming:", "Dan Verro", 70, accent);
        AddCreditRow(credits, "engineering:", "Lena Park", 95, accent);
        AddCreditRow(credits, "design:", "Tomas Reed", 120, accent);

        LinkLabel email = new()
        {
            Text = "info@mediaplayer.example",
            LinkColor = Color.FromArgb(105, 190, 246),
            ActiveLinkColor = Color.White,
            AutoSize = true,
            Left = 30,
            Top = 500
        };
        // Both links open through the shell, so the system's default mail client or browser
        // handles them.
        email.LinkClicked += (_, __) => OpenExternal("mailto:info@mediaplayer.example");

        LinkLabel site = new()
        {
            Text = "mediaplayer.example",
            LinkColor = Color.FromArgb(105, 190, 246),
            ActiveLinkColor = Color.White,
            AutoSize = true,
            Left = 30,
            Top = 532
        };
        site.LinkClicked += (_, __) => OpenExternal("https://mediaplayer.example");

        // DialogResult OK makes a click end ShowDialog without any Click handler.
        StyledSettingsButton close = new(ButtonTone.Secondary)
        {
            Text = UiText.T("Close"),
            Width = 100,
            Height = 36,
            Left = 520,
            Top = 586,
            DialogResult = DialogResult.OK
        };

        form.Controls.Add(title);
        form.Controls.Add(body);
        form.Controls.Add(credits);
        form.Controls.Add(email);
        form.Controls.Add(site);
        form.Controls.Add(close);
        form.AcceptButton = close;
        form.CancelButton = close;
        TalvelioDialogPolish.Mark(form, "About", false, true);
        // ShowDialog blocks until Close, Enter or Esc ends it. The using declaration then disposes
        // the form along with its child controls.
        form.ShowDialog(owner);
    }

    /// <summary>
    /// Adds a role label and a name label side by side at the given top. Only the role goes through
    /// UiText.T, so names appear exactly as passed.
    /// </summary>
    private static void AddCreditRow(
        Control parent,
        string role,
        string name,
        int top,
        Color accent)
    {
        parent.Controls.Add(new Label
        {
            Text = UiText.T(role),
            Left = 18,
            Top = top,
            Width = 155,
            Height = 22,
            ForeColor = Color.FromArgb(175, 175, 175),
            TextAlign = ContentAlignment.MiddleLeft
        });
        parent.Controls.Add(new Label
        {
            Text = name,
            Left = 176,
            Top = top,
            Width = 220,
            Height = 22,
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        });
    }

    /// <summary>
    /// UseShellExecute must be true for the shell to resolve a URL or mailto target to its
    /// registered handler. Any exception while starting it is caught and ignored, so a click never
    /// throws out of the dialog.
    /// </summary>
    private static void OpenExternal(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds and shows a resizable text dialog. The logs and data flags each add one footer button
    /// that opens a folder through SettingsForm.OpenFolder.
    /// </summary>
    private static void ShowContent(IWin32Window owner, string title, string content, bool logs, bool data = false)
    {
        using Form form = new()
        {
            Text = title,
            BackColor = Color.FromArgb(18, 18, 18),
            ForeColor = Color.White,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(700, 700),
            MinimumSize = new Size(560, 480),
            MinimizeBox = false,
            MaximizeBox = false
        };

        // Right-to-left flow puts the first control added, Close, at the right end. The optional
        // buttons follow to its left in the order they are added.
        FlowLayoutPanel footer = new()
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(17, 19, 24),
            WrapContents = false
        };
        StyledSettingsButton close = new(ButtonTone.Secondary) { Text = UiText.T("Close"), Width = 104, Height = 38, DialogResult = DialogResult.OK };
        footer.Controls.Add(close);

        if (logs)
        {
            StyledSettingsButton openLogs = new(ButtonTone.Secondary) { Text = UiText.T("Open Log Folder"), Width = 142, Height = 38 };
            openLogs.Click += (_, __) => SettingsForm.OpenFolder(TalvelioPaths.LogsDir);
            footer.Controls.Add(openLogs);
        }

        if (data)
        {
            StyledSettingsButton openData = new(ButtonTone.Secondary) { Text = UiText.T("Open Application Data Folder"), Width = 208, Height = 38 };
            openData.Click += (_, __) => SettingsForm.OpenFolder(TalvelioPaths.AppDataDir);
            footer.Controls.Add(openData);
        }

        Panel body = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 18, 18),
            Padding = new Padding(14, 14, 10, 10)
        };

        TalvelioScrollPanel scroll = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(24, 24, 24),
            Padding = new Padding(20, 18, 38, 18)
        };
        body.Controls.Add(scroll);

        // UseMnemonic is off so an ampersand in the text, as in a section heading, shows literally
        // instead of underlining the next letter. AutoSize is off because UpdateTextWidth sets the
        // size.
        Label text = new()
        {
            Text = content,
            UseMnemonic = false,
            AutoSize = false,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(228, 232, 238),
            Font = new Font("Segoe UI", 10.5f),
            Location = new Point(20, 18),
            TextAlign = ContentAlignment.TopLeft
        };
        scroll.Controls.Add(text);

        // Wraps the label to the scroll panel's client width minus its 38-pixel right padding and
        // 40 more, never narrower than 220. Example: a client width of 640 gives 640 - 38 - 40 =
        // 562 pixels.
        void UpdateTextWidth()
        {
            int width = Math.Max(220, scroll.ClientSize.Width - scroll.Padding.Right - 40);
            // A proposed height of zero leaves the height unbounded, so the label grows downward
            // with its wrapped text instead of widening.
            text.Size = text.GetPreferredSize(new Size(width, 0));
        }

        scroll.Resize += (_, __) => UpdateTextWidth();
        // Whenever the label changes size, the scroll extent becomes its bottom plus 20 pixels, so
        // the last lines can be scrolled into view. The width stays 0, so only height sets a
        // minimum.
        text.SizeChanged += (_, __) =>
        {
            scroll.AutoScrollMinSize = new Size(0, text.Bottom + 20);
        };
        // Runs once after both handlers are attached, so the initial sizing also sets the scroll
        // extent.
        UpdateTextWidth();
        // WinForms docks controls from the end of the collection backwards. Adding body before
        // footer lets the footer claim the bottom strip first and the Fill body take what is left;
        // in the opposite order the body would cover the footer.
        form.Controls.Add(body);
        form.Controls.Add(footer);
        form.AcceptButton = close;
        form.CancelButton = close;
        TalvelioDialogPolish.Mark(form, title, false, false);
        // Once the form is visible, focus moves to Close and the scroll panel is asked for
        // vertical position 0, so the text opens at its start.
        form.Shown += (_, __) =>
        {
            form.ActiveControl = close;
            close.Focus();
            scroll.SetVerticalScroll(0);
        };
        form.ShowDialog(owner);
    }
}
