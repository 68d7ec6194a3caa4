/*
 * Shows the store's notifications in a multi-select list and lets the user mark the selected ones
 * as read. The list is filled when the window loads and is filled again after each mark-read pass,
 * so the rows always come from a fresh store query. Any failure during a pass is shown in a
 * warning box.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelvovo.Intelligence;

/// <summary>
/// The Notifications Center: every notification row of the library, newest first, whatever the
/// Windows notification settings say.
/// </summary>
public sealed class NotificationsWindow : Window
{
    private readonly LibraryStore _store;
    /// <summary>
    /// Extended selection lets Ctrl and Shift pick several rows, and the read button then marks all
    /// of them.
    /// </summary>
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended };

    public NotificationsWindow(LibraryStore store)
    {
        _store = store;
        Title = "Notifications · PELVOVO"; Width = 900; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WebsiteMonitorWindow.Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Notifications Center", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var read = new Button { Content = "Mark selected as read", Margin = new Thickness(24, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
        read.Click += MarkRead_Click;
        header.Children.Add(read);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        _list.Background = WebsiteMonitorWindow.Brush("#1F1D1A"); _list.Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"); _list.BorderBrush = WebsiteMonitorWindow.Brush("#34302B");
        root.Children.Add(_list);
        Content = root;
        // The first query waits for Loaded, so the window appears before the store is read.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync() => _list.ItemsSource = await _store.GetNotificationsAsync();

    private async void MarkRead_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The selection is copied into a list before the awaits, so the loop does not walk the
            // live SelectedItems collection while other UI work runs between store calls.
            foreach (var notification in _list.SelectedItems.OfType<AppNotification>().ToList())
                await _store.MarkNotificationReadAsync(notification.Id);
            // The reload runs only after every mark succeeds. If one mark throws, the rows before
            // it stay marked but the list is not refreshed.
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, AppLanguage.T("Notifications Center"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
