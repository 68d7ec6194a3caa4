/*
 * A WPF window that shows store statistics as metric cards plus two bar charts, for the last 24
 * hours and the last 7 days. The constructor builds the layout once and keeps the metric panel,
 * both bar panels and both status text blocks as fields. LoadAsync runs when the window loads and
 * whenever Refresh is clicked. It fetches one snapshot from LibraryStore and clears and refills
 * those fields, so repeated loads replace content instead of adding to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelvovo.Intelligence;

/// <summary>Professional archive, monitoring, keyword and software dashboard.</summary>
public sealed class DashboardWindow : Window
{
    private readonly LibraryStore _store;
    private readonly WrapPanel _metrics = new();
    private readonly StackPanel _hourBars = new() { Orientation = Orientation.Horizontal, Height = 170, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly StackPanel _dayBars = new() { Orientation = Orientation.Horizontal, Height = 170, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly TextBlock _release = new();
    private readonly TextBlock _refreshed = new();

    public DashboardWindow(LibraryStore store)
    {
        _store = store; Title = "Dashboard · PELVOVO INTELLIGENCE"; Width = 1050; Height = 760; MinWidth = 820; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 22), LastChildFill = false };
        header.Children.Add(new TextBlock { Text = "Operational dashboard", FontSize = 25, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var refresh = Button("Refresh"); refresh.Click += async (_, _) => await LoadAsync(); DockPanel.SetDock(refresh, Dock.Right); header.Children.Add(refresh);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        // The status row is docked to the bottom before the scroll viewer is added. Because a
        // DockPanel lets its last child fill the leftover space, the scroll viewer must come last.
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) }; _release.Foreground = Brush("#E0A93B"); _release.VerticalAlignment = VerticalAlignment.Center; _refreshed.Foreground = Brush("#9A9285"); _refreshed.HorizontalAlignment = HorizontalAlignment.Right; status.Children.Add(_release); status.Children.Add(new TextBlock { Text = "   ·   ", Foreground = Brush("#6F685D") }); status.Children.Add(_refreshed); DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel(); _metrics.Margin = new Thickness(0, 0, 0, 22); stack.Children.Add(_metrics);
        stack.Children.Add(Chart("Publication activity · last 24 hours", _hourBars));
        stack.Children.Add(Chart("Publication activity · last 7 days", _dayBars));
        // The first load starts on Loaded, so the window appears before the snapshot query
        // finishes.
        scroll.Content = stack; root.Children.Add(scroll); Content = root; Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The snapshot is requested with UTC time, while the "updated" stamp below shows local
            // time.
            var s = await _store.GetDashboardSnapshotAsync(DateTime.UtcNow);
            _metrics.Children.Clear();
            AddMetric("Sources", s.Sources); AddMetric("Archived articles", s.Articles); AddMetric("Unread", s.Unread); AddMetric("Monitored sites", s.MonitoredSites); AddMetric("Site changes · 24h", s.SiteChanges); AddMetric("Keyword matches · 24h", s.KeywordMatches); AddMetric("Software projects", s.SoftwareProjects);
            DrawBars(_hourBars, s.HourlyActivity, 24); DrawBars(_dayBars, s.DailyActivity, 7);
            _release.Text = "Latest software release: " + s.LatestRelease; _refreshed.Text = "Dashboard updated " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex) { _metrics.Children.Clear(); _metrics.Children.Add(new TextBlock { Text = "Could not load dashboard: " + ex.Message, Foreground = Brush("#EF7B7B"), TextWrapping = TextWrapping.Wrap }); }
    }
    private void AddMetric(string label, int value)
    {
        var card = new Border { Width = 215, Height = 100, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(16), CornerRadius = new CornerRadius(9), Background = Brush("#1F1D1A"), BorderBrush = Brush("#34302B"), BorderThickness = new Thickness(1) };
        var sp = new StackPanel(); sp.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, Foreground = Brush("#9A9285"), FontWeight = FontWeights.SemiBold }); sp.Children.Add(new TextBlock { Text = value.ToString("N0"), FontSize = 28, Foreground = Brush("#E0A93B"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) }); card.Child = sp; _metrics.Children.Add(card);
    }
    private Border Chart(string title, UIElement plot)
    {
        var outer = new StackPanel(); outer.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Brush("#F1ECE3"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
        var panel = new Border { Background = Brush("#1F1D1A"), BorderBrush = Brush("#34302B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(16), Child = plot, Margin = new Thickness(0,0,0,16) };
        outer.Children.Add(panel); return new Border { Child = outer };
    }
    private static void DrawBars(Panel target, IReadOnlyList<int> values, int count)
    {
        // Max is at least 1, so an empty or all-zero series never divides by zero.
        target.Children.Clear(); var max = Math.Max(1, values.DefaultIfEmpty(0).Max());
        for (var i = 0; i < count; i++)
        {
            // Missing positions are shown as 0, and values beyond count are ignored.
            var value = i < values.Count ? values[i] : 0;
            // The width depends on the chart: the 24-bar chart uses 32 px columns and the 7-bar
            // chart uses 105 px.
            var column = new StackPanel { Width = count == 24 ? 32 : 105, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2,0,2,0) };
            column.Children.Add(new TextBlock { Text = value == 0 ? "" : value.ToString(), FontSize = 9, Foreground = Brush("#9A9285"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,4)});
            // Heights are scaled so the largest value is 112 px tall, with a 3 px minimum so zero
            // bars stay visible. For example, with a max of 40, a value of 10 is 28 px tall.
            var bar = new Border { Height = Math.Max(3, 112.0 * value / max), Background = Brush("#E0A93B"), CornerRadius = new CornerRadius(3,3,0,0), HorizontalAlignment = HorizontalAlignment.Stretch, ToolTip = $"{value} publications" };
            column.Children.Add(bar);
            // Hour bars are labelled "00" to "23" by index. Day bars are labelled so that index 6
            // is today and index 0 is six days ago.
            var label = count == 24 ? $"{i:00}" : DateTime.Today.AddDays(i - 6).ToString("ddd");
            column.Children.Add(new TextBlock { Text = label, FontSize = 9, Foreground = Brush("#9A9285"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }); target.Children.Add(column);
        }
    }
    private static SolidColorBrush Brush(string color) => AppTheme.Themed(color);
    private static Button Button(string title) { var b = new Button { Content = title, Padding = new Thickness(15, 9, 15, 9), Cursor = System.Windows.Input.Cursors.Hand }; return b; }
}
