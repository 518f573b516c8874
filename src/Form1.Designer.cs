using SolriRen.Models;

namespace SolriRen;

/// <summary>
/// The main window's controls. Form1 has no designer file: the Build* methods the constructor
/// calls create these (the menu rows in Form1.LibraryLifecycle/Form1.MenuRows, the player surface in
/// Form1.PlaybackAndThumbs, the info and player panels of the left column here).
/// </summary>
public partial class Form1
{
    // Header: the menu panel and its rows, built by BuildMenuPanel.
    private DoubleBufferedPanel menuPanel;
    private DoubleBufferedPanel middleRegion;
    private DoubleBufferedPanel topRegion;
    private DoubleBufferedPanel topLeft;
    private DoubleBufferedPanel topRight;
    private DoubleBufferedPanel topRightDark;
    private DoubleBufferedPanel topRightLight;
    private DoubleBufferedPanel bottomRegion;
    private FadeBlueSeparator _sepTop;
    private FadeBlueSeparator _sepMid;
    private PictureBox _logoBox;
    private MenuTextButton _btnHelp;
    private MenuTextButton _btnInfo;
    private RoundWindowButton _btnMinimize;
    private RoundWindowButton _btnClose;
    private Panel _helpDropPanel;
    private Panel _infoDropPanel;
    private ContextMenuStrip _infoContextMenu;
    private BrowseButton btnSelectFolder;
    private SearchButton btnSearch;
    private ClearSearchButton btnClearSearch;
    private Label lblHeaderTitle;
    private Button btnABC;
    private Button btnLatest;
    private FlowLayoutPanel _categoryChoices;
    private System.Windows.Forms.Timer _libraryStatusTimer;

    // Content: the left column (info above the player) and the card list.
    private GradientFramePanel leftColumnPanel;
    private Panel infoPanel;
    private Panel playerPanel;
    private Control _topLeftInfo;
    private TopLeftInfoPanelControl _topLeftInfoTmdb;
    private TalvelioVerticalScrollbarControl _libraryScrollbar;
    private Label _unidentifiedLibraryHeading;
    private ListView _unidentifiedLibraryList;
    private Panel _advertPanel;
    private PictureBox _advertPictureBox;

    // Player surface, built by BuildPlayerUi.
    private Panel _playerVideoHost;
    private PreviewOverlayHostPanel _playerOverlayHost;
    private Panel panelControls;
    private Button btnPlay;
    private Button btnPause;
    private Button btnStop;
    private ProgressBar progressBarPlayback;
    private Label lblPlaybackInfo;
    private System.Windows.Forms.Timer playbackTimer;
    private System.Windows.Forms.Timer _audioRestoreTimer;
    private MiniPlayerPlaybackOverlayForm _miniPlaybackOverlay;

    // Fullscreen.
    private FullscreenControllerHostForm _fullscreenControllerHost;
    private BottomBarPopupForm _bottomPopupForm;
    private Label _fsStatusLabel;
    private System.Windows.Forms.Timer _fsStatusTimer;
    private Panel _embeddedSurfaceCurtain;
    private Panel _fullscreenSurfaceCurtain;
    private Panel _surfaceRevealCover;
    private Form _overlayForm;

    /// <summary>
    /// The info panel (title, overview and cast of the selected series) and the player panel of
    /// the left column, framed together by EnsureLeftColumnPanel. ResizeAllPanels places them.
    /// </summary>
    private void BuildMainPanels()
    {
        if (infoPanel is null || infoPanel.IsDisposed)
        {
            infoPanel = new DoubleBufferedPanel { BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
            _topLeftInfoTmdb = new TopLeftInfoPanelControl { Dock = DockStyle.Fill };
            infoPanel.Controls.Add(_topLeftInfoTmdb);
            Controls.Add(infoPanel);
        }

        if (playerPanel is null || playerPanel.IsDisposed)
        {
            playerPanel = new DoubleBufferedPanel { BackColor = Color.Black, Margin = Padding.Empty, Padding = Padding.Empty };
            Controls.Add(playerPanel);
        }

        EnsureLeftColumnPanel();
    }
}
