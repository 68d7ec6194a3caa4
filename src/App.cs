using System.Windows;
using System.Windows.Controls;

namespace Pelvovo.Intelligence;

/// <summary>
/// The program's start: opens the library, makes the daily backup, applies the stored settings and
/// shows the main window. Everything runs on the UI thread, so the one SQLite connection is never
/// used by two calls at once.
/// </summary>
public sealed class App : Application
{
    private LibraryStore? _store;
    private WindowsNotificationService? _notifications;

    [STAThread]
    public static void Main()
    {
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Startup += async (_, _) => await app.StartAsync();
        app.Exit += (_, _) => { app._notifications?.Dispose(); app._store?.Dispose(); };
        app.Run();
    }

    private async Task StartAsync()
    {
        try
        {
            AddStyles();
            // The library lives in PELVOVO_DATA_DIR when it is set, else in the local application
            // data folder.
            _store = new LibraryStore();
            await _store.InitializeAsync();
            var database = new DatabaseManager(_store);
            string? backupError = null;
            // A failed backup is reported once the window is up; the program goes on without it.
            try { await database.CreateDailyBackupIfMissingAsync(); }
            catch (Exception ex) { AppLogger.Error("Daily backup failed", ex); backupError = ex.Message; }
            AppLanguage.Set(await _store.GetSettingAsync("ui.language") ?? "English");
            AppTheme.SetMode(await _store.GetSettingAsync("appearance.theme") == "Light" ? "Light" : "Dark");
            FeedService.UseSystemProxy = bool.TryParse(await _store.GetSettingAsync("network.useSystemProxy"), out var proxy) && proxy;
            // Stored values outside the ranges SettingsWindow accepts fall back to the defaults.
            var interval = int.TryParse(await _store.GetSettingAsync("refresh.intervalMinutes"), out var minutes) && minutes is >= 5 and <= 1440 ? minutes : 30;
            var concurrent = int.TryParse(await _store.GetSettingAsync("refresh.maxConcurrent"), out var requests) && requests is >= 1 and <= 64 ? requests : 8;
            var engine = new IntelligenceEngine(_store);
            await engine.InitializeAsync();
            _notifications = new WindowsNotificationService(_store);
            await _notifications.LoadAsync();
            var main = new MainWindow(_store, database, engine, _notifications, interval, concurrent);
            MainWindow = main;
            AppTheme.Apply(main);
            AppLanguage.Apply(main);
            main.Show();
            if (backupError is not null)
                MessageBox.Show(main, AppLanguage.T("Daily backup failed: ") + backupError, "PELVOVO INTELLIGENCE", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Start failed", ex);
            MessageBox.Show(ex.Message, "PELVOVO INTELLIGENCE", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// The stock controls take their colours from the palette keys AppTheme.Publish writes, so they
    /// follow a theme switch. The stock combo box stays light in both modes, so its text keeps the
    /// dark accent-text colour, which is outside the palette AppTheme.Apply remaps.
    /// </summary>
    private void AddStyles()
    {
        Resources[typeof(Button)] = Style(typeof(Button), (Control.BackgroundProperty, "Btn"), (Control.ForegroundProperty, "Text"), (Control.BorderBrushProperty, "Line"));
        Resources[typeof(TextBox)] = Style(typeof(TextBox), (Control.BackgroundProperty, "Surface"), (Control.ForegroundProperty, "Text"), (Control.BorderBrushProperty, "Line"), (TextBox.CaretBrushProperty, "Text"));
        Resources[typeof(PasswordBox)] = Style(typeof(PasswordBox), (Control.BackgroundProperty, "Surface"), (Control.ForegroundProperty, "Text"), (Control.BorderBrushProperty, "Line"), (PasswordBox.CaretBrushProperty, "Text"));
        Resources[typeof(ListBox)] = Style(typeof(ListBox), (Control.BackgroundProperty, "Panel"), (Control.ForegroundProperty, "Text"), (Control.BorderBrushProperty, "Line"));
        Resources[typeof(CheckBox)] = Style(typeof(CheckBox), (Control.ForegroundProperty, "Text"));
        Resources[typeof(ComboBox)] = new Style(typeof(ComboBox)) { Setters = { new Setter(Control.ForegroundProperty, AppTheme.Themed("#1A1408")) } };
    }

    private static Style Style(Type type, params (DependencyProperty Property, string Key)[] values)
    {
        var style = new Style(type);
        foreach (var (property, key) in values) style.Setters.Add(new Setter(property, new DynamicResourceExtension(key)));
        return style;
    }
}
