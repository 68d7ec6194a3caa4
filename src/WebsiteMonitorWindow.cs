/*
 * Window for monitored pages, plus the dialog that adds one. Selecting a page loads its recorded
 * changes and shows its URL, or its last error, in the status line. Selecting a change shows its
 * previous and current text. Refresh runs WebsiteMonitorService.CheckAllAsync and then reloads
 * both lists. Add validates a URL and XPath in AddWebsiteMonitorDialog, fetches the page, and only
 * then stores the monitor and its baseline. Brush is shared with the other windows for their
 * colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.XPath;

namespace Pelvovo.Intelligence;

/// <summary>
/// Window for monitored pages: the pages with their last check and error on the left, and the
/// selected page's changes with their previous and current text on the right.
/// </summary>
public sealed class WebsiteMonitorWindow : Window
{
    private readonly LibraryStore _store;
    private readonly WebsiteMonitorService _service;
    private readonly ListBox _monitors = new();
    private readonly ListBox _changes = new();
    private readonly TextBox _details = new();
    private readonly TextBlock _status = new();

    public WebsiteMonitorWindow(LibraryStore store)
    {
        _store = store;
        // The service shares this window's store, so checks it records show up in the lists
        // reloaded here.
        _service = new WebsiteMonitorService(store);
        Title = "Website Monitor · PELVOVO";
        Width = 1040; Height = 700; MinWidth = 820; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Website Monitor", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var add = Button("Add a page to monitor");
        add.Margin = new Thickness(24, 0, 8, 0);
        add.Click += Add_Click;
        header.Children.Add(add);
        var check = Button("Refresh");
        check.Click += Check_Click;
        header.Children.Add(check);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // The text states the schedule, but this window itself checks pages only when Refresh is
        // clicked.
        var intro = new TextBlock { Text = "Checks run every 30 minutes while PELVOVO is open. Page text is normalized before comparison.", Foreground = Brush("#9A9285"), Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star widths split the grid 1 to 1.4: of 1000 px, the page list gets about 417 and
        // the right side about 583.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        _monitors.Background = Brush("#1F1D1A"); _monitors.Foreground = Brush("#F1ECE3"); _monitors.BorderBrush = Brush("#34302B");
        // Replacing ItemsSource clears the selection and raises this event too. LoadChangesAsync
        // then returns early because no monitor is selected.
        _monitors.SelectionChanged += async (_, _) => await LoadChangesAsync();
        Grid.SetColumn(_monitors, 0); grid.Children.Add(_monitors);
        var right = new Grid { Margin = new Thickness(12, 0, 0, 0) };
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.42, GridUnitType.Star) });
        // The change list sits in the first row by default, and the details box takes the larger
        // 0.58 share below it.
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.58, GridUnitType.Star) });
        _changes.Background = Brush("#1F1D1A"); _changes.Foreground = Brush("#F1ECE3"); _changes.BorderBrush = Brush("#34302B");
        _changes.SelectionChanged += (_, _) => ShowDetails();
        right.Children.Add(_changes);
        _details.IsReadOnly = true; _details.TextWrapping = TextWrapping.Wrap; _details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _details.Background = Brush("#1F1D1A"); _details.Foreground = Brush("#CFC8BC"); _details.BorderBrush = Brush("#34302B"); _details.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(_details, 1); right.Children.Add(_details);
        Grid.SetColumn(right, 1); grid.Children.Add(right);
        _status.Text = "Ready"; _status.Foreground = Brush("#E0A93B"); _status.Margin = new Thickness(0, 12, 0, 0); DockPanel.SetDock(_status, Dock.Bottom);
        // The status bar is docked before the grid, which fills the remaining space.
        root.Children.Add(_status); root.Children.Add(grid);
        Content = root; Loaded += async (_, _) => await LoadMonitorsAsync();
    }

    /// <summary>
    /// Colours go through the theme; KeywordWindow and the filter and keyword dialogs use this too.
    /// </summary>
    internal static SolidColorBrush Brush(string c) => AppTheme.Themed(c);
    private static Button Button(string text) => new() { Content = text, Padding = new Thickness(14, 8, 14, 8), Cursor = System.Windows.Input.Cursors.Hand };

    /// <summary>
    /// Reselects the page by Id after reloading, since the refreshed list holds new objects.
    /// </summary>
    private async Task LoadMonitorsAsync()
    {
        // The Id is read before ItemsSource is replaced, because the replacement drops the
        // selection.
        var selected = (_monitors.SelectedItem as WebsiteMonitor)?.Id;
        _monitors.ItemsSource = await _store.GetMonitorsAsync();
        // If the page is gone after the reload, FirstOrDefault gives null and nothing stays
        // selected.
        if (selected is not null) _monitors.SelectedItem = _monitors.ItemsSource.OfType<WebsiteMonitor>().FirstOrDefault(x => x.Id == selected);
    }

    private async Task LoadChangesAsync()
    {
        // With no page selected, the change list, details and status keep whatever they showed
        // before.
        if (_monitors.SelectedItem is not WebsiteMonitor monitor) return;
        _changes.ItemsSource = await _store.GetWebsiteChangesAsync(monitor.Id);
        // Details are cleared because the freshly loaded change list has nothing selected.
        _details.Text = "";
        // A stored error takes precedence over the URL in the status line.
        _status.Text = string.IsNullOrWhiteSpace(monitor.LastError) ? monitor.Url : AppLanguage.T("Check failed · ") + monitor.LastError;
    }

    private void ShowDetails()
    {
        if (_changes.SelectedItem is not WebsiteChange change) return;
        // The change's own string form heads the text, followed by both captures, so the two
        // versions can be compared side by side.
        _details.Text = $"{change}\n\n— Previous —\n{change.PreviousText}\n\n— Current —\n{change.CurrentText}";
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // The status is set before the first await, so it shows while the checks run.
        _status.Text = AppLanguage.T("Checking pages…");
        try
        {
            // CheckAllAsync counts failures of single pages itself, so this catch sees only
            // failures outside them, such as the monitor query, pruning or the reloads.
            var result = await _service.CheckAllAsync();
            await LoadMonitorsAsync();
            // The pages are reloaded first so the old page is reselected, and its changes are then
            // loaded for that selection.
            await LoadChangesAsync();
            // For example, 2 changes and 1 error give "Website content changed · 2 change(s) · 1
            // error(s)", while a quiet run shows "0 change(s) · 0 error(s)".
            _status.Text = (result.Changes > 0 ? AppLanguage.T("Website content changed") + " · " : "") + $"{result.Changes} change(s) · {result.Errors} error(s)";
        }
        catch (Exception x) { _status.Text = AppLanguage.T("Check failed · ") + x.Message; }
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddWebsiteMonitorDialog { Owner = this };
        AppTheme.Apply(dialog); AppLanguage.Apply(dialog);
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The page is fetched and its region found before anything is stored, so a page that
            // cannot be read leaves no monitor behind.
            var baseline = await _service.FetchAsync(dialog.PageUrl, dialog.RegionXPath);
            var uri = new Uri(dialog.PageUrl);
            await _store.AddMonitorAsync(uri.Host + uri.AbsolutePath.TrimEnd('/'), dialog.PageUrl, dialog.RegionXPath);
            // The monitor is looked up by its exact URL string, whether it was just added or
            // already existed. If none matches, First throws and the warning box reports it.
            var monitor = (await _store.GetMonitorsAsync()).First(x => x.Url == dialog.PageUrl);
            // A page that is already monitored keeps its region, so a capture of another region is
            // not stored as its check, and the status names the region it keeps.
            var sameRegion = monitor.RegionXPath == dialog.RegionXPath;
            if (sameRegion) await _store.SaveMonitorCheckAsync(monitor.Id, baseline.Hash, baseline.Text);
            await LoadMonitorsAsync();
            // Selecting the monitor raises SelectionChanged, which loads its changes.
            _monitors.SelectedItem = _monitors.ItemsSource.OfType<WebsiteMonitor>().First(x => x.Id == monitor.Id);
            _status.Text = sameRegion ? AppLanguage.T("Page added; baseline captured.")
                : AppLanguage.T("This page is already monitored and keeps its region: ") + (monitor.RegionXPath.Length > 0 ? monitor.RegionXPath : AppLanguage.T("the whole page"));
        }
        catch (Exception x) { MessageBox.Show(this, x.Message, AppLanguage.T("Monitor a page"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}

/// <summary>
/// Collects a page URL and an optional region XPath. DialogResult is set only after both checks
/// pass.
/// </summary>
internal sealed class AddWebsiteMonitorDialog : Window
{
    /// <summary>
    /// Both properties trim the text boxes on every read, so the caller gets the trimmed values
    /// after ShowDialog.
    /// </summary>
    public string PageUrl => _url.Text.Trim();
    public string RegionXPath => _xpath.Text.Trim();
    private readonly TextBox _url = new();
    private readonly TextBox _xpath = new();
    public AddWebsiteMonitorDialog()
    {
        Title = "Monitor a page"; Width = 580; Height = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = WebsiteMonitorWindow.Brush("#1F1D1A");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Monitor a page", FontSize = 21, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = "HTTPS or HTTP page URL", Foreground = WebsiteMonitorWindow.Brush("#9A9285") });
        // The box starts with the scheme filled in, so the user only types the rest of the
        // address.
        _url.Text = "https://"; _url.Margin = new Thickness(0, 5, 0, 12); _url.Padding = new Thickness(9); panel.Children.Add(_url);
        panel.Children.Add(new TextBlock { Text = "Region XPath (optional; blank monitors the whole page)", Foreground = WebsiteMonitorWindow.Brush("#9A9285") });
        _xpath.Margin = new Thickness(0, 5, 0, 18); _xpath.Padding = new Thickness(9); panel.Children.Add(_xpath);
        var ok = new Button { Content = "Add and capture baseline", Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Right };
        // Only absolute http or https URLs are accepted, and a given XPath must compile.
        ok.Click += (_, _) =>
        {
            if (!Uri.TryCreate(PageUrl, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) { MessageBox.Show(this, "Enter a valid HTTP or HTTPS page URL."); return; }
            // Compiling checks only the XPath syntax. An expression that selects nothing on the
            // page passes here and fails later in Capture, whose error Add_Click shows.
            try { if (RegionXPath.Length > 0) XPathExpression.Compile(RegionXPath); DialogResult = true; }
            catch (XPathException x) { MessageBox.Show(this, x.Message, "Invalid XPath"); }
        };
        panel.Children.Add(ok); Content = panel;
    }
}
