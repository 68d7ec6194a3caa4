/*
 * Lists the saved smart filters and lets the user create, delete or apply one. Each store change
 * is followed by a reload of the list. Applying sets Applied and then DialogResult, so a caller
 * that opened the window with ShowDialog gets true and reads Applied afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelvovo.Intelligence;

/// <summary>
/// Lists the saved smart filters. "Apply selected" closes the window with true and leaves the
/// filter in Applied for the main window's story list.
/// </summary>
public sealed class SmartFiltersWindow : Window
{
    private readonly LibraryStore _store;
    private readonly ListBox _filters = new();
    /// <summary>
    /// Stays null unless Apply is clicked with a filter selected, so a null here means nothing was
    /// applied.
    /// </summary>
    public SmartFilter? Applied { get; private set; }

    public SmartFiltersWindow(LibraryStore store)
    {
        _store = store;
        Title = "Smart Filters"; Width = 560; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WebsiteMonitorWindow.Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(20) };
        // The header and the button row are docked before the list is added, so the list, added
        // last, fills the space between them.
        root.Children.Add(Docked(new TextBlock { Text = "Saved smart filters", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 0, 0, 14) }, Dock.Top));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(Action("Create filter", Create_Click));
        buttons.Children.Add(Action("Apply selected", Apply_Click));
        buttons.Children.Add(Action("Delete", Delete_Click));
        root.Children.Add(Docked(buttons, Dock.Bottom));
        _filters.Background = WebsiteMonitorWindow.Brush("#1F1D1A"); _filters.Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"); _filters.BorderBrush = WebsiteMonitorWindow.Brush("#34302B");
        root.Children.Add(_filters);
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Docked sets the attached Dock property and returns the same element, so it can be passed
    /// straight to Children.Add.
    /// </summary>
    private static UIElement Docked(UIElement element, Dock dock) { DockPanel.SetDock(element, dock); return element; }
    private static Button Action(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += handler;
        return button;
    }

    private async Task LoadAsync() => _filters.ItemsSource = await _store.GetSmartFiltersAsync();

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SmartFilterDialog { Owner = this };
        AppTheme.Apply(dialog); AppLanguage.Apply(dialog);
        // A cancelled or closed dialog returns false or null, and nothing is saved.
        if (dialog.ShowDialog() != true) return;
        // The save and the reload share one try, so a failed save shows the warning and leaves the
        // list as it was.
        try { await _store.SaveSmartFilterAsync(dialog.Filter); await LoadAsync(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, AppLanguage.T("Create smart filter"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the click does nothing, and the window stays open.
        if (_filters.SelectedItem is not SmartFilter filter) return;
        Applied = filter;
        DialogResult = true;
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The filter is deleted by Id at once, with no confirmation. A click with nothing selected
        // does nothing.
        if (_filters.SelectedItem is not SmartFilter filter) return;
        try { await _store.DeleteSmartFilterAsync(filter.Id); await LoadAsync(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, AppLanguage.T("Delete"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
