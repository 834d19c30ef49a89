/*
 * Runs the launcher's main window. It restores and saves appearance preferences, themes and
 * animates the decorative layer, and keeps the game client in step with a remote manifest before
 * allowing play. On load, RunStartupUpdateAsync goes through EnsureManifestAsync and
 * CheckFilesAsync, downloads what differs, rechecks, and then handles the launcher's own update;
 * the Check, Update and Launcher Update buttons reuse the same steps. These steps share state: the
 * cached _manifest, the pending _diffs, the separate _launcherDiff, and the _clientVerified and
 * _launcherOutdated flags. SetBusy turns those flags into enabled controls, and it shows the
 * Cancel button while an operation runs. A window built in preview mode skips all network, file
 * and launch work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using NewLauncherBRINOLIO.Models;
using NewLauncherBRINOLIO.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;

namespace NewLauncherBRINOLIO;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts from the system's client-area animation setting. A saved preference read in
    /// InitializeRealmTheme overrides it, and BtnMotion_OnClick toggles it.
    /// </summary>
    private bool _motionEnabled = SystemParameters.ClientAreaAnimation;
    /// <summary>
    /// Key of the active theme. After ApplyRealmTheme it is always one of the LauncherThemes keys,
    /// because unknown input falls back to "original".
    /// </summary>
    private string _themeKey = "original";
    /// <summary>
    /// Set only by the constructor. In preview mode no preferences are read or written, the startup
    /// check never starts and LoginAndLaunchAsync returns at once.
    /// </summary>
    private bool _previewMode;
    /// <summary>
    /// Lets a preview hold the decorative animation still even while motion is enabled.
    /// ConfigurePreview sets it from its animate argument.
    /// </summary>
    private bool _freezePreviewMotion;
    /// <summary>
    /// Stays false until InitializeRealmTheme has filled the theme combo box, so the
    /// SelectionChanged raised by that first index assignment neither reapplies nor saves the
    /// theme.
    /// </summary>
    private bool _themeReady;
    /// <summary>
    /// Per-user JSON file under local application data. It holds the theme, the motion flag and the
    /// client folder, is read once at start and is written by SaveUiPreferences.
    /// </summary>
    private static readonly string UiPreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TELTEVEL", "launcher-ui.json");
    /// <summary>
    /// Each key names a theme dictionary, Themes/{key}.xaml, and every key except "original" also
    /// names a hero image, Assets/Realm/{key}.png. The display names fill the combo box in this
    /// same order, so a combo index is also an index into this array.
    /// </summary>
    public static readonly (string key, string name)[] LauncherThemes =
    [
        ("original", "Celestial"),
        ("christmas", "Winterlight"),
        ("halloween", "Hallow’s Eve"),
        ("happyeaster", "Spring Awakening"),
        ("newyears", "Starlit Celebration"),
        ("valentine", "Heart of the Realm")
    ];
    /// <summary>
    /// Reads saved preferences, fills the theme picker, applies the theme and hooks the window
    /// events that start and stop decorative motion. Only I/O, JSON and access errors are caught
    /// and logged, leaving the defaults in place; any other exception propagates out of the
    /// constructor.
    /// </summary>
    private void InitializeRealmTheme()
    {
        if (!_previewMode)
        {
            try
            {
                if (File.Exists(UiPreferencesPath))
                {
                    var prefs = JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(UiPreferencesPath));
                    if (prefs != null)
                    {
                        // A missing or unknown theme key in the file falls back to "original"
                        // instead of failing.
                        _themeKey = LauncherThemes.Any(t => t.key == prefs.Theme) ? prefs.Theme : "original";
                        _motionEnabled = prefs.Motion;
                        // The saved folder is restored only when it still exists and the file was
                        // written by a launcher running from this same base directory, compared
                        // case-insensitively. A launcher started from another folder keeps the
                        // default that LoadDefaults found.
                        if (prefs.ClientFolder is not null && Directory.Exists(prefs.ClientFolder)
                            && string.Equals(prefs.LauncherFolder, AppContext.BaseDirectory,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            TxtInstallFolder.Text = prefs.ClientFolder;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                AppendLog("Could not load appearance preferences. Using the default theme.");
            }
        }
        CmbTheme.ItemsSource = LauncherThemes.Select(t => t.name).ToArray();
        // FindIndex cannot return -1 here, because _themeKey is either the initial "original" or a
        // key just checked against the same array.
        CmbTheme.SelectedIndex = Array.FindIndex(LauncherThemes, t => t.key == _themeKey);
        // Set after SelectedIndex, so the selection event raised by that assignment returns early
        // in CmbTheme_OnSelectionChanged.
        _themeReady = true;
        ApplyRealmTheme(_themeKey);
        TxtVersion.Text = $"TELTEVEL · v{GetType().Assembly.GetName().Version?.ToString(3)}";
        // UpdateRealmMotion returns early while the window is not loaded or is minimized. These
        // handlers therefore start animation once the window appears, pause it when minimized and
        // resume it on restore; Closed stops it for good.
        Loaded += (_, _) => UpdateRealmMotion();
        StateChanged += (_, _) => UpdateRealmMotion();
        Closed += (_, _) => StopRealmMotion();
        // Shrinks the designed size to leave 16 pixels of margin inside the work area on small
        // screens. A larger work area leaves the size unchanged.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 16);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 16);
    }
    /// <summary>
    /// Replaces the first merged application dictionary with the theme's XAML, which assumes slot 0
    /// exists and holds the theme. Inserting another dictionary ahead of it would make this
    /// overwrite the wrong one.
    /// </summary>
    private void ApplyRealmTheme(string key)
    {
        _themeKey = LauncherThemes.Any(t => t.key == key) ? key : "original";
        System.Windows.Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{_themeKey}.xaml", UriKind.Absolute)
        };
        // The original theme uses far.png. Other themes use their own image and fall back to
        // far.png when theirs cannot be loaded.
        ImgHeroWorld.Source = LoadImageSource($"Assets/Realm/{(_themeKey == "original" ? "far" : _themeKey)}.png") ?? LoadImageSource("Assets/Realm/far.png");
        // The temple images belong only to the original theme; other themes collapse them.
        ImgTempleLeft.Visibility = ImgTempleRight.Visibility = _themeKey == "original" ? Visibility.Visible : Visibility.Collapsed;
        // Cleared first so switching themes does not stack decorations.
        SeasonDecoration.Children.Clear();
        LauncherTemplateExporter.AddSeasonDecoration(SeasonDecoration, _themeKey, SeasonDecoration.Width, SeasonDecoration.Height);
        // Re-applies slot labels and the selected-slot background after the resource swap.
        RefreshSlotButtons();
        // Needed because the decoration children were just replaced; the old animations belonged
        // to the removed elements, and the new ellipses get none until this runs.
        UpdateRealmMotion();
    }
    private void CmbTheme_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored until initialization completes or while nothing is selected. Every real user
        // choice is applied and persisted at once.
        if (!_themeReady || CmbTheme.SelectedIndex < 0) return;
        ApplyRealmTheme(LauncherThemes[CmbTheme.SelectedIndex].key);
        SaveUiPreferences();
    }
    private void SaveUiPreferences()
    {
        // Preview windows never write preferences.
        if (_previewMode) return;
        try
        {
            // The null-forgiving operator holds because the path is built from a folder plus a
            // file name, so it always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(UiPreferencesPath)!);
            // Stores this launcher's base directory next to the folder, which is exactly what
            // InitializeRealmTheme compares before restoring the folder.
            var prefs = new UiPreferences(_themeKey, _motionEnabled, TxtInstallFolder.Text.Trim(),
                AppContext.BaseDirectory);
            File.WriteAllText(UiPreferencesPath, JsonSerializer.Serialize(prefs));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write only logs; the new appearance still lasts for this session.
            AppendLog("Appearance changed for this session; preferences could not be saved.");
        }
    }
    private void BtnMotion_OnClick(object sender, RoutedEventArgs e)
    {
        // Takes effect at once and is persisted; in preview mode the save step returns early.
        _motionEnabled = !_motionEnabled;
        UpdateRealmMotion();
        SaveUiPreferences();
    }
    /// <summary>
    /// Passing null to BeginAnimation removes the animation, so each property returns to its base
    /// value. Both logo rotations and every decoration child are cleared, which gives
    /// UpdateRealmMotion a clean state to restart from.
    /// </summary>
    private void StopRealmMotion()
    {
        RuneRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        GlyphRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        foreach (var child in SeasonDecoration.Children.OfType<UIElement>())
        {
            child.BeginAnimation(OpacityProperty, null);
            if (child.RenderTransform is TranslateTransform transform)
                transform.BeginAnimation(TranslateTransform.YProperty, null);
        }
    }
    private void UpdateRealmMotion()
    {
        // Always stops first, so repeated calls never stack animations on the same property.
        StopRealmMotion();
        BtnMotion.Content = _motionEnabled ? "PAUSE" : "PLAY";
        var label = _motionEnabled ? "Pause decorative animation" : "Play decorative animation";
        BtnMotion.ToolTip = label;
        // Gives the automation name the action the button will take next, matching the tooltip.
        AutomationProperties.SetName(BtnMotion, label);
        // Animation starts only when motion is on, the window is loaded and not minimized, and a
        // preview has not frozen it; the button text is updated in every case.
        if (!_motionEnabled || (_previewMode && _freezePreviewMotion)
            || WindowState == WindowState.Minimized || !IsLoaded) return;
        // The two logo layers turn in opposite directions: one full turn every 70 seconds and
        // every 110 seconds.
        RuneRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(70)) { RepeatBehavior = RepeatBehavior.Forever });
        GlyphRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, -360, TimeSpan.FromSeconds(110)) { RepeatBehavior = RepeatBehavior.Forever });
        var index = 0;
        foreach (var child in SeasonDecoration.Children.OfType<UIElement>())
        {
            // Only Ellipse children get the twinkle and float animations; other decoration shapes
            // stay still.
            if (child is not Ellipse) continue;
            // The delay uses the index before the increment and the durations use it after. The
            // first ellipse starts at 0 s with a 4 s fade and a 7 s float, the second at 1 s with
            // 5 s and 8 s, and the seventh wraps back to a 0 s delay with 6 s and 8 s. This keeps
            // the ellipses out of step.
            var delay = TimeSpan.FromSeconds(index++ % 6);
            child.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.15, 0.75, TimeSpan.FromSeconds(3 + (index % 4)))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay
                });
            // A fresh TranslateTransform replaces any render transform the ellipse already had;
            // StopRealmMotion later finds it by type to stop the float.
            var transform = new TranslateTransform();
            child.RenderTransform = transform;
            // Floats between 12 pixels down and 22 up, reversing forever with the same start delay
            // as the fade.
            transform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, -22, TimeSpan.FromSeconds(6 + (index % 5)))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay
                });
        }
    }
    private void BtnGuide_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/wiki.php");
    private void BtnRegister_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/register.php");
    private void BtnLog_OnClick(object sender, RoutedEventArgs e)
    {
        // Toggles the log drawer and jumps to the newest entry when it opens.
        LogDrawer.Visibility = LogDrawer.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        if (LogDrawer.IsVisible) TxtLog.ScrollToEnd();
    }
    /// <summary>
    /// Puts a preview window into a fixed display state without touching the network or disk, and
    /// throws outside preview mode. An unknown theme key yields -1 and therefore index 0, the
    /// original theme.
    /// </summary>
    public void ConfigurePreview(string theme, string state = "ready", bool animate = true)
    {
        if (!_previewMode) throw new InvalidOperationException("This is not a preview window.");
        _freezePreviewMotion = !animate;
        var themeIndex = Array.FindIndex(LauncherThemes, t => t.key == theme);
        // Setting the index raises SelectionChanged, which applies the theme. The save it triggers
        // returns early in preview mode.
        CmbTheme.SelectedIndex = Math.Max(0, themeIndex);
        CmbServer.ItemsSource = new[] { "TELTEVEL - Realm 1" };
        CmbServer.SelectedIndex = 0;
        TxtAccount.Text = string.Empty;
        PwdPassword.Clear();
        SlotBar.Children.Clear();
        for (var i = 0; i < 5; i++)
        {
            // These five buttons get no click handlers, so preview slots are display only.
            var slot = new System.Windows.Controls.Button { Content = $"Slot {i + 1}", Style = (Style)FindResource("SmallBlueButtonStyle"), Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), FontSize = 10 };
            SlotBar.Children.Add(slot);
        }
        SetServerStatus("PREVIEW", "#8EAFC3");
        // Only "ready" enables login and launch. "downloading" also shows Cancel and 64 %
        // progress, "error" shows a zero-progress failure, and any other value shows the ready
        // text with both buttons disabled.
        BtnLogin.IsEnabled = state == "ready";
        BtnLaunch.IsEnabled = state == "ready";
        BtnCheck.IsEnabled = false;
        BtnUpdate.IsEnabled = false;
        BtnCancel.Visibility = state == "downloading" ? Visibility.Visible : Visibility.Collapsed;
        if (state == "downloading") UpdateProgressUi("Updating the realm", 64, "DOWNLOADING GAME ASSETS", "128 MB / 200 MB");
        else if (state == "error") UpdateProgressUi("Unable to check for updates", 0, "CHECK YOUR CONNECTION, THEN TRY AGAIN", "");
        else UpdateProgressUi("Ready for your adventure", 100, "TELTEVEL · TEMPLATE PREVIEW", "");
        AppendLog("TELTEVEL template preview. No connection or file updates are performed.");
        UpdateRealmMotion();
    }
    /// <summary>Exercises the update, login and decorative animation contracts of an isolated preview window.</summary>
    public Dictionary<string, bool> CheckPreviewContract()
    {
        // Each step changes real state on this window, which is why it is limited to previews.
        // Flags are set directly, SetBusy recomputes the buttons from them, and each result
        // records whether the buttons match the rule being tested.
        if (!_previewMode) throw new InvalidOperationException("Checks require an isolated preview.");
        var results = new Dictionary<string, bool>();
        _clientVerified = true;
        _launcherOutdated = true;
        SetBusy(false);
        results["outdatedLauncherKeepsPlayAndLoginLocked"] = !BtnLaunch.IsEnabled && !BtnLogin.IsEnabled;
        _launcherOutdated = false;
        SetBusy(true);
        results["busyUpdaterKeepsPlayAndLoginLocked"] = !BtnLaunch.IsEnabled && !BtnLogin.IsEnabled;
        SetBusy(false);
        results["verifiedClientEnablesPlayAndLogin"] = BtnLaunch.IsEnabled && BtnLogin.IsEnabled;
        // In preview mode LoginAndLaunchAsync returns before doing anything. The next result
        // confirms that no launch, running client or cancellation source appeared; _cts stays null
        // because the constructor skipped the startup check.
        _ = LoginAndLaunchAsync();
        results["previewDoesNotLaunchOrCreateAnUpdateTask"] = !_launching && _clientsRunning == 0 && _cts == null;
        _clientVerified = false;
        SetBusy(false);
        results["unverifiedClientKeepsPlayAndLoginLocked"] = !BtnLaunch.IsEnabled && !BtnLogin.IsEnabled;
        // The account list starts as a fresh normalized instance, so every slot should still have
        // an empty account.
        results["previewDoesNotLoadSavedAccounts"] =
            _accounts.Slots.All(s => string.IsNullOrEmpty(s.Account));
        // The motion checks unfreeze the preview. At the end they restore the previous motion
        // flag, freeze it again and call UpdateRealmMotion once more so the final state matches
        // those flags.
        var wasMotionEnabled = _motionEnabled;
        _freezePreviewMotion = false;
        _motionEnabled = true;
        UpdateRealmMotion();
        results["logoAnimationStarts"] = RuneRotation.HasAnimatedProperties && GlyphRotation.HasAnimatedProperties;
        _motionEnabled = false;
        UpdateRealmMotion();
        results["pauseStopsBothLogoAnimations"] = !RuneRotation.HasAnimatedProperties && !GlyphRotation.HasAnimatedProperties;
        _motionEnabled = true;
        // Relies on the StateChanged handler from InitializeRealmTheme calling UpdateRealmMotion,
        // which stops both rotations and does not restart them while minimized.
        WindowState = WindowState.Minimized;
        results["minimizeSuspendsDecorativeAnimation"] = !RuneRotation.HasAnimatedProperties && !GlyphRotation.HasAnimatedProperties;
        WindowState = WindowState.Normal;
        _motionEnabled = wasMotionEnabled;
        _freezePreviewMotion = true;
        UpdateRealmMotion();
        return results;
    }

    private readonly LauncherService _launcherService;
    private LauncherManifest? _manifest;
    /// <summary>
    /// Game files still needing download. The launcher's own entry is kept apart in _launcherDiff
    /// by TakeLauncherUpdate and RefreshPendingAsync.
    /// </summary>
    private List<FileDiffEntry> _diffs = new();
    /// <summary>
    /// Replaced by each operation that can be cancelled; BtnCancel and UseChangedFolderAsync cancel
    /// whichever one is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Endpoint that last served the manifest. It is passed to every download call, so files are
    /// requested from the same endpoint that listed them.
    /// </summary>
    private string _activeManifestUrl = ManifestUrls[0];
    private string _statusText = "READY TO PLAY";
    private double _progressValue;
    private readonly List<GameServerEntry> _servers = [];
    private SavedCredentials _saved = new();
    /// <summary>
    /// Saved password hash of the current slot; when non-empty, the password hint is shown instead
    /// of filling the box.
    /// </summary>
    private string _savedPasswordMd5 = string.Empty;
    private SavedAccounts _accounts = new SavedAccounts().Normalize();
    /// <summary>
    /// Index of the active account slot, 0 to 4; SelectSlot rejects anything outside that range.
    /// </summary>
    private int _slot;
    /// <summary>
    /// True only while LoginAndLaunchAsync is starting the client; slot changes are refused
    /// meanwhile.
    /// </summary>
    private bool _launching;
    /// <summary>
    /// Client processes started by this window that have not yet exited. LaunchClient raises it and
    /// WatchClientAsync lowers it.
    /// </summary>
    private int _clientsRunning;
    /// <summary>
    /// Manifest entry for a launcher build that differs from the running one, or null when none is
    /// pending.
    /// </summary>
    private FileDiffEntry? _launcherDiff;
    /// <summary>
    /// Together with _launcherOutdated, decides whether login and launch can be enabled.
    /// </summary>
    private bool _clientVerified;
    /// <summary>
    /// Set by EnforceMinimumVersion from the manifest's minimum launcher version.
    /// </summary>
    private bool _launcherOutdated;
    /// <summary>
    /// Tried in order by EnsureManifestAsync; the second entry is used only when the first fails.
    /// </summary>
    private static readonly string[] ManifestUrls =
    [
        "https://patch.realm-portal.example/game/api/launcher_manifest.php",
        "http://203.0.113.10/api/launcher_manifest.php",
    ];

    public MainWindow() : this(false)
    {
    }

    /// <summary>
    /// Preview windows stop after building the UI and theme, so they never clean up earlier
    /// self-updates, start the update check or set the startup status.
    /// </summary>
    public MainWindow(bool previewMode)
    {
        _previewMode = previewMode;
        InitializeComponent();
        // HttpClient.Timeout limits each whole request made with this client, so a single large
        // transfer must finish within 15 minutes.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TELTEVEL/1.2.0");
        _launcherService = new LauncherService(client);
        LoadDefaults();
        LoadImages();
        InitializeRealmTheme();

        if (_previewMode) return;

        LoadServersAndLogin();
        LauncherSelfUpdate.CleanupPreviousUpdate(AppendLog);
        UpdateProgressUi("Checking for updates...", 0, "STARTING UP...", string.Empty);
        AppendLog("TELTEVEL launcher started.");
        // Running on Loaded lets the window appear before the first network call, while the status
        // set above shows that a check is under way.
        Loaded += async (_, _) => await RunStartupUpdateAsync();
    }

    /// <summary>
    /// The startup pipeline: check files, apply any differences, recheck, then handle the launcher
    /// build. A mandatory launcher update comes before play; an optional one is attempted but may
    /// fail without locking a verified client.
    /// </summary>
    private async Task RunStartupUpdateAsync()
    {
        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            // The first pass may use a cached manifest. After downloading, _manifest is cleared so
            // the recheck fetches a fresh list and reports files that still differ.
            await CheckFilesAsync(_cts.Token);
            if (_diffs.Count > 0)
            {
                AppendLog($"Applying {_diffs.Count} update(s) automatically...");
                await DownloadClientFilesAsync(_cts.Token);
                _manifest = null;
                await CheckFilesAsync(_cts.Token);
                if (_diffs.Count > 0)
                {
                    UpdateProgressUi($"{_diffs.Count} file(s) still need updating.", 0, "UPDATE REQUIRED", string.Empty);
                    AppendLog("Some files are still out of date. Press the update button to retry.");
                    return;
                }
                UpdateProgressUi("Client updated.", 100, "CLIENT READY", string.Empty);
            }
            // Marks the game files verified even when the launcher is outdated; SetClientVerified
            // still keeps play locked in that case, because playable also requires
            // !_launcherOutdated.
            SetClientVerified(true, "Client is up to date.");
            // An outdated launcher makes the self-update mandatory. A published build is installed
            // and the app restarts; with none published, play stays locked and the user is told to
            // fetch a new launcher. Errors from this path reach the outer handlers, which lock
            // play.
            if (_launcherOutdated)
            {
                if (_launcherDiff is not null)
                {
                    await ApplyLauncherUpdateAsync(_cts.Token);
                    return;
                }
                SetClientVerified(false, "This launcher is out of date and no update is published on the patch server.");
                UpdateProgressUi("Launcher update required.", 0, "UPDATE REQUIRED", string.Empty);
                MessageBox.Show("This launcher is out of date and must be updated before you can play.\n\nPlease download the latest launcher from https://realm-portal.example/.",
                    "Launcher update required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_launcherDiff is not null)
            {
                try
                {
                    // If the refresh inside the update leaves game files pending, the filter below
                    // does not match, and the outer handler locks play instead. Cancellation and
                    // verification errors also pass on to their own handlers.
                    await ApplyLauncherUpdateAsync(_cts.Token);
                }
                // This update is optional: while no game file is left pending, a failed download
                // keeps the verified client playable.
                catch (Exception ex) when (ex is not OperationCanceledException
                    and not ManifestVerificationException && _diffs.Count == 0)
                {
                    AppendLog("ERROR during launcher update: " + ex.Message);
                    UpdateProgressUi("Launcher update failed.", _progressValue, "UPDATE ERROR", string.Empty);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves _clientVerified unchanged, so if play was locked before the run
            // it stays locked until a later check succeeds.
            UpdateProgressUi("Update cancelled.", 0, "UPDATE REQUIRED", string.Empty);
            AppendLog("Startup update cancelled. Press CHECK FILES to try again.");
        }
        catch (ManifestVerificationException manifestError)
        {
            // A manifest that fails verification locks play, is logged and is shown in a blocking
            // dialog.
            AppendLog("SECURITY: " + manifestError.Message);
            SetClientVerified(false, "The update could not be verified against the trusted key. You cannot play until it succeeds.");
            UpdateProgressUi("Update verification failed.", 0, "VERIFICATION FAILED", string.Empty);
            MessageBox.Show(manifestError.Message, "Update verification failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR during startup update: " + ex.Message);
            // Any other failure, such as no reachable endpoint, also locks play.
            SetClientVerified(false, "Could not verify the client with the patch server. Connect to the internet and restart the launcher to play.");
            UpdateProgressUi("Update check failed.", 0, "CHECK ERROR", string.Empty);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the buttons are recomputed
            // from the final verified and outdated flags.
            SetBusy(false);
        }
    }
    /// <summary>
    /// Loads or reuses the manifest, applies the minimum-version rule and removes stray archives
    /// off the UI thread. It then compares the install folder against the manifest with progress,
    /// and stores the game-file differences in _diffs after TakeLauncherUpdate has split off the
    /// launcher entry.
    /// </summary>
    private async Task CheckFilesAsync(CancellationToken ct)
    {
        UpdateProgressUi("Checking files...", 0, "SCANNING CLIENT FILES...", string.Empty);
        var manifest = await EnsureManifestAsync(ct);
        EnforceMinimumVersion(manifest);
        var installRoot = TxtInstallFolder.Text.Trim();
        // Task.Run checks the token only before starting, so a removal already running finishes
        // even if cancelled.
        var (removed, failed) = await Task.Run(
            () => _launcherService.RemoveZipFiles(installRoot, manifest), ct);
        foreach (var path in removed)
        {
            AppendLog("Removed stray archive: " + path);
        }
        foreach (var path in failed)
        {
            AppendLog("Could not remove archive: " + path);
        }
        // Progress<T> created here on the UI thread posts its callbacks back to that thread. For
        // example, 30 of 120 files checked gives 25 %, and a zero total shows 0 rather than
        // dividing by zero.
        var progress = new Progress<(int checkedFiles, int totalFiles)>(p =>
        {
            var value = p.totalFiles == 0 ? 0 : p.checkedFiles * 100.0 / p.totalFiles;
            UpdateProgressUi("Checking files...", value, "VERIFYING ASSETS...", $"{p.checkedFiles} / {p.totalFiles}");
        });
        _diffs = TakeLauncherUpdate(await _launcherService.CheckFilesAsync(TxtInstallFolder.Text.Trim(), manifest, progress, ct));
    }
    /// <summary>
    /// Always logs the reason. The "Ready to play" display is set only when playable; a negative
    /// call leaves the progress display alone, so callers write their own status.
    /// </summary>
    private void SetClientVerified(bool verified, string reason)
    {
        _clientVerified = verified;
        AppendLog(reason);
        var playable = verified && !_launcherOutdated;
        if (playable) UpdateProgressUi("Ready to play.", 100, "CLIENT READY", string.Empty);
        BtnLaunch.IsEnabled = playable;
        BtnLogin.IsEnabled = playable;
    }

    private void EnforceMinimumVersion(LauncherManifest manifest)
    {
        // A blank minimum means no version rule applies.
        if (string.IsNullOrWhiteSpace(manifest.MinLauncherVersion))
        {
            _launcherOutdated = false;
            return;
        }
        var local = GetType().Assembly.GetName().Version;
        // An unreadable minimum counts as outdated, which locks play rather than letting it
        // through.
        if (!Version.TryParse(manifest.MinLauncherVersion, out var required))
        {
            AppendLog($"Manifest minimum launcher version '{manifest.MinLauncherVersion}' is unreadable; treating this launcher as outdated.");
            _launcherOutdated = true;
            return;
        }
        _launcherOutdated = local is null || local < required;
        if (_launcherOutdated)
        {
            AppendLog($"This launcher (v{local?.ToString() ?? "unknown"}) is older than the required v{required}. An update is mandatory before playing.");
        }
    }

    private void LoadDefaults()
    {
        // The default client root is derived from the launcher's own folder; InitializeRealmTheme
        // may replace it with a saved folder.
        TxtInstallFolder.Text = ClientExecutable.FindDefaultRoot(AppContext.BaseDirectory);
    }

    private static string ResolveRepoRoot()
    {
        var baseDir = AppContext.BaseDirectory;
        for (var i = 0; i < 8; i++)
        {
            baseDir = Path.GetFullPath(Path.Combine(baseDir, ".."));
            if (Directory.Exists(Path.Combine(baseDir, "website")) && Directory.Exists(Path.Combine(baseDir, "mw-tools")))
                return baseDir;
        }
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Both logo controls share one resource. If it fails to load they keep their XAML sources,
    /// while the window icon becomes null.
    /// </summary>
    private void LoadImages()
    {
        SetImageFromResource(ImgLauncherLogo, "Assets/Realm/logo.png");
        SetImageFromResource(ImgCenterLogo, "Assets/Realm/logo.png");
        Icon = LoadImageSource("Assets/Realm/crystalt.png");
    }

    /// <summary>
    /// OnLoad decodes the pack resource inside EndInit, so a missing resource fails here inside the
    /// try rather than later at render time. Freeze makes the bitmap immutable and usable from any
    /// thread.
    /// </summary>
    private static BitmapImage? LoadImageSource(string resourcePath, params string[] localFallbacks)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/{resourcePath}", UriKind.Absolute);
            var packImage = new BitmapImage();
            packImage.BeginInit();
            packImage.UriSource = uri;
            packImage.CacheOption = BitmapCacheOption.OnLoad;
            packImage.EndInit();
            packImage.Freeze();
            return packImage;
        }
        catch
        {
            // Fall through to compatibility fallbacks below.
        }

        // Local fallbacks are tried in order and the first existing file wins; with no match, or
        // with no fallbacks given, the result is null.
        foreach (var path in localFallbacks)
        {
            if (File.Exists(path))
            {
                // Fallback paths must be absolute, because the Uri is built with UriKind.Absolute.
                var localImage = new BitmapImage(new Uri(path, UriKind.Absolute));
                localImage.Freeze();
                return localImage;
            }
        }

        return null;
    }

    private static void SetImageFromResource(System.Windows.Controls.Image image, string resourcePath, params string[] localFallbacks)
    {
        // Leaves the control's current source untouched when nothing loads.
        var packSource = LoadImageSource(resourcePath, localFallbacks);
        if (packSource is not null)
            image.Source = packSource;
    }
    private void AppendLog(string line)
    {
        // Each line gets the local time as HH:mm:ss, and the box scrolls so the newest line stays
        // visible.
        TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        TxtLog.ScrollToEnd();
    }

    private void UpdateProgressUi(string status, double progress, string detail, string size)
    {
        _statusText = status;
        // Clamped to 0–100, so 130 shows as 100 % and −5 as 0 %. The value is kept so later calls
        // can leave the bar where it stopped.
        _progressValue = Math.Clamp(progress, 0, 100);
        // Status and detail are upper-cased for display; the size text is shown as given.
        TxtStatus.Text = status.ToUpperInvariant();
        TxtBadge.Text = $"{_progressValue:0}%";
        Progress.Value = _progressValue;
        TxtDownloadDetail.Text = detail.ToUpperInvariant();
        TxtDownloadSize.Text = size;
    }

    private async Task<LauncherManifest> EnsureManifestAsync(CancellationToken ct)
    {
        // Returns the cached manifest; callers set _manifest to null to force a reload.
        if (_manifest is not null) return _manifest;
        AppendLog("Loading manifest...");
        Exception? lastError = null;
        // Endpoints are tried in order. The first success is cached and its URL recorded for
        // downloads. The catch also takes cancellation, so each remaining endpoint is still
        // attempted before the last error is rethrown.
        foreach (var manifestUrl in ManifestUrls)
        {
            try
            {
                _manifest = await _launcherService.GetManifestAsync(manifestUrl, ct);
                _activeManifestUrl = manifestUrl;
                AppendLog($"Manifest loaded. Endpoint={_activeManifestUrl}, Version={_manifest.Version}, Files={_manifest.FileCount}");
                return _manifest;
            }
            catch (Exception ex)
            {
                lastError = ex;
                AppendLog($"Manifest endpoint failed: {manifestUrl} ({ex.Message})");
            }
        }

        // lastError is null only when ManifestUrls is empty.
        throw lastError ?? new InvalidOperationException("Unable to load manifest from configured endpoints.");
    }

    private bool ValidateInputs()
    {
        if (string.IsNullOrWhiteSpace(TxtInstallFolder.Text) || !Directory.Exists(TxtInstallFolder.Text))
        {
            // Writes straight to TxtStatus, bypassing UpdateProgressUi, so the badge and bar keep
            // their previous values.
            TxtStatus.Text = "Install folder is invalid.";
            return false;
        }
        return true;
    }

    private async void BtnCheck_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs()) return;
        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            // Clearing the cache makes a manual check always fetch a fresh manifest.
            _manifest = null;
            await CheckFilesAsync(_cts.Token);
            if (_diffs.Count == 0)
            {
                // No differences: the client counts as verified and Update is disabled.
                SetClientVerified(true, "Check complete. No updates required.");
                BtnUpdate.IsEnabled = false;
                return;
            }
            UpdateProgressUi($"{_diffs.Count} file(s) need update.", 0, "UPDATE REQUIRED", string.Empty);
            // Differences lock play until they are downloaded.
            SetClientVerified(false, $"Check complete. {_diffs.Count} files outdated/missing.");
            BtnUpdate.IsEnabled = true;
            // Logs at most 100 entries; for 130 differences that is 100 lines plus "... and 30
            // more".
            foreach (var d in _diffs.Take(100)) AppendLog("  " + d.Reason + ": " + d.ManifestFile.Path);
            if (_diffs.Count > 100) AppendLog($"  ... and {_diffs.Count - 100} more");
        }
        catch (OperationCanceledException)
        {
            UpdateProgressUi("Check cancelled.", 0, "CLIENT READY", string.Empty);
            AppendLog("File check cancelled.");
        }
        catch (Exception ex)
        {
            UpdateProgressUi("Check failed.", 0, "CHECK ERROR", string.Empty);
            AppendLog("ERROR: " + ex.Message);
        }
        finally { SetBusy(false); }
    }

    private async void BtnUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs()) return;
        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            // With no list left by an earlier check, the files are scanned against a fresh
            // manifest without progress reporting.
            if (_diffs.Count == 0)
            {
                UpdateProgressUi("Checking files before update...", 0, "SCANNING CLIENT FILES...", string.Empty);
                _manifest = null;
                var freshManifest = await EnsureManifestAsync(_cts.Token);
                _diffs = TakeLauncherUpdate(await _launcherService.CheckFilesAsync(TxtInstallFolder.Text.Trim(), freshManifest, ct: _cts.Token));
            }
            if (_diffs.Count == 0)
            {
                UpdateProgressUi("Client is already up to date.", 100, "CLIENT READY", string.Empty);
                AppendLog("No files need updating.");
                return;
            }
            // On success the client counts as verified without another check. A pending launcher
            // build is installed next, which restarts the app on success.
            await DownloadClientFilesAsync(_cts.Token);
            _diffs = new List<FileDiffEntry>();
            SetClientVerified(true, "Update complete.");
            if (_launcherDiff is not null)
            {
                await ApplyLauncherUpdateAsync(_cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            UpdateProgressUi("Update cancelled.", _progressValue, "DOWNLOAD CANCELLED", string.Empty);
            AppendLog("Update cancelled.");
        }
        catch (Exception ex)
        {
            UpdateProgressUi("Update failed.", _progressValue, "UPDATE ERROR", string.Empty);
            AppendLog("ERROR: " + ex.Message);
        }
        finally { SetBusy(false); }
    }

    private List<FileDiffEntry> TakeLauncherUpdate(List<FileDiffEntry> diffs)
    {
        // Pulls the launcher's own entry out of the list. An entry matching the running build is
        // dropped entirely.
        _launcherDiff = diffs.FirstOrDefault(d => LauncherSelfUpdate.IsLauncherFile(d.ManifestFile));
        if (_launcherDiff is not null && LauncherSelfUpdate.IsCurrent(_launcherDiff.ManifestFile))
        {
            diffs = diffs.Where(d => d != _launcherDiff).ToList();
            _launcherDiff = null;
        }
        if (_launcherDiff is null)
        {
            BtnLauncherUpdate.Visibility = Visibility.Collapsed;
            return diffs;
        }
        diffs = diffs.Where(d => d != _launcherDiff).ToList();
        BtnLauncherUpdate.Visibility = Visibility.Visible;
        // Bytes to megabytes; for example 5,242,880 bytes logs as 5.0 MB.
        double mb = _launcherDiff.ManifestFile.Size / 1024.0 / 1024.0;
        AppendLog($"A new launcher build is available ({mb:0.0} MB).");
        // When the game is not installed yet, only a log line is written, because the game files
        // download first; otherwise a modal dialog explains the order.
        if (ClientExecutable.Resolve(TxtInstallFolder.Text.Trim()) is null)
        {
            AppendLog("Game not installed yet: downloading it first, then the launcher updates itself.");
            return diffs;
        }
        MessageBox.Show($"A new version of the launcher is available ({mb:0.0} MB).\n\n" +
            (diffs.Count > 0
                ? $"{diffs.Count} game file(s) will be updated first, then the launcher will restart itself."
                : "The launcher will restart itself once it is installed."),
            "Launcher update available", MessageBoxButton.OK, MessageBoxImage.Information);
        return diffs;
    }

    private async void BtnLauncherUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        // Nothing to do without a pending launcher build.
        if (_launcherDiff is null) return;
        if (!ValidateInputs()) return;
        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            // Pending game files are downloaded first, so none remain when the launcher restarts.
            if (_diffs.Count > 0) await DownloadClientFilesAsync(_cts.Token);
            await ApplyLauncherUpdateAsync(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            UpdateProgressUi("Update cancelled.", _progressValue, "DOWNLOAD CANCELLED", string.Empty);
            AppendLog("Launcher update cancelled.");
        }
        catch (Exception ex)
        {
            UpdateProgressUi("Launcher update failed.", _progressValue, "UPDATE ERROR", string.Empty);
            AppendLog("ERROR: " + ex.Message);
            // Unlike the optional startup update, a failure here is also shown in a dialog.
            MessageBox.Show(ex.Message, "Launcher update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private async Task DownloadClientFilesAsync(CancellationToken ct)
    {
        // No-op when nothing is pending.
        if (_diffs.Count == 0) return;
        UpdateProgressUi($"Downloading {_diffs.Count} file(s)...", 0, "DOWNLOADING ASSETS...", string.Empty);
        var progress = new Progress<(int fileIndex, int totalFiles, long receivedBytes, long totalBytes)>(p =>
        {
            // A file with an unknown total size counts as complete.
            var currentPct = p.totalBytes > 0 ? p.receivedBytes * 100.0 / p.totalBytes : 100;
            // Treats fileIndex as 1-based: halfway through file 2 of 4 gives (100 + 50) / 4 = 37.5
            // % overall.
            var overallProgress = p.totalFiles > 0
                ? ((p.fileIndex - 1) * 100.0 + currentPct) / p.totalFiles : 0;
            UpdateProgressUi("Updating game...", overallProgress, "DOWNLOADING ASSETS...",
                $"{p.receivedBytes / 1024.0 / 1024.0:0.0} MB / {p.totalBytes / 1024.0 / 1024.0:0.0} MB");
        });
        try
        {
            await _launcherService.DownloadFilesAsync(
                _activeManifestUrl,
                TxtInstallFolder.Text.Trim(),
                _diffs,
                progress,
                AppendLog,
                ct);
        }
        catch (InvalidDataException ex)
        {
            // After an InvalidDataException the pending list is rebuilt once, and the retry below
            // is not caught, so a second failure reaches the caller.
            await RefreshPendingAsync(ex, ct);
            await _launcherService.DownloadFilesAsync(
                _activeManifestUrl,
                TxtInstallFolder.Text.Trim(),
                _diffs,
                progress,
                AppendLog,
                ct);
        }
        // Reached only after a download call returns without throwing; the pending list is then
        // emptied and Update disabled.
        _diffs.Clear();
        BtnUpdate.IsEnabled = false;
        UpdateProgressUi("Update complete.", 100, "CLIENT READY", string.Empty);
    }

    /// <summary>
    /// Reloads the manifest and rechecks only what may have changed. Leaves the new manifest
    /// cached, and _activeManifestUrl may now point to a different endpoint.
    /// </summary>
    private async Task RefreshPendingAsync(InvalidDataException reason, CancellationToken ct)
    {
        AppendLog(reason.Message + " Loading the current file list and trying again...");
        var old = _manifest;
        _manifest = null;
        LauncherManifest manifest;
        try
        {
            manifest = await EnsureManifestAsync(ct);
        }
        catch
        {
            // Restores the previous manifest when the reload fails, so the cached state survives
            // the rethrow.
            _manifest = old;
            throw;
        }
        // Paths still pending, including the launcher entry, are always rechecked.
        var pending = new HashSet<string>(_diffs.Select(d => d.ManifestFile.Path),
            StringComparer.OrdinalIgnoreCase);
        if (_launcherDiff is not null)
        {
            pending.Add(_launcherDiff.ManifestFile.Path);
        }
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in old?.Files ?? [])
        {
            known[f.Path] = f.Sha256;
        }
        // A file is rechecked when it is pending, new, or listed with a different hash. For
        // example, a.dat changing from hash X to Y is rechecked, while an unchanged b.dat that is
        // not pending is skipped.
        var stale = manifest.Files
            .Where(f => pending.Contains(f.Path)
                || !known.TryGetValue(f.Path, out var sha)
                || !sha.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A manifest holding only the stale files limits the check to them.
        var diffs = await _launcherService.CheckFilesAsync(
            TxtInstallFolder.Text.Trim(), new LauncherManifest { Files = stale }, ct: ct);
        // Same split as TakeLauncherUpdate, but with no log line or dialog.
        _launcherDiff = diffs.FirstOrDefault(d => LauncherSelfUpdate.IsLauncherFile(d.ManifestFile));
        _diffs = diffs.Where(d => d != _launcherDiff).ToList();
        if (_launcherDiff is not null && LauncherSelfUpdate.IsCurrent(_launcherDiff.ManifestFile))
        {
            _launcherDiff = null;
        }
        BtnLauncherUpdate.Visibility = _launcherDiff is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Downloads the new launcher to the staged path, then hands over to LauncherSelfUpdate and
    /// shuts the application down.
    /// </summary>
    private async Task ApplyLauncherUpdateAsync(CancellationToken ct)
    {
        if (_launcherDiff is null) return;
        UpdateProgressUi("Updating launcher...", 0, "DOWNLOADING LAUNCHER...", string.Empty);
        var progress = new Progress<(long receivedBytes, long totalBytes)>(p =>
        {
            // An unknown total size shows 0 %, unlike the game-file progress, which shows 100 %.
            var pct = p.totalBytes > 0 ? p.receivedBytes * 100.0 / p.totalBytes : 0;
            UpdateProgressUi("Updating launcher...", pct, "DOWNLOADING LAUNCHER...",
                $"{p.receivedBytes / 1024.0 / 1024.0:0.0} MB / {p.totalBytes / 1024.0 / 1024.0:0.0} MB");
        });
        try
        {
            await _launcherService.DownloadFileAsync(_activeManifestUrl, _launcherDiff.ManifestFile,
                LauncherSelfUpdate.StagedPath, progress, ct);
        }
        catch (InvalidDataException ex)
        {
            // After an InvalidDataException the list is refreshed and any game files now pending
            // are installed. It stops if the launcher no longer needs updating; otherwise it
            // retries once.
            await RefreshPendingAsync(ex, ct);
            if (_diffs.Count > 0) await DownloadClientFilesAsync(ct);
            if (_launcherDiff is null) return;
            await _launcherService.DownloadFileAsync(_activeManifestUrl, _launcherDiff.ManifestFile,
                LauncherSelfUpdate.StagedPath, progress, ct);
        }
        AppendLog("New launcher downloaded and verified. Restarting...");
        UpdateProgressUi("Restarting launcher...", 100, "LAUNCHER UPDATE", string.Empty);
        // The modal message comes before ApplyAndRestart, so the handover waits until the user
        // closes it.
        MessageBox.Show("The launcher has been updated and will now restart.", "Launcher updated",
            MessageBoxButton.OK, MessageBoxImage.Information);
        LauncherSelfUpdate.ApplyAndRestart();
        _launcherDiff = null;
        System.Windows.Application.Current.Shutdown();
    }

    private void LoadServersAndLogin()
    {
        // Only sets a fixed status; no server list is fetched here.
        SetServerStatus("IN-GAME LOGIN", "#8EAFC3");
    }

    private void BuildSlotButtons()
    {
        SlotBar.Children.Clear();
        for (var i = 0; i < 5; i++)
        {
            var index = i;
            var button = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("SmallBlueButtonStyle"),
                Height = 24,
                FontSize = 11,
                Padding = new Thickness(2, 0, 2, 0),
                Margin = new Thickness(index == 0 ? 0 : 3, 0, 0, 0)
            };
            button.Click += (_, _) => SelectSlot(index);
            var forget = new System.Windows.Controls.MenuItem { Header = "Forget this account" };
            forget.Click += (_, _) => ForgetSlot(index);
            button.ContextMenu = new System.Windows.Controls.ContextMenu();
            button.ContextMenu.Items.Add(forget);
            SlotBar.Children.Add(button);
        }
        RefreshSlotButtons();
    }

    private void RefreshSlotButtons()
    {
        // Walks only as many slots as there are both buttons and accounts, and skips non-Button
        // children.
        for (var i = 0; i < SlotBar.Children.Count && i < _accounts.Slots.Count; i++)
        {
            if (SlotBar.Children[i] is not System.Windows.Controls.Button button) continue;
            var account = _accounts.Slots[i].Account;
            // Names longer than 8 characters are cut to 7 plus an ellipsis, so "adventurer" shows
            // as "adventu…"; an 8-character name is kept whole.
            button.Content = string.IsNullOrEmpty(account)
                ? $"Slot {i + 1}"
                : account.Length > 8 ? account[..7] + "…" : account;
            button.ToolTip = string.IsNullOrEmpty(account)
                ? $"Slot {i + 1} is empty: log in here to save an account in it."
                : account + " — right-click to forget";
            // The selected slot gets a fixed background. ClearValue on the others lets the style's
            // background apply again.
            if (i == _slot)
                button.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#435767")!;
            else
                button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        }
    }

    private void ApplySlot()
    {
        // Loads the active slot into the form. The password box is never filled; the hint is shown
        // instead when a hash is saved.
        _saved = _accounts.Slots[_slot];
        _savedPasswordMd5 = _saved.PasswordMd5;
        TxtAccount.Text = _saved.Account;
        // Remember is checked for an empty slot, or when the slot was saved with it.
        ChkRemember.IsChecked = string.IsNullOrEmpty(_saved.Account) || _saved.Remember;
        PwdPassword.Clear();
        TxtPasswordHint.Visibility = string.IsNullOrEmpty(_savedPasswordMd5) ? Visibility.Collapsed : Visibility.Visible;
        // Selects the saved server when its id is found; otherwise it picks the first entry only
        // if nothing is selected.
        var serverIndex = _servers.FindIndex(x => x.Id == _saved.ServerId);
        if (serverIndex >= 0) CmbServer.SelectedIndex = serverIndex;
        else if (CmbServer.SelectedIndex < 0) CmbServer.SelectedIndex = 0;
        RefreshSlotButtons();
        // Focus moves to the first field that still needs input.
        if (string.IsNullOrEmpty(_saved.Account))
        {
            TxtAccount.Focus();
        }
        else if (string.IsNullOrEmpty(_savedPasswordMd5))
        {
            PwdPassword.Focus();
        }
        else
        {
            BtnLogin.Focus();
        }
    }

    private void SelectSlot(int index)
    {
        // Ignored while a launch is starting and for indices outside 0–4.
        if (_launching || index < 0 || index >= 5) return;
        _slot = index;
        _accounts.Selected = index;
        // A failed save is logged, but the slot is still applied for this session.
        try { CredentialStore.SaveAccounts(_accounts); }
        catch (Exception ex) { AppendLog("Could not save the slot choice: " + ex.Message); }
        ApplySlot();
    }

    private void ForgetSlot(int index)
    {
        if (_launching || index < 0 || index >= 5) return;
        var account = _accounts.Slots[index].Account;
        // Forgetting an empty slot does nothing.
        if (string.IsNullOrEmpty(account)) return;
        _accounts.Slots[index] = new SavedCredentials();
        try { CredentialStore.SaveAccounts(_accounts); }
        catch (Exception ex) { AppendLog("Could not update saved accounts: " + ex.Message); }
        AppendLog($"Forgot saved account {account} (slot {index + 1}).");
        // The form is reloaded only when the forgotten slot is the active one.
        if (index == _slot) ApplySlot();
        else RefreshSlotButtons();
    }

    private void PwdPassword_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The hint hides while typing and comes back when the box is emptied and a hash is saved.
        if (PwdPassword.Password.Length > 0) TxtPasswordHint.Visibility = Visibility.Collapsed;
        else if (!string.IsNullOrEmpty(_savedPasswordMd5)) TxtPasswordHint.Visibility = Visibility.Visible;
    }

    private void LoginField_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key goes no further once login has started.
        e.Handled = true;
        _ = LoginAndLaunchAsync();
    }

    /// <summary>
    /// Login and Launch both run the same guarded start.
    /// </summary>
    private void BtnLogin_OnClick(object sender, RoutedEventArgs e) => _ = LoginAndLaunchAsync();

    private void BtnLaunch_OnClick(object sender, RoutedEventArgs e) => _ = LoginAndLaunchAsync();

    private void SetServerStatus(string text, string colour)
    {
        TxtServerStatus.Text = text.ToUpperInvariant();
        // colour is any string BrushConverter accepts, such as "#8EAFC3"; one brush colours both
        // the text and the dot.
        var brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!;
        TxtServerStatus.Foreground = brush;
        DotServerStatus.Fill = brush;
    }

    private async Task LoginAndLaunchAsync()
    {
        // Refused in preview mode and while a launch is already starting.
        if (_previewMode || _launching) return;
        // Play requires a verified client and a current launcher; otherwise only the status
        // changes.
        if (_launcherOutdated || !_clientVerified)
        {
            UpdateProgressUi("Finish checking for updates before playing.", _progressValue, "UPDATE CHECK REQUIRED", string.Empty);
            return;
        }
        if (!ValidateInputs()) return;
        // The method contains no await, so it runs synchronously. _launching and the busy state
        // are cleared as soon as Process.Start returns, not when the game exits.
        _launching = true;
        SetBusy(true);
        try
        {
            LaunchClient(TxtInstallFolder.Text.Trim());
        }
        catch (Exception ex)
        {
            UpdateProgressUi("Could not start TELTEVEL.exe.", _progressValue, "LAUNCH ERROR", string.Empty);
            AppendLog("Client launch error: " + ex.Message);
            MessageBox.Show(ex.Message, "TELTEVEL", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _launching = false;
            SetBusy(false);
        }
    }

    private void LaunchClient(string installRoot)
    {
        // Any exception from building the start info or starting the process goes to the caller's
        // catch and dialog.
        var clientStart = ClientExecutable.CreateStartInfo(installRoot);

        UpdateProgressUi("Starting TELTEVEL.exe...", _progressValue, "STARTING CLIENT...", string.Empty);
        var process = Process.Start(clientStart);
        AppendLog("TELTEVEL client launched: " + clientStart.FileName);
        // A null process is reported but not counted or watched.
        if (process is null)
        {
            UpdateProgressUi("Game did not start.", _progressValue, "LAUNCH ERROR", string.Empty);
            return;
        }
        // Nothing here checks the count, so several clients can run at once; each is counted and
        // watched separately.
        _clientsRunning++;
        ReportClientsRunning();
        WindowState = WindowState.Minimized;
        // Keeps the minimized launcher reachable from the taskbar.
        ShowInTaskbar = true;
        _ = WatchClientAsync(process);
    }

    private async Task WatchClientAsync(Process client)
    {
        try
        {
            // Waits on a pool thread. The continuation resumes on the UI thread that awaited it,
            // so the controls below can be touched.
            await Task.Run(client.WaitForExit);
        }
        catch (Exception ex)
        {
            AppendLog("Could not watch the game process: " + ex.Message);
        }
        finally
        {
            // The process object is disposed whether or not waiting failed.
            client.Dispose();
        }
        // Skips all UI work once the application is shutting down.
        if (Dispatcher.HasShutdownStarted) return;
        // Floored at zero. With three clients running, one exiting reports "2 clients running.";
        // only the last exit restores and activates the window.
        _clientsRunning = Math.Max(0, _clientsRunning - 1);
        AppendLog("Game process has exited.");
        if (_clientsRunning > 0)
        {
            ReportClientsRunning();
            return;
        }
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
        UpdateProgressUi("Ready.", 100, "CLIENT READY", string.Empty);
    }

    private void ReportClientsRunning()
    {
        var status = _clientsRunning == 1 ? "Game is running." : $"{_clientsRunning} clients running.";
        UpdateProgressUi(status, 100, "CLIENT STARTED", string.Empty);
    }

    private async void BtnSettings_OnClick(object sender, RoutedEventArgs e)
    {
        // The dialog receives the current folder and the number of running clients.
        var dialog = new GameSettingsWindow(TxtInstallFolder.Text.Trim(), _clientsRunning) { Owner = this };
        var saved = dialog.ShowDialog() == true;
        // Only a saved dialog with a different folder, compared case-insensitively, triggers a
        // switch; any save logs a confirmation.
        if (saved && !string.Equals(dialog.ClientFolder, TxtInstallFolder.Text.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await UseChangedFolderAsync(dialog.ClientFolder);
        }
        if (saved) AppendLog("Client folder confirmed.");
    }

    private async void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder to install or update TELTEVEL in",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        if (Directory.Exists(TxtInstallFolder.Text)) dlg.SelectedPath = TxtInstallFolder.Text;
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The picked path goes through FindDefaultRoot, so the folder used can differ from the one
        // chosen.
        var selected = ClientExecutable.FindDefaultRoot(dlg.SelectedPath);
        // Choosing the same folder while an operation runs lets the current operation continue
        // instead of restarting it.
        if (string.Equals(selected, TxtInstallFolder.Text.Trim(), StringComparison.OrdinalIgnoreCase) && BtnCancel.Visibility == Visibility.Visible)
        {
            AppendLog("This folder is already being checked or downloaded.");
            MessageBox.Show(this, "The game is already being installed in this folder: " + selected + ". The download is continuing.", "TELTEVEL", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await UseChangedFolderAsync(selected);
    }

    private async Task UseChangedFolderAsync(string folder)
    {
        // Cancels any running operation, then polls every 100 ms until its finally calls
        // SetBusy(false) and hides Cancel.
        if (BtnCancel.Visibility == Visibility.Visible) _cts?.Cancel();
        while (BtnCancel.Visibility == Visibility.Visible) await Task.Delay(100);
        // The new folder is persisted, all cached manifest and pending state is dropped, play is
        // locked and the full startup check runs again for the new folder.
        TxtInstallFolder.Text = folder;
        SaveUiPreferences();
        _manifest = null;
        _diffs = new List<FileDiffEntry>();
        _launcherDiff = null;
        SetClientVerified(false, $"Client folder changed to {TxtInstallFolder.Text}.");
        await RunStartupUpdateAsync();
    }

    private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
    {
        // Only signals cancellation. The running operation's handler writes the final status, and
        // its SetBusy(false) hides Cancel.
        _cts?.Cancel();
        AppendLog("Cancelling...");
        UpdateProgressUi("Cancelling...", _progressValue, "PLEASE WAIT...", string.Empty);
    }

    /// <summary>
    /// UseShellExecute lets the shell open the address with its default handler instead of treating
    /// it as an executable path.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    private void BtnHome_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/");
    private void BtnNews_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/news.php");
    private void BtnSupport_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://discord.gg/INVITE_CODE");
    private void BtnStore_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/donate.php");
    private void BtnEventJoin_OnClick(object sender, RoutedEventArgs e) => OpenUrl("https://realm-portal.example/events.php");

    /// <summary>
    /// Single place that enables or disables controls from the busy state and the flags. Launch and
    /// Login need not busy, a verified client and a current launcher; Update also needs pending
    /// files.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BtnCheck.IsEnabled = !busy;
        BtnUpdate.IsEnabled = !busy && _diffs.Count > 0;
        BtnLauncherUpdate.IsEnabled = !busy;
        BtnLaunch.IsEnabled = !busy && _clientVerified && !_launcherOutdated;
        BtnLogin.IsEnabled = !busy && _clientVerified && !_launcherOutdated;
        CmbServer.IsEnabled = !busy;
        TxtAccount.IsEnabled = !busy;
        PwdPassword.IsEnabled = !busy;
        SlotBar.IsEnabled = !busy;
        // Cancel's visibility doubles as the busy marker that BtnBrowse_OnClick and
        // UseChangedFolderAsync read.
        BtnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnMinimize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer down
                // at the time of the call; that case is ignored.
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// System.Text.Json binds constructor parameters by name. A file without the folder properties
    /// restores the theme and motion but no folder, because both default to null.
    /// </summary>
    private sealed record UiPreferences(string Theme, bool Motion, string? ClientFolder = null, string? LauncherFolder = null);

}
