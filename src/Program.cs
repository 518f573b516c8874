using System.Text.Json;
using SolriRen.Services;

namespace SolriRen;

internal static class Program
{
    /// <summary>
    /// Set when a change (such as the interface language) needs a fresh main window; the window
    /// then closes the application and Main opens a new one with the settings read again.
    /// </summary>
    internal static bool RestartRequested { get; set; }

    private static string LaunchRequestsDir => Path.Combine(TalvelioPaths.AppDataDir, "launch-requests");

    [STAThread]
    private static void Main(string[] args)
    {
        string? launchPath = args.FirstOrDefault(arg => !string.IsNullOrWhiteSpace(arg));
        ExternalLaunchRequest request = launchPath is null
            ? new ExternalLaunchRequest { Mode = ExternalLaunchMode.Activate }
            : new ExternalLaunchRequest { Mode = ExternalLaunchMode.Play, Paths = { Path.GetFullPath(launchPath) } };

        using FileStream? instanceLock = TryTakeInstanceLock();
        if (instanceLock is null)
        {
            // Another window runs: it takes the request and this start ends.
            if (TryHandOver(request)) return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The background licence refresh and update check below read the backend from the settings.
        AppSettingsStore.Load();
        EntitlementService.InitializeFromDisk();
        AiSettingsProGate.Install();
        TalvelioDialogPolish.Install();
        UpdateSettingsIntegration.Install();
        PlaybackAnalytics.StartBackgroundFlush();
        _ = Task.Run(ProPurchaseCoordinator.RefreshOrResumeAsync);
        _ = Task.Run(() => ClientUpdateService.CheckAsync(CancellationToken.None));

        do
        {
            RestartRequested = false;
            AppSettingsStore.Load();
            UiText.Initialize(AppSettingsStore.Current.InterfaceLanguage);
            using var form = new Form1();
            AdBannerService.Start(form);
            if (launchPath is not null)
            {
                form.Shown += async (_, _) => await form.HandleExternalLaunchAsync(request);
                launchPath = null;
            }
            using var requests = WatchLaunchRequests(form);
            Application.Run(form);
        }
        while (RestartRequested);
    }

    /// <summary>
    /// A lock on a file in the data folder marks the running window (a byte-range lock, which
    /// holds between processes on Windows and under Mono alike). Null when another start holds it.
    /// </summary>
    private static FileStream? TryTakeInstanceLock()
    {
        FileStream? stream = null;
        try
        {
            Directory.CreateDirectory(TalvelioPaths.AppDataDir);
            stream = new FileStream(Path.Combine(TalvelioPaths.AppDataDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            stream.Lock(0, 1);
            return stream;
        }
        catch (IOException)
        {
            stream?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Leaves the request in the data folder for the running window to pick up.
    /// </summary>
    private static bool TryHandOver(ExternalLaunchRequest request)
    {
        try
        {
            Directory.CreateDirectory(LaunchRequestsDir);
            string path = Path.Combine(LaunchRequestsDir, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(request));
            File.Move(path + ".tmp", path + ".json");
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("Launch request could not be handed to the running window.", ex);
            return false;
        }
    }

    /// <summary>
    /// Hands the requests later starts leave in the data folder to the window, oldest first.
    /// </summary>
    private static System.Windows.Forms.Timer WatchLaunchRequests(Form1 form)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += async (_, _) =>
        {
            if (!Directory.Exists(LaunchRequestsDir)) return;
            foreach (FileInfo file in new DirectoryInfo(LaunchRequestsDir).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
            {
                ExternalLaunchRequest? request = null;
                try
                {
                    request = JsonSerializer.Deserialize<ExternalLaunchRequest>(File.ReadAllText(file.FullName));
                    file.Delete();
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Write("Launch request could not be read: " + file.Name, ex);
                    try { file.Delete(); } catch { }
                }
                if (request is not null && !form.IsDisposed)
                    await form.HandleExternalLaunchAsync(request);
            }
        };
        timer.Start();
        return timer;
    }
}
