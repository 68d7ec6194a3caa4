/*
 * Collects the criteria for a new smart filter in a modal window whose controls are all built in
 * code. The Filter property builds a fresh SmartFilter from the current control values each time
 * it is read. The Save button checks the name and the age field first, and only then sets
 * DialogResult so the window closes with a positive result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;

namespace Pelvovo.Intelligence;

internal sealed class SmartFilterDialog : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _query = new();
    private readonly TextBox _author = new();
    private readonly TextBox _category = new();
    private readonly TextBox _source = new();
    private readonly TextBox _age = new();
    private readonly CheckBox _unread = new() { Content = "Unread only" };
    private readonly CheckBox _starred = new() { Content = "Starred only" };
    private readonly CheckBox _image = new() { Content = "Articles with an image" };
    /// <summary>
    /// Each read builds a new object from trimmed text. A non-numeric age becomes 0 and a number
    /// out of range is clamped, so "abc" gives 0 and "99999" gives 36500. Comparing IsChecked with
    /// true treats the null, indeterminate state as unchecked.
    /// </summary>
    public SmartFilter Filter => new()
    {
        Name = _name.Text.Trim(), Query = _query.Text.Trim(), Author = _author.Text.Trim(), Category = _category.Text.Trim(), Source = _source.Text.Trim(),
        MaxAgeDays = int.TryParse(_age.Text, out var days) ? Math.Clamp(days, 0, 36500) : 0, ImageOnly = _image.IsChecked == true, UnreadOnly = _unread.IsChecked == true, StarredOnly = _starred.IsChecked == true
    };
    public SmartFilterDialog()
    {
        Title = "Create smart filter"; Width = 520; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WebsiteMonitorWindow.Brush("#1F1D1A");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Create smart filter", FontSize = 21, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 0, 0, 16) });
        AddField(panel, "Filter name", _name);
        AddField(panel, "Text in title or content", _query);
        AddField(panel, "Author contains", _author);
        AddField(panel, "Source category", _category);
        AddField(panel, "Source name contains", _source);
        AddField(panel, "Published within the last N days (0 = any time)", _age);
        // The age starts at "0" so the save check passes unless the user edits it. An empty field
        // would fail int.TryParse.
        _age.Text = "0";
        _image.Foreground = _unread.Foreground = _starred.Foreground = WebsiteMonitorWindow.Brush("#F1ECE3");
        _image.Margin = _unread.Margin = new Thickness(0, 8, 0, 0);
        _starred.Margin = new Thickness(0, 8, 0, 16);
        panel.Children.Add(_image); panel.Children.Add(_unread); panel.Children.Add(_starred);
        var save = new Button { Content = "Save filter", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(15, 8, 15, 8) };
        // The name is checked after trimming, so a name of only spaces is rejected. The age is
        // checked strictly here, although Filter would clamp it, so the user sees a message
        // instead of a silently changed value. Setting DialogResult closes a window opened with
        // ShowDialog.
        save.Click += (_, _) => { if (Filter.Name.Length == 0) { MessageBox.Show(this, "Enter a filter name."); return; } if (!int.TryParse(_age.Text, out var d) || d is < 0 or > 36500) { MessageBox.Show(this, "Enter a number from 0 to 36500 for publication age."); return; } DialogResult = true; };
        panel.Children.Add(save);
        // The scroll viewer lets the content scroll when the window's fixed height of 700 is too
        // small for it.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// Adds a grey label and then its text box, so each field appears in the order of the calls in
    /// the constructor.
    /// </summary>
    private static void AddField(Panel panel, string label, TextBox box)
    {
        panel.Children.Add(new TextBlock { Text = label, Foreground = WebsiteMonitorWindow.Brush("#9A9285"), Margin = new Thickness(0, 5, 0, 0) });
        box.Padding = new Thickness(9); box.Margin = new Thickness(0, 4, 0, 6); panel.Children.Add(box);
    }
}
