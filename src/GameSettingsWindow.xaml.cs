/*
 * Lets the user edit a game client's settings in a dialog, with one of two editors depending on
 * what the chosen folder holds. LoadFrom asks IsOldClient: an old client gets the XAML tabs
 * restored from _oldTabs and a GameSettings object shown through DataContext bindings and combo
 * boxes. Any other folder gets NewClientSettings, and the same TabItems are refilled with
 * generated rows that each register a reader closure in _newReaders. Saving checks the folder kind
 * again, then either collects the readers and rejects clashing shortcut keys, or copies the combos
 * into GameSettings through ReadCombos. Defaults and Browse reuse these load paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NewLauncherBRINOLIO.Services;
using WinForms = System.Windows.Forms;

namespace NewLauncherBRINOLIO;

/// <summary>
/// The client's own settings that the launcher can edit cleanly: window mode, resolution, frame rates,
/// HiDPI and lighting.
/// </summary>
public partial class GameSettingsWindow : Window
{
    /// <summary>
    /// The index order matters: 0, 1 and 2 are the values ShowSettings selects and ReadCombos turns
    /// back into the Borderless and Fullscreen flags.
    /// </summary>
    private static readonly string[] WindowModes = ["Windowed", "Borderless", "Fullscreen"];
    /// <summary>
    /// The selected index is stored as the Raytrace value, so this order must match the numbering
    /// the client uses.
    /// </summary>
    private static readonly string[] LightModes = ["Off", "Lights", "Lights + Sky", "Sky only"];
    /// <summary>
    /// The selected index is stored directly as RaytraceQuality.
    /// </summary>
    private static readonly string[] LightQualities = ["Low", "Medium", "High"];
    /// <summary>
    /// Non-null only while a new client is shown; BtnDefaults and SaveNewClient use this to pick
    /// the new-client path.
    /// </summary>
    private NewClientSettings? _newSettings;
    /// <summary>
    /// The note text from the XAML, captured before the constructor can replace it, so LoadFrom can
    /// restore it for an old client.
    /// </summary>
    private readonly string _defaultNote;
    /// <summary>
    /// When nonzero, the running-game warning set in the constructor is kept, because neither load
    /// path overwrites the note then.
    /// </summary>
    private readonly int _clientsRunning;

    /// <summary>The client folder the settings are read from and saved for.</summary>
    public string ClientFolder { get; private set; }

    public GameSettingsWindow(string clientFolder, int clientsRunning)
    {
        InitializeComponent();
        // All tabs of the old client, restored when an old folder is chosen after a 1.4 one.
        foreach (TabItem item in GameSettingsTabs.Items)
        {
            // Runs before LoadFrom, so the XAML headers and contents are saved before BuildNewTabs
            // replaces them. Field initializers run before this body, so _oldTabs already exists
            // even though it is declared further down.
            _oldTabs.Add((item.Header, item.Content));
        }

        _defaultNote = TxtNote.Text;
        _clientsRunning = clientsRunning;
        ClientFolder = clientFolder;
        TxtFolder.Text = clientFolder;
        if (clientsRunning > 0)
        {
            TxtNote.Text = "The game is running: these changes apply the next time a client starts, and changing settings in-game from a running client will replace them. Updates never replace these settings.";
            // ConvertFromString returns a nullable object, so the result is cast to Brush and the
            // null warning is suppressed.
            TxtNote.Foreground = (Brush)new BrushConverter().ConvertFromString("#E8C982")!;
        }

        // Runs last, so a load that finds the game running sees the warning note and leaves it in
        // place.
        LoadFrom(ClientFolder);
    }

    private void BtnClose_OnClick(object sender, RoutedEventArgs e) => Close();

    private void SettingsHeader_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held down, so the state is checked
        // first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>An old client has a <c>main.exe</c>; a 1.4 client is one located by <see cref="ClientExecutable"/>.</summary>
    private static bool IsOldClient(string folder) =>
        ClientExecutable.Resolve(folder) == null && File.Exists(Path.Combine(folder, "main.exe"));

    private void LoadFrom(string folder)
    {
        if (!IsOldClient(folder))
        {
            LoadNewClient(folder);
            return;
        }

        // Clearing this makes BtnDefaults reset the old GameSettings instead of rebuilding the
        // new-client tabs.
        _newSettings = null;
        // Both counts bound the loop, so a captured tab never indexes past the items in the
        // control.
        for (int i = 0; i < _oldTabs.Count && i < GameSettingsTabs.Items.Count; i++)
        {
            var tab = (TabItem)GameSettingsTabs.Items[i];
            tab.Header = _oldTabs[i].Header;
            tab.Content = _oldTabs[i].Content;
            tab.IsEnabled = true;
        }

        if (_clientsRunning == 0)
        {
            TxtNote.Text = _defaultNote;
        }

        try
        {
            // If reading fails, the defaults are shown with a warning instead of leaving the
            // dialog empty.
            _settings = GameSettings.Load(folder);
        }
        catch (Exception ex)
        {
            _settings = new GameSettings();
            MessageBox.Show($"Could not read the current settings; showing defaults.\n\n{ex.Message}", "MWRO · Game settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        ShowSettings();
        BtnDefaults.Visibility = Visibility.Visible;
    }

    /// <summary>The client's own options (saved to the game's AppData settings file), one tab at a time.</summary>
    private void LoadNewClient(string folder)
    {
        try
        {
            // Takes no folder: the settings come from the game's AppData file, not from the chosen
            // client folder.
            _newSettings = NewClientSettings.Load();
        }
        catch (Exception ex)
        {
            _newSettings = new NewClientSettings();
            // Fills in default values so BuildRow finds an entry for every spec key.
            _newSettings.ResetToDefaults();
            MessageBox.Show($"Could not read the game's settings file; showing defaults.\n\n{ex.Message}", "MWRO · Game settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BuildNewTabs(folder);
        BtnDefaults.Visibility = Visibility.Visible;
        if (_clientsRunning == 0)
        {
            TxtNote.Text = "The same options as the in-game Settings window. They apply the next time the game starts. Updates never replace these settings.";
        }

        // Makes sure some tab is selected after the rebuild.
        if (GameSettingsTabs.SelectedIndex < 0)
        {
            GameSettingsTabs.SelectedIndex = 0;
        }
    }

    /// <summary>One scrollable tab per settings tab of the game, built from the option specs.</summary>
    private void BuildNewTabs(string folder)
    {
        // Old closures point at controls that are no longer shown; without clearing, a save after
        // a rebuild would read them.
        _newReaders.Clear();
        string[] languages = NewClientSettings.LanguageNames(folder);
        // Tabs beyond the XAML item count are skipped, and any XAML tab beyond NewTabs keeps its
        // old content.
        for (int i = 0; i < NewTabs.Length && i < GameSettingsTabs.Items.Count; i++)
        {
            var tab = (TabItem)GameSettingsTabs.Items[i];
            tab.Header = NewTabs[i].Title;
            tab.IsEnabled = true;
            var panel = new StackPanel { Margin = new Thickness(14) };
            // Position i sets the display order, while Tab picks the specs; the third tab,
            // Gameplay, shows specs whose Tab is 5.
            foreach (var spec in NewClientSettings.Specs.Where(s => s.Tab == NewTabs[i].Tab))
            {
                panel.Children.Add(BuildRow(spec, languages));
            }

            // Tab id 2 is the Shortcuts category, which is the only one that gets the key hint.
            if (NewTabs[i].Tab == 2)
            {
                panel.Children.Add(Hint("Enter opens chat, Escape closes windows and 1-5 pick dialogue answers. Each shortcut needs its own key."));
            }

            tab.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)new BrushConverter().ConvertFromString("#A8BACB")!,
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 0)
    };

    /// <summary>
    /// Sample labels: maxFps 240 or more shows Unlimited and 120 shows 120 fps; miniZoom 1.5 shows
    /// 1.5x; any other slider treats its value as a fraction, so 0.75 shows 75%.
    /// </summary>
    private static string SliderText(NewClientSettings.Spec s, double v) => s.Key switch
    {
        "maxFps" => v >= 240 ? "Unlimited" : $"{v:0} fps",
        "miniZoom" => $"{v:0.0}x",
        "fadeSeconds" => $"{v:0} sec",
        _ => $"{v * 100:0}%"
    };

    /// <summary>
    /// Builds one control for a spec, seeded from _newSettings.Values, and registers under the spec
    /// key a closure that reads the control's value at save time.
    /// </summary>
    private FrameworkElement BuildRow(NewClientSettings.Spec spec, string[] languages)
    {
        double value = _newSettings!.Values[spec.Key];
        if (spec.Type == NewClientSettings.Kind.Toggle)
        {
            var checkBox = new CheckBox
            {
                Content = spec.Label,
                IsChecked = value > 0.5,
                ToolTip = spec.Help
            };
            // A toggle is stored as 1 or 0, and any stored value above 0.5 shows as checked.
            _newReaders[spec.Key] = () => checkBox.IsChecked == true ? 1 : 0;
            return checkBox;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4), ToolTip = spec.Help };
        row.Children.Add(new TextBlock { Text = spec.Label, Style = (Style)FindResource("RowLabel") });
        if (spec.Type == NewClientSettings.Kind.Slider)
        {
            var slider = new Slider
            {
                Minimum = spec.Min,
                Maximum = spec.Max,
                TickFrequency = spec.Step,
                IsSnapToTickEnabled = true,
                Value = value,
                Width = 240,
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = new TextBlock
            {
                Width = 80,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
                Text = SliderText(spec, value)
            };
            // The label shows the sanitized value, so it matches what the reader below will store.
            slider.ValueChanged += (_, e) => label.Text = SliderText(spec, NewClientSettings.Sanitize(spec, e.NewValue));
            row.Children.Add(slider);
            row.Children.Add(label);
            _newReaders[spec.Key] = () => NewClientSettings.Sanitize(spec, slider.Value);
            return row;
        }

        // Key specs list KeyNames, the language spec lists the first Max+1 language names (Max 3
        // gives four), and any other spec lists its Choices or nothing.
        string[] choices = spec.Type == NewClientSettings.Kind.Key
            ? NewClientSettings.KeyNames
            : spec.Key == "language" ? languages.Take((int)spec.Max + 1).ToArray() : spec.Choices ?? [];
        // The stored number is rounded and clamped to a valid index: 2.6 selects item 3 if there
        // are at least four items. An empty list clamps to 0.
        var combo = new ComboBox { ItemsSource = choices, SelectedIndex = Math.Clamp((int)Math.Round(value), 0, Math.Max(0, choices.Length - 1)) };
        row.Children.Add(combo);
        // A combo with nothing selected reports -1, which is stored as 0.
        _newReaders[spec.Key] = () => Math.Max(0, combo.SelectedIndex);
        return row;
    }

    /// <summary>Writes the client's own settings. Returns false (dialog stays open) if two keys clash.</summary>
    private bool SaveNewClient()
    {
        // Returns true when an old client is loaded, because there is nothing new-client to write.
        if (_newSettings == null)
        {
            return true;
        }

        // Every reader is copied into Values before the clash check, so the edits stay in
        // _newSettings even when the save is refused.
        foreach (var (key, read) in _newReaders)
        {
            _newSettings.Values[key] = read();
        }

        string? clash = _newSettings.DuplicateKey();
        if (clash != null)
        {
            MessageBox.Show($"Two shortcuts share a key: {clash}. Pick a different key for one of them.", "MWRO · Game settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Shows the Shortcuts tab, where the clashing keys can be changed.
            GameSettingsTabs.SelectedIndex = Array.FindIndex(NewTabs, t => t.Tab == 2);
            return false;
        }

        try
        {
            _newSettings.Save();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"The settings could not be saved.\n\n{ex.Message}", "MWRO · Game settings", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Binds the combo boxes (and the DataContext for the checkboxes) from the current settings.</summary>
    private void ShowSettings()
    {
        // Setting null first forces the bindings to refresh even when the same GameSettings object
        // is assigned again.
        DataContext = null;
        DataContext = _settings;
        CmbWindowMode.ItemsSource = WindowModes;
        // Fullscreen takes precedence when both flags are set.
        CmbWindowMode.SelectedIndex = _settings.Fullscreen ? 2 : (_settings.Borderless ? 1 : 0);

        var resolutions = GameSettings.Resolutions.Select(r => $"{r.Width} x {r.Height}").ToList();
        string current = $"{_settings.Width} x {_settings.Height}";
        // A saved resolution missing from the list is added, so it can still be selected and is
        // kept on save.
        if (!resolutions.Contains(current))
        {
            resolutions.Add(current);
        }

        CmbResolution.ItemsSource = resolutions;
        CmbResolution.SelectedItem = current;

        CmbForegroundFps.ItemsSource = GameSettings.ForegroundRates;
        // A saved rate missing from the list falls back to 50.
        CmbForegroundFps.SelectedItem = GameSettings.ForegroundRates.Contains(_settings.ForegroundFps) ? _settings.ForegroundFps : 50;
        // Runs after the foreground rate is chosen, because the background choices are limited by
        // it.
        FillBackgroundRates(_settings.BackgroundFps);

        CmbDpi.ItemsSource = GameSettings.DpiScales.Select(s => $"{s}%").ToList();
        // IndexOf returns -1 for an unlisted scale, which falls back to the first entry.
        CmbDpi.SelectedIndex = Math.Max(0, Array.IndexOf(GameSettings.DpiScales, _settings.DpiScale));

        CmbRaytrace.ItemsSource = LightModes;
        CmbRaytrace.SelectedIndex = _settings.Raytrace;
        CmbQuality.ItemsSource = LightQualities;
        CmbQuality.SelectedIndex = _settings.RaytraceQuality;
        CmbRange.ItemsSource = GameSettings.LightRanges;
        // A range missing from the list falls back to 200.
        CmbRange.SelectedItem = GameSettings.LightRanges.Contains(_settings.RaytraceRange) ? _settings.RaytraceRange : 200;
    }

    /// <summary>
    /// Maps each spec key to a closure that returns the current control value; SaveNewClient calls
    /// them all.
    /// </summary>
    private readonly Dictionary<string, Func<double>> _newReaders = new();

    /// <summary>All tabs of the old client, captured once so an old folder can be shown again after a 1.4 one.</summary>
    private readonly List<(object Header, object? Content)> _oldTabs = new();

    /// <summary>1.4 categories rebuilt per folder, matching the tab count of the old window.</summary>
    private static readonly (string Title, int Tab)[] NewTabs =
    [
        ("Display", 0),
        ("Audio", 1),
        ("Gameplay", 5),
        ("Shortcuts", 2),
        ("Chat", 4),
        ("Interface", 3)
    ];

    /// <summary>
    /// The old client's settings; ShowSettings and ReadCombos read and write this object.
    /// </summary>
    private GameSettings _settings = new();

    /// <summary>Offers the background frame rates that do not exceed the chosen foreground rate.</summary>
    private void FillBackgroundRates(int wanted)
    {
        // If no foreground rate is selected yet, 50 is used as the cap.
        int foreground = CmbForegroundFps.SelectedItem is int f ? f : 50;
        var options = GameSettings.BackgroundRates.Where(r => r <= foreground).ToList();
        CmbBackgroundFps.ItemsSource = options;
        // Keeps the wanted rate if it is offered, otherwise picks the highest offered rate at or
        // below both the wanted and foreground rates. If the rates were 10, 20, 30 with foreground
        // 25 and wanted 30, this gives 20. If no offered rate is that low, the lowest offered rate.
        CmbBackgroundFps.SelectedItem = options.Contains(wanted) ? wanted : options.LastOrDefault(r => r <= Math.Min(wanted, foreground), options[0]);
    }

    private void CmbForegroundFps_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can fire while the combos are still being created, before the background
        // combo exists.
        if (CmbBackgroundFps != null)
        {
            // Keeps the user's current background choice when there is one; otherwise the saved
            // value.
            FillBackgroundRates(CmbBackgroundFps.SelectedItem is int b ? b : _settings.BackgroundFps);
        }
    }

    /// <summary>Copies the current combo selections into the settings.</summary>
    private void ReadCombos()
    {
        // Windowed, index 0, clears both flags.
        _settings.Fullscreen = CmbWindowMode.SelectedIndex == 2;
        _settings.Borderless = CmbWindowMode.SelectedIndex == 1;
        if (CmbResolution.SelectedItem is string res)
        {
            // "1920 x 1080" splits on x and trims to "1920" and "1080"; anything that does not
            // parse leaves the size unchanged.
            var parts = res.Split('x', StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
            {
                _settings.Width = w;
                _settings.Height = h;
            }
        }

        if (CmbForegroundFps.SelectedItem is int fps)
        {
            _settings.ForegroundFps = fps;
        }

        if (CmbBackgroundFps.SelectedItem is int bg)
        {
            _settings.BackgroundFps = bg;
        }

        // A negative index means nothing is selected, which keeps the current value here and in
        // the checks below.
        if (CmbDpi.SelectedIndex >= 0)
        {
            _settings.DpiScale = GameSettings.DpiScales[CmbDpi.SelectedIndex];
        }

        if (CmbRaytrace.SelectedIndex >= 0)
        {
            _settings.Raytrace = CmbRaytrace.SelectedIndex;
        }

        if (CmbQuality.SelectedIndex >= 0)
        {
            _settings.RaytraceQuality = CmbQuality.SelectedIndex;
        }

        if (CmbRange.SelectedItem is int range)
        {
            _settings.RaytraceRange = range;
        }
    }

    private void BtnSave_OnClick(object sender, RoutedEventArgs e)
    {
        // The client is resolved each time the settings are saved, so a move before this click is respected.
        if (!IsOldClient(ClientFolder))
        {
            // On a clash or a failed write the dialog stays open so the user can correct it.
            if (!SaveNewClient())
            {
                return;
            }

            // ClientFolder is replaced with FindDefaultRoot's result before closing, so the caller
            // reads that value.
            ClientFolder = ClientExecutable.FindDefaultRoot(ClientFolder);
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
            return;
        }

        ReadCombos();
        try
        {
            // If saving fails, the dialog stays open with an error and DialogResult is left unset.
            _settings.Save(ClientFolder);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"The settings could not be saved.\n\n{ex.Message}", "MWRO · Game settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDefaults_OnClick(object sender, RoutedEventArgs e)
    {
        if (_newSettings != null)
        {
            _newSettings.ResetToDefaults();
            // The index is saved so the user stays on the same tab after the rows are rebuilt with
            // default values.
            int tab = GameSettingsTabs.SelectedIndex;
            BuildNewTabs(ClientFolder);
            GameSettingsTabs.SelectedIndex = tab;
            return;
        }

        // For an old client, a fresh GameSettings object supplies the defaults, and ShowSettings
        // rebinds every control.
        _settings = new GameSettings();
        ShowSettings();
    }

    private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select MWRO client folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // The browser starts at the current folder only if that folder still exists.
        if (Directory.Exists(ClientFolder))
        {
            dialog.SelectedPath = ClientFolder;
        }

        if (dialog.ShowDialog() != WinForms.DialogResult.OK)
        {
            return;
        }

        ClientFolder = dialog.SelectedPath;
        TxtFolder.Text = ClientFolder;
        // Reloads from the new folder, which may switch between the old and new editors.
        LoadFrom(ClientFolder);
    }
}
