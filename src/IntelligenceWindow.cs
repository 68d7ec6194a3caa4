/*
 * Builds, in code, the WPF window that fronts the AI features, plus a small dialog for picking a
 * model name. The toolbar's three buttons do different kinds of work. One opens the AI settings
 * dialog and refreshes the status line when it is accepted. One asks the engine for a daily brief
 * of the last day's stories. One scans the last two weeks locally with TrendDetector and never
 * calls the AI. Results and error messages go into one read-only text box, and short progress text
 * goes into the status line.
 */
namespace Pelvovo.Intelligence;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public sealed class IntelligenceWindow : Window
{
    private readonly LibraryStore _store; private readonly IntelligenceEngine _engine;
    private readonly TextBlock _status = new();
    private readonly TextBox _result = new();
    public IntelligenceWindow(LibraryStore store, IntelligenceEngine engine)
    {
        _store = store; _engine = engine; Title = "Intelligence · PELVOVO"; Width = 940; Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(22) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        toolbar.Children.Add(new TextBlock { Text = "Intelligence Engine", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var settings = Button("⚙  AI settings"); settings.Margin = new Thickness(24, 0, 8, 0); settings.Click += Settings_Click; toolbar.Children.Add(settings);
        var summarize = Button("Generate daily brief"); summarize.Click += Brief_Click; toolbar.Children.Add(summarize);
        var trends = Button("Detect trends"); trends.Margin = new Thickness(8, 0, 0, 0); trends.Click += Trends_Click; toolbar.Children.Add(trends);
        // Docked children are added before _result so that, as the DockPanel's last child, the
        // text box fills the remaining space.
        DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        var note = new TextBlock { Text = "AI is optional and everything else works without it. Use Ollama on this PC (article text stays here) or connect your own OpenAI-compatible server or service in AI settings; with a remote service, the text of the articles you analyze is sent to it.", Foreground = Brush("#9A9285"), Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);
        _status.Text = "AI is not configured"; _status.Foreground = Brush("#E0A93B"); DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        _result.IsReadOnly = true; _result.TextWrapping = TextWrapping.Wrap; _result.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _result.Background = Brush("#1F1D1A"); _result.Foreground = Brush("#CFC8BC"); _result.BorderBrush = Brush("#34302B"); _result.Padding = new Thickness(14);
        root.Children.Add(_result); Content = root;
        // The placeholder status is replaced on Loaded with the engine's current description,
        // passed through AppLanguage.T.
        Loaded += (_, _) => _status.Text = AppLanguage.T(_engine.Description);
    }
    /// <summary>
    /// Internal so ModelPickerWindow reuses the same themed palette.
    /// </summary>
    internal static SolidColorBrush Brush(string c) => AppTheme.Themed(c);
    private static Button Button(string text) => new() { Content = text, Padding = new Thickness(13, 8, 13, 8), Cursor = Cursors.Hand };
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The status is refreshed only when the dialog reports success; a cancelled dialog leaves
        // it unchanged.
        if (new AiSettingsWindow(_engine) { Owner = this }.ShowDialog() == true) _status.Text = AppLanguage.T(_engine.Description);
    }
    private async void Brief_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready()) return;
        // Takes the last 24 hours, limited to 30 stories to match the cap in DailyBriefAsync; any
        // store or AI exception is shown in the result box.
        try { _status.Text = "Preparing daily briefing…"; var stories = await _store.GetStoriesSinceAsync(DateTime.UtcNow.AddDays(-1), 30); _result.Text = await _engine.DailyBriefAsync(stories); _status.Text = $"Briefing · {stories.Count} recent publications"; }
        catch (Exception exception) { _status.Text = "AI request failed"; _result.Text = exception.Message; }
    }
    private async void Trends_Click(object sender, RoutedEventArgs e)
    {
        // No Ready check here: trends are computed locally, so the scan works without a configured
        // model.
        var stories = await _store.GetStoriesSinceAsync(DateTime.UtcNow.AddDays(-14), 10000);
        var trends = TrendDetector.Detect(stories, DateTime.UtcNow);
        // The momentum format prints 1.5 as "+150%", -0.5 as "-50%" and zero as "0%".
        _result.Text = trends.Count == 0 ? "Not enough repeated titles in the last 14 days to calculate trend signals." : string.Join("\n", trends.Select(x => $"{x.Term}  ·  last 7 days: {x.RecentCount}  ·  previous 7 days: {x.PriorCount}  ·  momentum: {x.Momentum:+0%;-0%;0%}"));
        _status.Text = $"Local trend scan · {stories.Count} articles";
    }
    /// <summary>
    /// Returns false after showing an information box when no model is set, so callers stop before
    /// contacting the AI.
    /// </summary>
    private bool Ready() { if (_engine.IsConfigured) return true; MessageBox.Show(this, "Configure a local Ollama model in AI settings first.", "AI is optional", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
}

internal sealed class ModelPickerWindow : Window
{
    /// <summary>
    /// Empty when nothing is selected.
    /// </summary>
    public string SelectedModel => _list.SelectedItem?.ToString() ?? "";
    private readonly ListBox _list = new();
    public ModelPickerWindow(IReadOnlyList<string> models)
    {
        Title = "Select installed model"; Width = 420; Height = 450; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = IntelligenceWindow.Brush("#1F1D1A");
        var root = new DockPanel { Margin = new Thickness(18) };
        var ok = new Button { Content = "Select model", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 12, 0, 0) };
        // The dialog closes only once a model is selected, because setting DialogResult closes a
        // window shown with ShowDialog.
        ok.Click += (_, _) => { if (_list.SelectedItem is not null) { DialogResult = true; } };
        DockPanel.SetDock(ok, Dock.Bottom); root.Children.Add(ok);
        _list.ItemsSource = models; _list.Background = IntelligenceWindow.Brush("#131211"); _list.Foreground = IntelligenceWindow.Brush("#F1ECE3"); root.Children.Add(_list);
        Content = root;
    }
}
