/*
 * Builds a settings dialog in code and connects each control to one of three back ends: the
 * settings store, the Windows notification service, or the database manager. The constructor lays
 * out every control, and the Loaded handler then fills in values that need async reads. Dropdowns
 * and checkboxes save as soon as they change. Text fields are saved only by their Save buttons,
 * which check ranges first. Every handler reports through the one shared status line. A successful
 * refresh save or restore sets DialogResult, so a caller that opened the window with ShowDialog
 * can react, for example by reading the two refresh properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Pelvovo.Intelligence;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Used for backups, restore, pruning, cleanup, optimization and integrity checks.
    /// </summary>
    private readonly DatabaseManager _database;
    /// <summary>
    /// Holds the notification toggles, quiet hours and sound mode; the window reads their initial
    /// state from here and writes changes back through its async setters.
    /// </summary>
    private readonly WindowsNotificationService _notifications;
    /// <summary>
    /// Key/value settings store; keys are dotted strings, and all values are written as text.
    /// </summary>
    private readonly LibraryStore _store;
    /// <summary>
    /// Single feedback line shared by every handler; each action overwrites it, so only the most
    /// recent message is visible.
    /// </summary>
    private readonly TextBlock _status = new();
    private readonly TextBox _refreshInterval = new();
    private readonly TextBox _parallelism = new();
    private readonly TextBox _quietStart = new();
    private readonly TextBox _quietEnd = new();
    private readonly TextBox _backupRetention = new();
    private readonly TextBox _articleRetention = new();
    private readonly CheckBox _quietEnabled = new();
    private readonly CheckBox _automaticUpdateCheck = new();
    private readonly CheckBox _useProxy = new();
    /// <summary>
    /// Unlike the other inputs, this one gets its layout in the initializer because the constructor
    /// only adds items and a selection to it.
    /// </summary>
    private readonly ComboBox _language = new() { Width = 190, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 5, 0, 8) };
    /// <summary>
    /// Start at fixed defaults, are overwritten by the constructor arguments, and change again only
    /// after both refresh values are saved successfully.
    /// </summary>
    public int RefreshIntervalMinutes { get; private set; } = 30;
    public int MaxConcurrentRequests { get; private set; } = 8;

    public SettingsWindow(DatabaseManager database, WindowsNotificationService notifications, LibraryStore store, int refreshIntervalMinutes, int maxConcurrentRequests)
    {
        _database = database;
        _notifications = notifications;
        _store = store;
        // The incoming values are not range-checked here; they are only shown in the text boxes,
        // and validation happens when the user saves.
        RefreshIntervalMinutes = refreshIntervalMinutes; MaxConcurrentRequests = maxConcurrentRequests;
        Title = "Settings · PELVOVO INTELLIGENCE"; Width = 680; Height = 850;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush("#131211");
        // Runs after the control tree exists. Until the awaited reads finish, the maintenance
        // boxes show the defaults written by AddMaintenanceField and the update checkbox shows
        // true.
        Loaded += async (_, _) =>
        {
            AppTheme.Apply(this);
            try
            {
                await LoadMaintenanceSettingsAsync();
                var value = await _store.GetSettingAsync("updates.automaticCheck");
                // A missing or unparseable value counts as enabled: null gives true, "False" gives
                // false. Moving from true to false raises Unchecked, so the handler writes the
                // just-loaded value back to the store.
                _automaticUpdateCheck.IsChecked = !bool.TryParse(value, out var parsed) || parsed;
            }
            catch (Exception ex) { _status.Text = "Could not load settings: " + ex.Message; }
        };
        // At a large Windows scale the window may be taller than the screen, so the
        // content has to scroll rather than run off the bottom.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var root = new StackPanel { Margin = new Thickness(26) };
        scroll.Content = root;
        root.Children.Add(new TextBlock { Text = "Settings & database care", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3"), Margin = new Thickness(0,0,0,7) });
        root.Children.Add(new TextBlock { Text = "Choose how PELVOVO looks and which Windows notification events it sends. In-app notifications remain available in the Notifications Center.", Foreground = Brush("#9A9285"), TextWrapping=TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
        root.Children.Add(new TextBlock { Text = "APPEARANCE", Foreground=Brush("#E0A93B"), FontSize=10, FontWeight=FontWeights.SemiBold, Margin = new Thickness(0,14,0,8)});
        root.Children.Add(new TextBlock { Text = "Application language", Foreground = Brush("#9A9285") });
        // Index 0 is English and index 1 is Russian; the handler below relies on this order.
        _language.Items.Add(new ComboBoxItem { Content = "English" }); _language.Items.Add(new ComboBoxItem { Content = "Русский" });
        // The selection is set before SelectionChanged is attached, so building the window does
        // not trigger a save.
        _language.SelectedIndex = AppLanguage.Current == "Русский" ? 1 : 0;
        _language.SelectionChanged += async (_, _) =>
        {
            // Skips index -1, which occurs when nothing is selected.
            if (_language.SelectedIndex is 0 or 1)
            {
                // The language changes in memory before the save. If saving throws, the UI is
                // already switched but the choice is not persisted.
                AppLanguage.Set(_language.SelectedIndex == 1 ? "Русский" : "English");
                try
                {
                    await _store.SaveSettingAsync("ui.language", AppLanguage.Current);
                    // Re-applies the language to every open window, including this one. The main
                    // window also gets an extra label refresh.
                    foreach (Window window in Application.Current.Windows)
                    {
                        AppLanguage.Apply(window);
                        if (window is MainWindow main) main.RefreshLanguageLabels();
                    }
                    // Passed through T after the switch, so the message appears in the newly
                    // chosen language.
                    _status.Text = AppLanguage.T("Language saved.");
                }
                catch (Exception ex) { _status.Text = AppLanguage.T("Could not save language: ") + ex.Message; }
            }
        };
        root.Children.Add(_language);
        root.Children.Add(new TextBlock { Text="Application theme", Foreground = Brush("#9A9285") });
        // ItemsSource comes before SelectedItem in the initializer so the mode string can match an
        // item. A mode other than "Dark" or "Light" leaves nothing selected.
        var theme = new ComboBox { Width = 190, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Dark", "Light" }, SelectedItem = AppTheme.Mode, Margin=new Thickness(0,5,0,8) };
        // Attached after the initial selection, so only user changes are saved.
        theme.SelectionChanged += async (_, _) =>
        {
            if (theme.SelectedItem is string mode)
            {
                // The theme is applied to this window before saving, so a failed save leaves the
                // new look in place without persisting it.
                try { AppTheme.SetMode(mode, this); await _store.SaveSettingAsync("appearance.theme", mode); _status.Text = mode + " theme saved."; }
                catch (Exception ex) { _status.Text = "Could not save theme: " + ex.Message; }
            }
        };
        root.Children.Add(theme);
        root.Children.Add(new TextBlock { Text = "FEED REFRESH", Foreground=Brush("#E0A93B"), FontSize=10, FontWeight=FontWeights.SemiBold, Margin = new Thickness(0,14,0,8) });
        root.Children.Add(new TextBlock { Text = "Automatic refresh interval (5–1440 minutes)", Foreground = Brush("#9A9285") });
        // Filled from the constructor argument, which at this point equals RefreshIntervalMinutes.
        _refreshInterval.Text = refreshIntervalMinutes.ToString(); _refreshInterval.Margin = new Thickness(0, 5, 0, 10); _refreshInterval.Width = 170; _refreshInterval.HorizontalAlignment = HorizontalAlignment.Left;
        root.Children.Add(_refreshInterval);
        root.Children.Add(new TextBlock { Text = "Maximum simultaneous feed requests (1–64)", Foreground = Brush("#9A9285") });
        _parallelism.Text = maxConcurrentRequests.ToString(); _parallelism.Margin = new Thickness(0, 5, 0, 10); _parallelism.Width = 170; _parallelism.HorizontalAlignment = HorizontalAlignment.Left;
        root.Children.Add(_parallelism);
        _useProxy.Content = "Use the system proxy";
        // Mirrors the current static flag. It is set before the handlers at the next lines are
        // attached, so the initial state is not saved again.
        _useProxy.IsChecked = FeedService.UseSystemProxy;
        _useProxy.Foreground = Brush("#F1ECE3");
        _useProxy.Margin = new Thickness(2, 4, 0, 4);
        _useProxy.Checked += UseProxy_Changed;
        _useProxy.Unchecked += UseProxy_Changed;
        root.Children.Add(_useProxy);
        root.Children.Add(new TextBlock
        {
            Text =
                "Turn this on only if your network requires a proxy server (typical for company networks). " +
                "The proxy then connects to sites for you; PELVOVO still refuses local and reserved addresses, " +
                "but it can no longer check the address the proxy actually reaches.",
            Foreground = Brush("#9A9285"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Saves only the interval and parallelism boxes; the proxy checkbox above persists on its
        // own as soon as it changes.
        root.Children.Add(Action("Save refresh settings", SaveRefreshSettings_Click));
        root.Children.Add(new TextBlock { Text = "PROGRAM UPDATES", Foreground = Brush("#E0A93B"), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
        _automaticUpdateCheck.Content = "Automatically check for PELVOVO INTELLIGENCE updates";
        // Starts checked and is corrected by the Loaded handler. The handlers are attached
        // afterwards, so this initial value is never saved.
        _automaticUpdateCheck.IsChecked = true; _automaticUpdateCheck.Foreground = Brush("#F1ECE3"); _automaticUpdateCheck.Margin = new Thickness(2,4,0,4);
        _automaticUpdateCheck.Checked += AutomaticUpdateCheck_Changed; _automaticUpdateCheck.Unchecked += AutomaticUpdateCheck_Changed;
        root.Children.Add(_automaticUpdateCheck);
        root.Children.Add(new TextBlock
        {
            Text =
                "Checks the official PELVOVO website at startup and about once a day while the application is open. " +
                "It only notifies you; it does not download or install updates.",
            Foreground = Brush("#9A9285"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin=new Thickness(0,0,0,6)
        });
        root.Children.Add(new TextBlock { Text = "WINDOWS NOTIFICATIONS", Foreground = Brush("#E0A93B"), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
        // Sends a test notification immediately, independent of the per-kind toggles listed below
        // it.
        var test = Action("Send test Windows notification", TestNotification_Click);
        root.Children.Add(test);
        // The second argument is the key the notification service uses for that event kind; the
        // same key is used for both reading and saving the toggle.
        AddNotificationOption(root, "New publications", "new-article");
        AddNotificationOption(root, "Website changes", "website-change");
        AddNotificationOption(root, "Keyword matches", "keyword-match");
        AddNotificationOption(root, "Software releases", "software-release");
        AddNotificationOption(root, "Feed update errors", "source-error");
        root.Children.Add(new TextBlock { Text = "QUIET HOURS", Foreground = Brush("#E0A93B"), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 7) });
        _quietEnabled.Content = "Pause Windows notifications during quiet hours";
        // This checkbox has no change handler; its state is stored only when the Save quiet hours
        // button runs.
        _quietEnabled.IsChecked = _notifications.QuietHoursEnabled;
        _quietEnabled.Foreground = Brush("#F1ECE3");
        root.Children.Add(_quietEnabled);
        var times = new WrapPanel { Margin = new Thickness(0, 5, 0, 8) };
        // Formatted with the escaped-colon pattern that SaveQuietHours_Click parses with, so a
        // stored 22:00 round-trips as the text "22:00".
        _quietStart.Text = _notifications.QuietHoursStart.ToString("hh\\:mm");
        _quietEnd.Text = _notifications.QuietHoursEnd.ToString("hh\\:mm");
        _quietStart.Width = 75; _quietEnd.Width = 75;
        times.Children.Add(new TextBlock { Text = "From", Foreground = Brush("#9A9285"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        times.Children.Add(_quietStart);
        times.Children.Add(new TextBlock { Text = "To", Foreground = Brush("#9A9285"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 7, 0) });
        times.Children.Add(_quietEnd);
        root.Children.Add(times);
        root.Children.Add(Action("Save quiet hours", SaveQuietHours_Click));
        root.Children.Add(new TextBlock { Text = "Notification sound", Foreground = Brush("#9A9285"), Margin = new Thickness(0, 10, 0, 4) });
        // The sound mode saves immediately on change. A successful save writes no status message;
        // only a failure is reported.
        var soundMode = new ComboBox { Width=230, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Off", "System default", "Event-specific" }, SelectedItem=_notifications.SoundMode, Margin=new Thickness(0,3,0,4) };
        soundMode.SelectionChanged += async (_, _) =>
        {
            if (soundMode.SelectedItem is string mode)
            {
                try { await _notifications.SetSoundModeAsync(mode); }
                catch (Exception ex) { _status.Text = "Could not save sound setting: " + ex.Message; }
            }
        };
        root.Children.Add(soundMode);
        root.Children.Add(new TextBlock
        {
            Text = "Event-specific sounds distinguish source errors, keyword matches, website changes, and new publications. Sound settings are independent of Windows notification toggles.",
            Foreground = Brush("#9A9285"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,2,0,6)
        });
        // Maintenance
        root.Children.Add(new TextBlock { Text = "DATABASE", Foreground = Brush("#E0A93B"), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 10) });
        root.Children.Add(new TextBlock { Text = "Local SQLite library · online backups · configurable retention", Foreground = Brush("#9A9285"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,12) });
        // These defaults are visible only until LoadMaintenanceSettingsAsync replaces them with
        // valid stored values.
        AddMaintenanceField(root, "Backup retention (1–365 days)", _backupRetention, "14");
        AddMaintenanceField(root, "Read article retention before cleanup (days)", _articleRetention, "365");
        root.Children.Add(Action("Save maintenance settings", SaveMaintenanceSettings_Click));
        // Uses whatever is currently typed in the article retention box, even if it has not been
        // saved.
        root.Children.Add(Action("Clean old read articles…", CleanupArticles_Click));
        root.Children.Add(Action("Optimize database", OptimizeDatabase_Click));
        root.Children.Add(Action("Create backup now", Backup_Click));
        root.Children.Add(Action("Restore from backup…", Restore_Click));
        root.Children.Add(Action("Check database integrity", Integrity_Click));
        root.Children.Add(Action("Open backup folder", OpenFolder_Click));
        root.Children.Add(new TextBlock { Text = "DIAGNOSTICS", Foreground = Brush("#E0A93B"), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 10) });
        root.Children.Add(new TextBlock { Text = "Diagnostic reports contain application/runtime status and redacted recent logs. They do not include article or source database contents.", Foreground = Brush("#9A9285"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,9) });
        root.Children.Add(Action("Export diagnostic report…", ExportDiagnostics_Click));
        root.Children.Add(Action("Open application logs folder", OpenLogs_Click));
        // Initial hint text; the first action that reports status replaces it.
        _status.Text = "Automatic daily backups are created when the application starts. Restore first creates a safety backup of the current library.";
        _status.TextWrapping = TextWrapping.Wrap; _status.Foreground = Brush("#9A9285");
        _status.Margin = new Thickness(0, 22, 0, 0);
        root.Children.Add(_status);
        // The scroll viewer, not the stack panel, becomes the window content, so the whole form
        // scrolls as one.
        Content = scroll;
        // Called last, once every control above is already in the tree.
        AppLanguage.Apply(this);
    }

    /// <summary>
    /// Validates both boxes before writing anything. The interval is checked first and the method
    /// returns on the first failure, so "4" or "abc" saves nothing, while "1440" with "64" passes.
    /// </summary>
    private async void SaveRefreshSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(_refreshInterval.Text, out var minutes) || minutes is < 5 or > 1440)
        { _status.Text = "Refresh interval must be between 5 and 1440 minutes."; return; }
        if (!int.TryParse(_parallelism.Text, out var concurrent) || concurrent is < 1 or > 64)
        { _status.Text = "Parallel request limit must be between 1 and 64."; return; }
        try
        {
            // The two writes are sequential. If the second one throws, the interval is already
            // stored, but neither property is updated.
            await _store.SaveSettingAsync("refresh.intervalMinutes", minutes.ToString());
            await _store.SaveSettingAsync("refresh.maxConcurrent", concurrent.ToString());
            RefreshIntervalMinutes = minutes; MaxConcurrentRequests = concurrent;
            _status.Text = "Refresh settings saved.";
            // For a window opened with ShowDialog, setting DialogResult closes it and hands true
            // to the caller.
            DialogResult = true;
        }
        catch (Exception ex) { _status.Text = "Could not save settings: " + ex.Message; }
    }

    /// <summary>
    /// Each checkbox captures its own kind string in both closures. The initial IsChecked is set in
    /// the initializer, before the handlers exist, so building the list saves nothing.
    /// </summary>
    private void AddNotificationOption(Panel root, string label, string kind)
    {
        var check = new CheckBox { Content = label, IsChecked = _notifications.IsEnabled(kind), Foreground = Brush("#F1ECE3"), Margin=new Thickness(2,4,0,4), Padding=new Thickness(0,3,0,3) };
        check.Checked += async (_, _) =>
        {
            try { await _notifications.SetEnabledAsync(kind, true); }
            catch (Exception ex) { _status.Text = AppLanguage.T("Could not save settings: ") + ex.Message; }
        };
        check.Unchecked += async (_, _) =>
        {
            try { await _notifications.SetEnabledAsync(kind, false); }
            catch (Exception ex) { _status.Text = AppLanguage.T("Could not save settings: ") + ex.Message; }
        };
        root.Children.Add(check);
    }

    /// <summary>
    /// The setting is persisted before the static flag changes. If the save throws, the flag keeps
    /// its old value even though the checkbox shows the new one.
    /// </summary>
    private async void UseProxy_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            var on = _useProxy.IsChecked == true;
            await _store.SaveSettingAsync("network.useSystemProxy", on.ToString());
            FeedService.UseSystemProxy = on;
            _status.Text = AppLanguage.T("Proxy setting saved.");
        }
        catch (Exception ex) { _status.Text = AppLanguage.T("Could not save settings: ") + ex.Message; }
    }

    private async void AutomaticUpdateCheck_Changed(object sender, RoutedEventArgs e)
    {
        // bool.ToString writes "True" or "False", which bool.TryParse in the Loaded handler reads
        // back.
        try { await _store.SaveSettingAsync("updates.automaticCheck", (_automaticUpdateCheck.IsChecked == true).ToString()); _status.Text = AppLanguage.T("Update-check preference saved."); }
        catch (Exception ex) { _status.Text = AppLanguage.T("Could not save settings: ") + ex.Message; }
    }

    private async void SaveQuietHours_Click(object sender, RoutedEventArgs e)
    {
        // Parses with the current culture (null provider) and the escaped-colon pattern used to
        // display the times. Start and end are never compared, so a range such as 22:00 to 07:00
        // is accepted as entered.
        if (!TimeSpan.TryParseExact(_quietStart.Text.Trim(), "hh\\:mm", null, out var start) || start >= TimeSpan.FromDays(1))
        { _status.Text = "Start time must use 24-hour HH:mm format."; return; }
        if (!TimeSpan.TryParseExact(_quietEnd.Text.Trim(), "hh\\:mm", null, out var end) || end >= TimeSpan.FromDays(1))
        { _status.Text = "End time must use 24-hour HH:mm format."; return; }
        // Enabled state, start and end are saved together in one call, so a parse failure on
        // either time leaves all three unchanged.
        try { await _notifications.SetQuietHoursAsync(_quietEnabled.IsChecked == true, start, end); _status.Text = "Quiet hours saved."; }
        catch (Exception ex) { _status.Text = "Could not save quiet hours: " + ex.Message; }
    }

    /// <summary>
    /// Values that are missing, unparseable or out of range fall back to the same defaults as the
    /// constructor. For example, a stored backup value of "400" is shown as "14".
    /// </summary>
    private async System.Threading.Tasks.Task LoadMaintenanceSettingsAsync()
    {
        var backup = await _store.GetSettingAsync("database.backupRetentionDays");
        var articles = await _store.GetSettingAsync("database.articleRetentionDays");
        _backupRetention.Text = int.TryParse(backup, out var b) && b is >= 1 and <= 365 ? b.ToString() : "14";
        // The range 1–36500 matches the check in SaveMaintenanceSettings_Click and
        // CleanupArticles_Click.
        _articleRetention.Text = int.TryParse(articles, out var a) && a is >= 1 and <= 36500 ? a.ToString() : "365";
    }

    /// <summary>
    /// Overwrites the box text with the default each time it runs; the real stored value arrives
    /// later from the Loaded handler.
    /// </summary>
    private static void AddMaintenanceField(Panel panel, string label, TextBox box, string defaultValue)
    {
        panel.Children.Add(new TextBlock { Text = label, Foreground = Brush("#9A9285"), Margin=new Thickness(0,5,0,0) });
        box.Text = defaultValue; box.Width = 110; box.HorizontalAlignment = HorizontalAlignment.Left; box.Margin=new Thickness(0,4,0,6);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Both values are validated before either is stored. After both saves succeed, the new backup
    /// retention is passed straight to PruneAsync instead of waiting for a later run.
    /// </summary>
    private async void SaveMaintenanceSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(_backupRetention.Text, out var backups) || backups is < 1 or > 365)
        { _status.Text = "Backup retention must be between 1 and 365 days."; return; }
        if (!int.TryParse(_articleRetention.Text, out var articles) || articles is < 1 or > 36500)
        { _status.Text = "Article retention must be between 1 and 36500 days."; return; }
        try
        {
            await _store.SaveSettingAsync("database.backupRetentionDays", backups.ToString());
            await _store.SaveSettingAsync("database.articleRetentionDays", articles.ToString());
            await _database.PruneAsync(backups);
            _status.Text = "Database maintenance settings saved.";
        }
        catch (Exception ex) { _status.Text = "Could not save maintenance settings: " + ex.Message; }
    }

    private async void CleanupArticles_Click(object sender, RoutedEventArgs e)
    {
        // Uses the box text rather than the stored setting, so an edited but unsaved number is
        // what the cleanup applies.
        if (!int.TryParse(_articleRetention.Text, out var days) || days is < 1 or > 36500)
        { _status.Text = "Article retention must be between 1 and 36500 days."; return; }
        var confirm = MessageBox.Show(this, $"Remove read articles older than {days} days? Unread, starred, and offline-saved articles will be kept. A safety backup will be created first.", "Clean old articles", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            // The backup is awaited first. If it throws, the catch runs and no articles are
            // removed.
            _status.Text = "Creating safety backup…"; await _database.CreateBackupAsync(false);
            // Returns the number of removed articles, which the status message reports.
            var removed = await _database.CleanupOldStoriesAsync(days);
            _status.Text = $"Cleanup complete. Removed {removed} old read article(s).";
        }
        catch (Exception ex) { _status.Text = "Article cleanup failed: " + ex.Message; }
    }

    private async void OptimizeDatabase_Click(object sender, RoutedEventArgs e)
    {
        // The progress text is set before the await, so it stays visible while the optimization
        // runs.
        try { _status.Text = "Optimizing local database and full-text index…"; await _database.OptimizeAsync(); _status.Text = "Database and full-text index optimization completed."; }
        catch (Exception ex) { _status.Text = "Database optimization failed: " + ex.Message; }
    }

    private void TestNotification_Click(object sender, RoutedEventArgs e)
    {
        // Item1 is the success flag and Item2 the message. The message is shown in both cases,
        // with a prefix only on failure.
        var result = _notifications.TryShowTest();
        _status.Text = result.Item1 ? result.Item2 : "Windows notification unavailable: " + result.Item2;
    }

    /// <summary>
    /// Shared button factory: every action button gets the same layout and the given Click handler.
    /// </summary>
    private Button Action(string title, RoutedEventHandler handler)
    {
        var button = new Button { Content = title, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 9) };
        button.Click += handler;
        return button;
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // Passes the same false argument the cleanup and restore use for their safety backups; the
        // returned path is shown in the status line.
        try { _status.Text = "Creating consistent SQLite backup…"; var path = await _database.CreateBackupAsync(false); _status.Text = "Backup created: " + path; }
        catch (Exception ex) { _status.Text = "Backup failed: " + ex.Message; }
    }
    /// <summary>
    /// Two user gates come first: the file picker must return true and the confirmation must be
    /// Yes, otherwise nothing changes.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select a PELVOVO SQLite backup",
            Filter = "PELVOVO backup (*.db)|*.db|SQLite database (*.sqlite;*.db3)|*.sqlite;*.db3|All files (*.*)|*.*",
            InitialDirectory = _database.BackupDirectory,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        if (MessageBox.Show(this, "Restoring replaces the current library. A safety backup will be created first. Continue?", "Restore library", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Order matters: safety backup, then restore, then integrity check. If the backup fails,
        // the restore never runs. Any result other than "ok" is turned into an exception, so the
        // same catch reports it, and DialogResult is set only when verification passes.
        try { _status.Text = "Creating safety backup…"; await _database.CreateBackupAsync(false); _status.Text = "Validating and restoring backup…"; await _database.RestoreAsync(dialog.FileName); var check = await _database.CheckIntegrityAsync(); if (check != "ok") throw new System.IO.InvalidDataException("Restored database integrity check failed: " + check); _status.Text = "Library restored and verified."; DialogResult = true; }
        catch (Exception ex) { _status.Text = "Restore failed: " + ex.Message; }
    }
    private async void Integrity_Click(object sender, RoutedEventArgs e)
    {
        // Only the exact string "ok" counts as passing; any other text is shown to the user as
        // returned.
        try { _status.Text = "Checking database…"; var result = await _database.CheckIntegrityAsync(); _status.Text = result == "ok" ? "Database integrity check passed." : "Database check: " + result; }
        catch (Exception ex) { _status.Text = "Integrity check failed: " + ex.Message; }
    }
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // After opening the folder, its path is shown in the status line.
        try { _database.OpenBackupFolder(); _status.Text = _database.BackupDirectory; }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export PELVOVO diagnostic report",
            Filter = "Text report (*.txt)|*.txt",
            FileName = $"Pelvovo-diagnostics-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt",
            AddExtension = true, DefaultExt = "txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _status.Text = "Collecting local diagnostic status…";
            var report = await DiagnosticsService.BuildReportAsync(_store, _database);
            await System.IO.File.WriteAllTextAsync(dialog.FileName, report);
            _status.Text = "Diagnostic report exported: " + dialog.FileName;
        }
        catch (Exception ex) { AppLogger.Error("Diagnostic report export failed", ex); _status.Text = "Diagnostic export failed: " + AppLogger.Sanitize(ex.Message); }
    }
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // Shows the log directory path once the folder has been opened.
        try { DiagnosticsService.OpenLogFolder(); _status.Text = AppLogger.LogDirectory; }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
    /// <summary>
    /// Every color in the window passes through the theme helper instead of being used as a raw
    /// brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string color) { return AppTheme.Themed(color); }
}
