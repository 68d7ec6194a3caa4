/*
 * Builds the three-column reader window and runs all of its actions against LibraryStore on the UI
 * thread. The timers call RefreshAllAsync and CheckMonitorsAsync. Each feed passes through
 * CheckSourceAsync, which fetches it, saves new stories, evaluates keywords and records success or
 * the error. AfterChecksAsync then reloads the sources and stories and passes the notification
 * rows to WindowsNotificationService. The story list shows pages of PageSize rows, built from
 * _view together with the search box and the sort choice. Selecting a row loads the full text into
 * the reader, marks the story read and shows its AI note. The status line is stored as a function,
 * so it can be rebuilt after the language changes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pelvovo.Intelligence;

/// <summary>
/// The main window: navigation and sources on the left, the story list in the middle and the
/// reader on the right. Feeds refresh on a timer every RefreshIntervalMinutes and website monitors
/// every 30 minutes; new notification rows go to the WindowsNotificationService after each run.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The first load asks for this many rows, and so does each click on "Load older publications".
    /// With 200 rows shown, the next click asks for rows from offset 200.
    /// </summary>
    private const int PageSize = 200;
    private readonly LibraryStore _store;
    private readonly DatabaseManager _database;
    private readonly IntelligenceEngine _engine;
    private readonly WindowsNotificationService _notifications;
    /// <summary>
    /// One instance serves every refresh, retry and feed discovery made from this window.
    /// </summary>
    private readonly FeedService _feeds = new();
    private readonly ArticleReaderService _reader;
    private readonly WebsiteMonitorService _monitors;
    private readonly DispatcherTimer _refreshTimer = new();
    /// <summary>
    /// Page checks run on this fixed 30-minute interval. Feed refreshes use _refreshTimer, whose
    /// interval comes from the settings.
    /// </summary>
    private readonly DispatcherTimer _monitorTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly ListBox _sources = new() { MaxHeight = 340, BorderThickness = new Thickness(0) };
    private readonly ListBox _stories = new() { BorderThickness = new Thickness(0) };
    /// <summary>
    /// Bound as the story list's ItemsSource, so clearing it and adding to it redraws the list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<Story> _storyItems = [];
    private readonly TextBox _search = new() { Padding = new Thickness(8), ToolTip = "Search stories" };
    private readonly ComboBox _sort = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _listTitle = new() { Text = "All stories", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3") };
    private readonly TextBlock _count = new() { FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush("#E0A93B"), Margin = new Thickness(0, 10, 0, 8) };
    private readonly TextBlock _status = new() { Foreground = Brush("#E0A93B"), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _kicker = new() { Text = "SELECT A STORY", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush("#E0A93B") };
    private readonly TextBlock _title = new() { Text = "Your intelligence workspace", FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#F1ECE3"), Margin = new Thickness(0, 8, 0, 6) };
    private readonly TextBlock _meta = new() { Text = "Stories from your monitored sources appear here.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#9A9285") };
    private readonly TextBlock _body = new() { Text = "Add a feed to begin building your local information archive. Select any story to read its summary and open the original source.", TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22, Foreground = Brush("#CFC8BC"), Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock _ai = new() { Text = "AI is optional. Configure a model in AI settings to analyze this story.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#CFC8BC"), Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Criteria of the current view: all stories, unread, starred, one source or a smart filter.
    /// Criteria adds the search box and the sort choice on top of it.
    /// </summary>
    private StoryCriteria _view = new();
    /// <summary>
    /// The story the reader shows, which every reader action uses through Selected. It can differ
    /// from the list's selection once the list has been reloaded.
    /// </summary>
    private Story? _current;
    private Func<string> _statusText = () => AppLanguage.T("Ready");
    /// <summary>
    /// True for the whole of RefreshAllAsync. Timer ticks and clicks made meanwhile return at once,
    /// and Settings_Click refuses to open.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True while website monitors are checked; Settings_Click reads it to refuse opening during a
    /// check.
    /// </summary>
    private bool _checkingPages;
    /// <summary>
    /// Set while the source list's items are replaced, so the selection change this causes does not
    /// open a source view.
    /// </summary>
    private bool _loadingSources;

    /// <summary>
    /// The setters are private; after construction, only Settings_Click changes these values, and
    /// only when the settings dialog returns true.
    /// </summary>
    public int RefreshIntervalMinutes { get; private set; }
    public int MaxConcurrentRequests { get; private set; }

    public MainWindow(LibraryStore store, DatabaseManager database, IntelligenceEngine engine, WindowsNotificationService notifications, int refreshIntervalMinutes, int maxConcurrentRequests)
    {
        _store = store; _database = database; _engine = engine; _notifications = notifications;
        RefreshIntervalMinutes = refreshIntervalMinutes; MaxConcurrentRequests = maxConcurrentRequests;
        // Offline copies are kept beside the library, so PELVOVO_DATA_DIR holds them too.
        _reader = new ArticleReaderService(store, Path.Combine(Path.GetDirectoryName(store.DatabasePath)!, "offline"));
        _monitors = new WebsiteMonitorService(store);
        Title = "PELVOVO INTELLIGENCE"; Width = 1440; Height = 900; MinWidth = 1100; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brush("#131211");

        var root = new DockPanel();
        var top = new DockPanel { Margin = new Thickness(18, 12, 18, 12), LastChildFill = false };
        top.Children.Add(new TextBlock { Text = "PELVOVO INTELLIGENCE  ·  LOCAL MODE", FontWeight = FontWeights.SemiBold, Foreground = Brush("#E0A93B"), VerticalAlignment = VerticalAlignment.Center });
        var refresh = Action("↻  Refresh all", async (_, _) => await RefreshAllAsync()); DockPanel.SetDock(refresh, Dock.Right); top.Children.Add(refresh);
        var add = Action("＋  Add source", AddSource_Click); DockPanel.SetDock(add, Dock.Right); top.Children.Add(add);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var bottom = new DockPanel { Margin = new Thickness(18, 8, 18, 8) };
        var archive = new TextBlock { Text = "Local first · SQLite archive", Foreground = Brush("#6F685D") }; DockPanel.SetDock(archive, Dock.Right); bottom.Children.Add(archive);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        var navigation = BuildNavigation(); Grid.SetColumn(navigation, 0); grid.Children.Add(navigation);
        var list = BuildStoryList(); Grid.SetColumn(list, 1); grid.Children.Add(list);
        var reader = BuildReader(); Grid.SetColumn(reader, 2); grid.Children.Add(reader);
        root.Children.Add(grid);
        Content = root;
        // The first status text comes from the default _statusText, which yields the translated
        // "Ready".
        _status.Text = _statusText();

        // The starting interval comes from the constructor, which the caller has already
        // range-checked; Settings_Click replaces it later.
        _refreshTimer.Interval = TimeSpan.FromMinutes(RefreshIntervalMinutes);
        _refreshTimer.Tick += async (_, _) => await RefreshAllAsync();
        _monitorTimer.Tick += async (_, _) => await CheckMonitorsAsync();
        // Both timers start only once the window has loaded, and the first load of sources and
        // stories happens here. A failure is logged and shown in the status line, and the window
        // stays open.
        Loaded += async (_, _) =>
        {
            _refreshTimer.Start();
            _monitorTimer.Start();
            try { await LoadSourcesAsync(); await LoadStoriesAsync(); }
            catch (Exception ex) { AppLogger.Error("Could not load the library", ex); Status(() => ex.Message); }
        };
        // Stopping both timers on close keeps any further tick from starting a refresh or a page
        // check.
        Closed += (_, _) => { _refreshTimer.Stop(); _monitorTimer.Stop(); };
    }

    private static SolidColorBrush Brush(string color) => AppTheme.Themed(color);

    private static Button Action(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand };
        button.Click += handler;
        return button;
    }

    private static TextBlock Section(string text) => new() { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush("#9A9285"), Margin = new Thickness(12, 18, 0, 6) };

    private UIElement BuildNavigation()
    {
        var panel = new StackPanel { Margin = new Thickness(6, 0, 6, 12) };
        // This local function adds the button to the navigation panel and also returns it.
        Button Nav(string text, RoutedEventHandler handler)
        {
            var button = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(12, 7, 12, 7), Cursor = Cursors.Hand };
            button.Click += handler;
            panel.Children.Add(button);
            return button;
        }
        panel.Children.Add(Section("WORKSPACE"));
        // Tool windows open without a modal loop through Open, so closing any of them shows new
        // notifications.
        Nav("▦   Dashboard", (_, _) => Open(new DashboardWindow(_store)));
        Nav("✧   Intelligence", (_, _) => Open(new IntelligenceWindow(_store, _engine)));
        panel.Children.Add(Section("LIBRARY"));
        Nav("◈   All stories", async (_, _) => await ShowViewAsync("All stories", new StoryCriteria()));
        Nav("◉   Unread", async (_, _) => await ShowViewAsync("Unread", new StoryCriteria { UnreadOnly = true }));
        Nav("☆   Starred", async (_, _) => await ShowViewAsync("Starred", new StoryCriteria { StarredOnly = true }));
        Nav("☷   Smart filters", SmartFilters_Click);
        Nav("◎   Website monitor", (_, _) => Open(new WebsiteMonitorWindow(_store)));
        Nav("⌕   Keyword intelligence", (_, _) => Open(new KeywordWindow(_store)));
        Nav("↻   Software updates", (_, _) => Open(new SoftwareMonitorWindow(_store)));
        Nav("♢   Notifications", (_, _) => Open(new NotificationsWindow(_store)));
        Nav("⚙   Settings & backup", Settings_Click);
        panel.Children.Add(Section("SOURCES"));
        // The first line binds "." and so shows the FeedSource's string form. The three status
        // lines collapse through HideEmpty when they are empty.
        _sources.ItemTemplate = RowTemplate(Line(".", 13, "Text"), Line("LastSuccessLabel", 10.5, "Muted"), Line("LastAttemptLabel", 10.5, "Subtle"), Line("LastError", 10.5, "Error"));
        ScrollViewer.SetHorizontalScrollBarVisibility(_sources, ScrollBarVisibility.Disabled);
        _sources.SelectionChanged += async (_, _) =>
        {
            // keepSource keeps this source highlighted, which ShowViewAsync would otherwise clear.
            if (!_loadingSources && _sources.SelectedItem is FeedSource source) await ShowViewAsync(source.Name, new StoryCriteria { SourceId = source.Id }, keepSource: true);
        };
        panel.Children.Add(_sources);
        var actions = new WrapPanel { Margin = new Thickness(6, 10, 0, 0) };
        actions.Children.Add(Action("Edit source", EditSource_Click));
        actions.Children.Add(Action("Remove source", RemoveSource_Click));
        actions.Children.Add(Action("Retry source now", RetrySource_Click));
        panel.Children.Add(actions);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brush("#0E0D0C") };
    }

    private UIElement BuildStoryList()
    {
        var panel = new DockPanel { Margin = new Thickness(18, 6, 12, 0) };
        var header = new StackPanel();
        header.Children.Add(_listTitle);
        header.Children.Add(new TextBlock { Text = "Your information stream, in one place.", Foreground = Brush("#9A9285"), Margin = new Thickness(0, 4, 0, 12) });
        var tools = new DockPanel();
        foreach (var label in new[] { "Newest first", "Source", "Category", "Author", "Oldest first" }) _sort.Items.Add(new ComboBoxItem { Content = label });
        // The list's order is StorySort's: index 0 is newest first, 1 to 4 the StorySort values.
        _sort.SelectedIndex = 0;
        // A new sort reloads the list from offset 0, so pages loaded earlier are dropped.
        _sort.SelectionChanged += async (_, _) => await LoadStoriesAsync();
        DockPanel.SetDock(_sort, Dock.Right); tools.Children.Add(_sort);
        var search = Action("Search stories", async (_, _) => await SearchAsync()); search.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(search, Dock.Right); tools.Children.Add(search);
        // Enter in the search box runs the same search as the button.
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(); };
        tools.Children.Add(_search);
        header.Children.Add(tools);
        header.Children.Add(_count);
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        var older = Action("Load older publications", LoadOlder_Click); older.Margin = new Thickness(0, 8, 0, 8); older.HorizontalAlignment = HorizontalAlignment.Center;
        DockPanel.SetDock(older, Dock.Bottom); panel.Children.Add(older);
        _stories.ItemsSource = _storyItems;
        _stories.ItemTemplate = StoryTemplate();
        ScrollViewer.SetHorizontalScrollBarVisibility(_stories, ScrollBarVisibility.Disabled);
        // Clearing the items also raises SelectionChanged, but SelectedItem is then not a Story,
        // so nothing opens.
        _stories.SelectionChanged += async (_, _) => { if (_stories.SelectedItem is Story story) await OpenStoryAsync(story); };
        panel.Children.Add(_stories);
        return panel;
    }

    private UIElement BuildReader()
    {
        var panel = new StackPanel { Margin = new Thickness(22, 10, 22, 22) };
        panel.Children.Add(_kicker);
        panel.Children.Add(_title);
        panel.Children.Add(_meta);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Action("☆  Save", Star_Click));
        actions.Children.Add(Action("Open original ↗", OpenOriginal_Click));
        actions.Children.Add(Action("Copy text", CopyText_Click));
        actions.Children.Add(Action("Fetch full article", FetchArticle_Click));
        actions.Children.Add(Action("Save offline", SaveOffline_Click));
        actions.Children.Add(Action("Open saved copy", OpenSaved_Click));
        panel.Children.Add(actions);
        panel.Children.Add(_body);
        var ai = new Border { Background = Brush("#1F1D1A"), BorderBrush = Brush("#34302B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 22, 0, 0) };
        var aiPanel = new StackPanel();
        aiPanel.Children.Add(new TextBlock { Text = "LOCAL INTELLIGENCE", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush("#E0A93B"), Margin = new Thickness(0, 0, 0, 8) });
        var aiActions = new WrapPanel();
        // Each AI button pairs one engine call with a lambda that puts the answer into a single
        // AiNote field.
        aiActions.Children.Add(Action("Summarize", async (_, _) => await AskAiAsync(s => _engine.SummarizeAsync(s), a => new AiNote { Summary = a })));
        aiActions.Children.Add(Action("Categorize", async (_, _) => await AskAiAsync(s => _engine.CategorizeAsync(s), a => new AiNote { Category = a })));
        aiActions.Children.Add(Action("Analyze", async (_, _) => await AskAiAsync(s => _engine.AnalyzeAsync(s), a => new AiNote { Analysis = a })));
        // The translation target is fixed to "Russian" for this button.
        aiActions.Children.Add(Action("Translate to Russian", async (_, _) => await AskAiAsync(s => _engine.TranslateAsync(s, "Russian"), a => new AiNote { Translation = a })));
        aiPanel.Children.Add(aiActions);
        aiPanel.Children.Add(_ai);
        ai.Child = aiPanel;
        panel.Children.Add(ai);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brush("#1A1816") };
    }

    /// <summary>
    /// List rows bind to the item, so AppLanguage.Apply leaves them alone, and take their colours
    /// from the palette resources, so a theme switch reaches them. Empty lines collapse.
    /// </summary>
    private static readonly Style HideEmpty = new(typeof(TextBlock)) { Triggers = { new Trigger { Property = TextBlock.TextProperty, Value = "", Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) } } } };

    /// <summary>
    /// Each call yields a wrapping TextBlock bound to path and styled with HideEmpty. Its
    /// foreground is a resource reference to a palette key, so theme switches reach it. The
    /// optional name lets template triggers set properties on this element.
    /// </summary>
    private static FrameworkElementFactory Line(string path, double size, string brushKey, string? name = null)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock), name);
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(TextBlock.FontSizeProperty, size);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(StyleProperty, HideEmpty);
        text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>
    /// The given lines are stacked top to bottom with a small margin, one panel per list row.
    /// </summary>
    private static DataTemplate RowTemplate(params FrameworkElementFactory[] lines)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(MarginProperty, new Thickness(4, 6, 4, 6));
        foreach (var line in lines) panel.AppendChild(line);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Unread stories have a semibold title and starred ones a star; both follow the story's
    /// property changes.
    /// </summary>
    private static DataTemplate StoryTemplate()
    {
        // The meta row shows the star, then the source name, the time label and the duplicate
        // label side by side.
        var meta = new FrameworkElementFactory(typeof(StackPanel));
        meta.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        meta.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
        // The star is named "star" so the IsStarred trigger can set its text; without that trigger
        // its text stays empty.
        var star = new FrameworkElementFactory(typeof(TextBlock), "star");
        star.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        meta.AppendChild(star);
        foreach (var (path, key) in new[] { ("SourceName", "Muted"), ("TimeLabel", "Subtle"), ("DuplicateLabel", "Accent") })
        {
            var part = Line(path, 11, key);
            part.SetValue(MarginProperty, new Thickness(0, 0, 12, 0));
            meta.AppendChild(part);
        }
        // The title element is named "title" so the IsRead trigger can make it semibold.
        var template = RowTemplate(Line("Title", 14, "Text", "title"), meta);
        // The trigger matches IsRead == false, so the title drops to normal weight as soon as
        // OpenStoryAsync sets IsRead.
        template.Triggers.Add(new DataTrigger { Binding = new Binding(nameof(Story.IsRead)), Value = false, Setters = { new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold, "title") } });
        template.Triggers.Add(new DataTrigger { Binding = new Binding(nameof(Story.IsStarred)), Value = true, Setters = { new Setter(TextBlock.TextProperty, "★  ", "star") } });
        return template;
    }

    /// <summary>
    /// Every window opened from here gets its owner, the theme and the language before it shows.
    /// Checks run by hand in a tool window hand their new notification rows on when it closes.
    /// </summary>
    private bool? Open(Window window, bool dialog = false)
    {
        // Owner, theme and language are set before the window is shown, because a modal ShowDialog
        // would not return until it closed.
        window.Owner = this;
        AppTheme.Apply(window);
        AppLanguage.Apply(window);
        // Dialogs return the ShowDialog result to the caller; windows opened without a modal loop
        // return null.
        if (dialog) return window.ShowDialog();
        window.Closed += async (_, _) => await ShowNotificationsAsync();
        window.Show();
        return null;
    }

    /// <summary>
    /// The status line keeps how its text is made, so RefreshLanguageLabels can make it again in
    /// the new language.
    /// </summary>
    private void Status(Func<string> text)
    {
        // The function is kept as well as its text, so RefreshLanguageLabels can call it again to
        // rebuild the line.
        _statusText = text;
        _status.Text = text();
    }

    /// <summary>
    /// Redoes what AppLanguage.Apply cannot reach: the story count, the status line and the
    /// source labels, which are built per language.
    /// </summary>
    public void RefreshLanguageLabels()
    {
        _count.Text = AppLanguage.StoryCount(_storyItems.Count);
        _status.Text = _statusText();
        _sources.Items.Refresh();
    }

    /// <summary>
    /// For example, the Unread view with "budget" in the search box and sort index 2 gives
    /// UnreadOnly, Search "budget" and Sort 2. Math.Max turns a missing selection (-1) into 0,
    /// newest first. ListOnly is always set here.
    /// </summary>
    private StoryCriteria Criteria => _view with { Search = _search.Text.Trim(), Sort = Math.Max(0, _sort.SelectedIndex), ListOnly = true };

    private async Task ShowViewAsync(string title, StoryCriteria view, bool keepSource = false)
    {
        // A view that is not for one source clears the source selection. That selection change
        // finds no FeedSource, so it opens no view.
        if (!keepSource) _sources.SelectedItem = null;
        _view = view;
        _listTitle.Text = AppLanguage.T(title);
        await LoadStoriesAsync();
    }

    private async Task LoadStoriesAsync()
    {
        try
        {
            // Every load starts from offset 0 and replaces the list, so pages added by "Load older
            // publications" are dropped.
            var page = await _store.GetStoriesAsync(Criteria, 0, PageSize);
            // The list is cleared only after the query returns, so a failed query leaves the old
            // rows in place.
            _storyItems.Clear();
            foreach (var story in page) _storyItems.Add(story);
            _count.Text = AppLanguage.StoryCount(_storyItems.Count);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Story list failed", ex);
            // The prefix is chosen when the failure happens, so a later language change translates
            // the same prefix.
            var prefix = _search.Text.Trim().Length > 0 ? "Full-text search failed: " : "Refresh failed: ";
            Status(() => AppLanguage.T(prefix) + ex.Message);
        }
    }

    private async Task SearchAsync()
    {
        Status(() => AppLanguage.T("Searching local full-text index…"));
        await LoadStoriesAsync();
        // "Ready" replaces the status only if it still shows the searching text, so an error set
        // by LoadStoriesAsync stays visible.
        if (_status.Text == AppLanguage.T("Searching local full-text index…")) Status(() => AppLanguage.T("Ready"));
    }

    private async void LoadOlder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The offset is the number of rows already shown, and Criteria is rebuilt from the
            // current search box and sort.
            foreach (var story in await _store.GetStoriesAsync(Criteria, _storyItems.Count, PageSize)) _storyItems.Add(story);
            _count.Text = AppLanguage.StoryCount(_storyItems.Count);
        }
        catch (Exception ex) { Status(() => AppLanguage.T("Could not load older publications: ") + ex.Message); }
    }

    private async Task LoadSourcesAsync()
    {
        // The Id is kept because the reload yields new objects. Selection is restored by Id, and
        // becomes null if that source is gone.
        var selected = (_sources.SelectedItem as FeedSource)?.Id;
        _loadingSources = true;
        try
        {
            var sources = await _store.GetSourcesAsync();
            _sources.ItemsSource = sources;
            _sources.SelectedItem = sources.FirstOrDefault(x => x.Id == selected);
        }
        finally { _loadingSources = false; }
    }

    /// <summary>
    /// The list holds the first 400 characters of each story; the full text is read when the story
    /// opens. Opening marks it read and shows its stored AI note.
    /// </summary>
    private async Task OpenStoryAsync(Story story)
    {
        try
        {
            // The full text replaces the shortened Content the list row holds before the story is
            // shown.
            story.Content = await _store.GetStoryContentAsync(story.Id);
            _current = story;
            ShowStory();
            // The store is updated first; IsRead changes in memory only after that succeeds, which
            // also unbolds the row through the template trigger.
            if (!story.IsRead) { await _store.MarkReadAsync(story.Id); story.IsRead = true; }
            var note = await _store.GetAiNoteAsync(story.Id);
            // A stored note is shown if there is one. Otherwise the engine's description appears
            // when a model is configured, and the setup hint when it is not.
            _ai.Text = note is not null ? NoteText(note) : AppLanguage.T(_engine.IsConfigured ? _engine.Description : "AI is optional. Configure a model in AI settings to analyze this story.");
        }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    private void ShowStory()
    {
        if (_current is not { } story) return;
        _kicker.Text = story.SourceName.ToUpperInvariant();
        _title.Text = story.Title;
        // Empty parts are dropped, so no separator is doubled. For example, an unstarred story
        // with no author and no duplicate label shows only its time label.
        _meta.Text = string.Join("  ·  ", new[] { story.IsStarred ? "★" : "", story.TimeLabel, story.Author, story.DuplicateLabel }.Where(x => x.Length > 0));
        // The summary stands in whenever the content is null or only whitespace.
        _body.Text = string.IsNullOrWhiteSpace(story.Content) ? story.Summary : story.Content;
    }

    /// <summary>
    /// Each non-empty field becomes a block headed by its translated button name in upper case,
    /// with a blank line between blocks. For example, a note with only Summary and Category gives
    /// "SUMMARIZE", its text, a blank line, "CATEGORIZE" and its text.
    /// </summary>
    private static string NoteText(AiNote note) => string.Join("\n\n", new[] { ("Summarize", note.Summary), ("Categorize", note.Category), ("Analyze", note.Analysis), ("Translate to Russian", note.Translation) }
        .Where(x => x.Item2.Length > 0).Select(x => AppLanguage.T(x.Item1).ToUpperInvariant() + "\n" + x.Item2));

    /// <summary>
    /// Every reader action starts here; with nothing in the reader it asks for a selection in the
    /// status line and returns null.
    /// </summary>
    private Story? Selected()
    {
        if (_current is null) Status(() => AppLanguage.T("Select a story first"));
        return _current;
    }

    private async void Star_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } story) return;
        // The store is updated first and the in-memory flag flips only after that succeeds;
        // ShowStory then redraws the star in the meta line.
        try { await _store.SetStarredAsync(story.Id, !story.IsStarred); story.IsStarred = !story.IsStarred; ShowStory(); }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    private void OpenOriginal_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } story) return;
        // UseShellExecute hands the URL to the system's default handler instead of starting it as
        // a program.
        try { Process.Start(new ProcessStartInfo(story.Url) { UseShellExecute = true }); }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } story) return;
        // The copied text is the body as displayed, so it is the summary when no full content is
        // stored.
        try { Clipboard.SetText(story.Title + "\n\n" + _body.Text); Status(() => AppLanguage.T("Article text copied")); }
        catch (Exception ex) { Status(() => AppLanguage.T("Copy failed: ") + ex.Message); }
    }

    private async void FetchArticle_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } story) return;
        Status(() => AppLanguage.T("Loading and extracting article…"));
        try
        {
            var article = await _reader.FetchFullArticleAsync(story);
            // The extracted text replaces the stored content; the status line reports it as added
            // to local search.
            await _store.UpdateStoryContentAsync(story.Id, article.Text);
            story.Content = article.Text;
            ShowStory();
            Status(() => AppLanguage.T("Full article extracted and added to local search"));
        }
        catch (Exception ex) { AppLogger.Error("Article extraction failed", ex); Status(() => AppLanguage.T("Article extraction failed") + ": " + ex.Message); }
    }

    private async void SaveOffline_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } story) return;
        Status(() => AppLanguage.T("Saving article and safe image copies…"));
        try
        {
            var saved = await _reader.SaveOfflineAsync(story);
            // Only the in-memory story is changed here. OpenSaved_Click reads OfflineSaved and
            // OfflinePath from this object.
            story.Content = saved.Text; story.OfflineSaved = true; story.OfflinePath = saved.HtmlPath;
            ShowStory();
            Status(() => AppLanguage.T("Article saved for offline reading"));
        }
        catch (Exception ex) { AppLogger.Error("Offline save failed", ex); Status(() => AppLanguage.T("Offline save failed") + ": " + ex.Message); }
    }

    private void OpenSaved_Click(object sender, RoutedEventArgs e)
    {
        // The pattern also requires OfflineSaved, so a story without a saved copy does nothing and
        // changes no status.
        if (Selected() is not { OfflineSaved: true } story) return;
        try { Process.Start(new ProcessStartInfo(story.OfflinePath) { UseShellExecute = true }); }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    /// <summary>
    /// The answer is stored in the note field the action fills; the other fields stay.
    /// </summary>
    private async Task AskAiAsync(Func<Story, Task<string>> ask, Func<string, AiNote> note)
    {
        if (Selected() is not { } story) return;
        // With no model configured, the hint is shown and the engine is never called.
        if (!_engine.IsConfigured) { _ai.Text = AppLanguage.T("AI is optional. Configure a model in AI settings to analyze this story."); return; }
        try
        {
            _ai.Text = AppLanguage.T(_engine.Description) + " …";
            var answer = await ask(story);
            // note(answer) fills only the field for this action.
            await _store.SaveAiNoteAsync(story.Id, note(answer));
            // The note is read again so every stored field shows together. This happens only if
            // the reader still shows this story, since another may have been opened while waiting.
            // If the read returns null, only the new field is shown.
            if (_current == story) _ai.Text = NoteText(await _store.GetAiNoteAsync(story.Id) ?? note(answer));
        }
        catch (Exception ex) { _ai.Text = AppLanguage.T("Local AI request failed") + ": " + ex.Message; }
    }

    /// <summary>
    /// Fetches one source and records the result; a failure is stored on the source, with the HTTP
    /// status when there is one, and logged.
    /// </summary>
    private async Task<(int Added, int Matches, string? Error)> CheckSourceAsync(FeedSource source)
    {
        try
        {
            // Fetch, saving, keyword evaluation and the success record run in this order; an
            // exception at any step skips the rest and lands in the error branch.
            var stories = await _feeds.FetchAsync(source);
            var added = await _store.SaveStoriesAsync(source.Id, stories);
            var matches = await _store.EvaluateKeywordsAsync(stories);
            await _store.SetSuccessAsync(source.Id, source.ETag, source.LastModified);
            return (added, matches, null);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Feed refresh failed for source {source.Id}", ex);
            var error = FeedService.DescribeError(ex);
            // An HTTP status is stored only when the exception is a FeedFetchException; any other
            // failure stores null.
            await _store.SetErrorAsync(source.Id, error, ex is FeedFetchException fetch ? (int)fetch.FeedStatusCode : null);
            // A failure is returned as a result rather than thrown, so RefreshAllAsync goes on
            // with the other sources.
            return (0, 0, error);
        }
    }

    /// <summary>
    /// At most MaxConcurrentRequests downloads run at once. A refresh that is still running makes
    /// the next timer tick or click do nothing.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        Status(() => AppLanguage.T("Updating sources…"));
        try
        {
            // For example, with MaxConcurrentRequests at 8 and 20 sources, 8 checks run and each
            // of the other 12 waits for a released slot.
            using var gate = new SemaphoreSlim(MaxConcurrentRequests);
            // The source list is read once at the start; a source added during the run waits for
            // the next refresh.
            await Task.WhenAll((await _store.GetSourcesAsync()).Select(async source =>
            {
                await gate.WaitAsync();
                try { await CheckSourceAsync(source); }
                finally { gate.Release(); }
            }));
            // The lists and notifications are reloaded once, after every source has finished.
            await AfterChecksAsync();
            Status(() => AppLanguage.T("Ready"));
        }
        catch (Exception ex) { AppLogger.Error("Refresh failed", ex); Status(() => AppLanguage.T("Refresh failed: ") + ex.Message); }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Sources are reloaded before stories, then notifications are shown; both refresh paths and
    /// adding a source share this sequence.
    /// </summary>
    private async Task AfterChecksAsync()
    {
        await LoadSourcesAsync();
        await LoadStoriesAsync();
        await ShowNotificationsAsync();
    }

    private async Task ShowNotificationsAsync()
    {
        // A notification failure is only logged, so it never ends a refresh or a page check.
        try { _notifications.ShowNew(await _store.GetNotificationsAsync()); }
        catch (Exception ex) { AppLogger.Error("Windows notifications failed", ex); }
    }

    /// <summary>
    /// Page checks change neither sources nor stories, so the lists stay as they are.
    /// </summary>
    private async Task CheckMonitorsAsync()
    {
        // While this flag is set, Settings_Click refuses to open.
        _checkingPages = true;
        try { await _monitors.CheckAllAsync(); }
        catch (Exception ex) { AppLogger.Error("Website check failed", ex); }
        finally { _checkingPages = false; }
        // Notifications are shown after the flag is cleared, whether the check succeeded or not.
        await ShowNotificationsAsync();
    }

    private async void RetrySource_Click(object sender, RoutedEventArgs e)
    {
        if (_sources.SelectedItem is not FeedSource source) return;
        Status(() => AppLanguage.T("Checking source…"));
        try
        {
            // The check runs on the FeedSource object selected in the list; its result selects the
            // status message below.
            var result = await CheckSourceAsync(source);
            await AfterChecksAsync();
            if (result.Error is { } error) Status(() => AppLanguage.T("Source check failed: ") + error);
            else Status(() => string.Format(AppLanguage.T("Source check complete. New publications: {0}; keyword matches: {1}."), result.Added, result.Matches));
        }
        catch (Exception ex) { Status(() => AppLanguage.T("Source check failed: ") + ex.Message); }
    }

    /// <summary>
    /// The dialog's address is followed to its feed; the dialog's display name wins over the feed's
    /// title. Returns null, with the reason in the status line, when no feed is found.
    /// </summary>
    private async Task<FeedSource?> DiscoverAsync(AddSourceWindow dialog)
    {
        Status(() => AppLanguage.T("Checking source for a feed…"));
        try
        {
            // The address found may differ from the one typed, and the stored source keeps the
            // feed's address.
            var found = await _feeds.DiscoverAsync(dialog.Url);
            return new FeedSource { Name = dialog.DisplayName.Length > 0 ? dialog.DisplayName : found.Name, Url = found.Url, Category = dialog.Category };
        }
        catch (Exception ex)
        {
            AppLogger.Error("Feed discovery failed", ex);
            var reason = FeedService.DescribeError(ex);
            Status(() => AppLanguage.T("No compatible feed found: ") + reason);
            return null;
        }
    }

    private async void AddSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddSourceWindow();
        // The condition stops at the first failing part, so a cancelled dialog never starts
        // discovery, and a failed discovery has already set its reason in the status line.
        if (Open(dialog, true) != true || await DiscoverAsync(dialog) is not { } source) return;
        try
        {
            await _store.SaveSourceAsync(source);
            // The source is read back by URL to get the stored record with its Id. First throws if
            // none matches, and that exception is caught below.
            var saved = (await _store.GetSourcesAsync()).First(x => x.Url == source.Url);
            // A new source is fetched at once, not at the next timer tick.
            await CheckSourceAsync(saved);
            await AfterChecksAsync();
            Status(() => string.Format(AppLanguage.T("Added source: {0}"), saved.Name));
        }
        catch (Exception ex) { AppLogger.Error("Could not add source", ex); Status(() => AppLanguage.T("Could not add source") + ": " + ex.Message); }
    }

    private async void EditSource_Click(object sender, RoutedEventArgs e)
    {
        if (_sources.SelectedItem is not FeedSource selected) return;
        var dialog = new AddSourceWindow(selected);
        if (Open(dialog, true) != true || await DiscoverAsync(dialog) is not { } source) return;
        try
        {
            // The update keeps the selected source's Id; unlike adding, it fetches nothing now.
            await _store.UpdateSourceAsync(selected.Id, source);
            await LoadSourcesAsync();
            await LoadStoriesAsync();
            Status(() => AppLanguage.T("Ready"));
        }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    private async void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if (_sources.SelectedItem is not FeedSource source) return;
        if (MessageBox.Show(this, AppLanguage.T("Remove selected source?"), AppLanguage.T("Remove source"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _store.RemoveSourceAsync(source.Id);
            // The reader forgets a story of the removed source, so the reader actions no longer
            // act on it.
            if (_current?.SourceId == source.Id) _current = null;
            await LoadSourcesAsync();
            // Going back to all stories also clears the source selection.
            await ShowViewAsync("All stories", new StoryCriteria());
        }
        catch (Exception ex) { Status(() => ex.Message); }
    }

    private async void SmartFilters_Click(object sender, RoutedEventArgs e)
    {
        var window = new SmartFiltersWindow(_store);
        // A filter is applied only when the dialog returns true and Applied holds one.
        if (Open(window, true) == true && window.Applied is { } filter) await ShowViewAsync(filter.Name, filter.ToCriteria());
    }

    /// <summary>
    /// Backup and restore use the library's connection from another thread, so no refresh or page
    /// check runs while the dialog is open. A true result means new refresh values were saved or a
    /// backup was restored: the timer takes the new interval, and the settings and lists are read
    /// again from the library.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is refused while a refresh or page check runs, and the status line says
        // updating is in progress.
        if (_refreshing || _checkingPages) { Status(() => AppLanguage.T("Updating sources…")); return; }
        // Both timers stop so that no tick starts a check while the modal dialog is open.
        _refreshTimer.Stop();
        _monitorTimer.Stop();
        var settings = new SettingsWindow(_database, _notifications, _store, RefreshIntervalMinutes, MaxConcurrentRequests);
        var changed = Open(settings, true) == true;
        if (changed)
        {
            RefreshIntervalMinutes = settings.RefreshIntervalMinutes;
            MaxConcurrentRequests = settings.MaxConcurrentRequests;
            _refreshTimer.Interval = TimeSpan.FromMinutes(RefreshIntervalMinutes);
        }
        // Both timers restart whatever the result, so their countdown begins again from the full
        // interval.
        _refreshTimer.Start();
        _monitorTimer.Start();
        if (!changed) return;
        try
        {
            // After a restore, notifications, the engine's settings, sources and stories are all
            // read again from the library.
            await _notifications.LoadAsync();
            await _engine.InitializeAsync();
            await LoadSourcesAsync();
            await LoadStoriesAsync();
        }
        catch (Exception ex) { AppLogger.Error("Could not reload the library", ex); Status(() => ex.Message); }
    }
}
