/*
 * Builds, entirely in code, a WPF window that lists monitored software projects, their stored
 * releases and the text of a chosen release. Picking a project loads its releases from the store
 * and puts the source label with the latest tag or last error in the status bar. Picking a release
 * fills the read-only details box. The two add dialogs validate input and return it. The window
 * then fetches the newest release, stores the project, reads the list back to learn its Id, saves
 * the release and selects the project. The check button runs the service over all projects and
 * reloads the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelvovo.Intelligence;

public sealed class SoftwareMonitorWindow : Window
{
    private readonly LibraryStore _store;
    private readonly SoftwareReleaseService _service;
    private readonly ListBox _projects = new();
    private readonly ListBox _releases = new();
    private readonly TextBox _details = new();
    private readonly TextBlock _status = new();

    public SoftwareMonitorWindow(LibraryStore store)
    {
        _store = store;
        // The service gets the same store, so releases it saves during a check show up when the
        // lists are reloaded here.
        _service = new SoftwareReleaseService(store);
        Title = "Software Update Monitor · PELVOVO";
        Width = 1040; Height = 700; MinWidth = 820; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("#131211");
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Software Update Monitor", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var add = Button("＋  Add GitHub project");
        add.Margin = new Thickness(24,0,8,0);
        add.Click += Add_Click;
        header.Children.Add(add);
        var addPage = Button("＋  Add Release Notes page");
        addPage.Margin = new Thickness(0, 0, 8, 0);
        addPage.Click += AddPage_Click;
        header.Children.Add(addPage);
        var check = Button("↻  Check releases");
        check.Click += Check_Click;
        header.Children.Add(check);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var intro = new TextBlock { Text = "Tracks GitHub Releases and custom Release Notes pages. PELVOVO records version history and never installs monitored software.", Foreground = Brush("#9A9285"), Margin = new Thickness(0,0,0,14) };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        var left = new Grid();
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.42, GridUnitType.Star) });
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.58, GridUnitType.Star) });
        _projects.Background = Brush("#1F1D1A"); _projects.Foreground = Brush("#F1ECE3"); _projects.BorderBrush = Brush("#34302B");
        // Each project selection reloads that project's releases, so setting SelectedItem in code
        // also refreshes the release list and status text.
        _projects.SelectionChanged += async (_, _) => await LoadReleasesAsync();
        // The project list sits in column 0; the grid holding release history and details is
        // placed in column 1 below.
        Grid.SetColumn(_projects, 0); grid.Children.Add(_projects);
        var right = new StackPanel();
        right.Children.Add(new TextBlock { Text="RELEASE HISTORY", Foreground=Brush("#9A9285"), Margin=new Thickness(12,0,0,6)});
        _releases.Background = Brush("#1F1D1A"); _releases.Foreground = Brush("#F1ECE3"); _releases.BorderBrush = Brush("#34302B");
        _releases.SelectionChanged += (_, _) => ShowDetails();
        // Release history takes the upper 42% of the right column and the details box the lower
        // 58%, as set by the row definitions.
        right.Children.Add(_releases); Grid.SetRow(right,0); left.Children.Add(right);
        _details.IsReadOnly=true; _details.TextWrapping=TextWrapping.Wrap; _details.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        _details.Background=Brush("#1F1D1A"); _details.Foreground=Brush("#CFC8BC"); _details.BorderBrush=Brush("#34302B"); _details.Margin=new Thickness(0,12,0,0);
        Grid.SetRow(_details,1); left.Children.Add(_details);
        Grid.SetColumn(left,1); grid.Children.Add(left);
        _status.Text="Ready"; _status.Foreground=Brush("#E0A93B"); _status.Margin=new Thickness(0,12,0,0); DockPanel.SetDock(_status, Dock.Bottom);
        // The status bar is added before the grid on purpose: a DockPanel stretches its last child
        // over the remaining space, so the grid fills the window and the status line stays docked
        // at the bottom.
        root.Children.Add(_status); root.Children.Add(grid);
        // Projects are loaded once the window has been shown, not in the constructor, so the await
        // runs after the window exists.
        Content=root; Loaded += async (_,_) => await LoadProjectsAsync();
    }
    /// <summary>
    /// Shared with both dialogs so all three windows get their colours through AppTheme.Themed.
    /// </summary>
    internal static SolidColorBrush Brush(string c) => AppTheme.Themed(c);
    private static Button Button(string text) => new() { Content = text, Padding=new Thickness(14,8,14,8), Cursor=System.Windows.Input.Cursors.Hand };
    /// <summary>
    /// Replacing ItemsSource drops the current selection, so the selected Id is saved first and the
    /// selection is restored by Id. Matching by Id rather than by reference keeps the selection
    /// even when the reload returns different object instances.
    /// </summary>
    private async Task LoadProjectsAsync(){ var selected=(_projects.SelectedItem as SoftwareProject)?.Id; _projects.ItemsSource=await _store.GetSoftwareProjectsAsync(); if(selected is not null) _projects.SelectedItem=_projects.ItemsSource.OfType<SoftwareProject>().FirstOrDefault(x=>x.Id==selected); }
    /// <summary>
    /// Without a selected project this does nothing. The status shows either "label · latest tag"
    /// or "label · error", depending on whether LastError is blank or whitespace.
    /// </summary>
    private async Task LoadReleasesAsync(){ if(_projects.SelectedItem is not SoftwareProject project) return; _releases.ItemsSource=await _store.GetSoftwareReleasesAsync(project.Id); _status.Text=string.IsNullOrWhiteSpace(project.LastError)?project.SourceLabel+" · latest "+project.LatestTag:project.SourceLabel+" · "+project.LastError; }
    /// <summary>
    /// The details show title, tag, publish time and body, and the release URL appears as the box's
    /// tooltip.
    /// </summary>
    private void ShowDetails(){ if(_releases.SelectedItem is not SoftwareRelease r) return; _details.Text=$"{r.Title}\n\nVersion: {r.Tag}\nPublished: {r.PublishedUtc}\n\n{r.Body}"; _details.ToolTip=r.Url; }
    /// <summary>
    /// Catching here keeps a failed check as text in the status bar instead of letting it escape
    /// the async void handler. The project list is reloaded only after a successful check, and the
    /// counts come from the service's result.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e){ _status.Text="Checking software release sources…"; try{var result=await _service.CheckAllAsync(); await LoadProjectsAsync(); _status.Text=$"Release check complete · {result.Updates} new version(s) · {result.Errors} error(s)";}catch(Exception x){_status.Text="Release check failed · "+x.Message;} }
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog=new AddGitHubProjectDialog { Owner=this };
        // Anything other than true, such as the dialog being closed, adds nothing.
        if(dialog.ShowDialog()!=true) return;
        try
        {
            // The latest release is fetched before anything is stored, so a repository that cannot
            // be fetched throws into the catch below and no project is recorded.
            var first=await _service.FetchLatestAsync(dialog.Repository);
            // A blank name falls back to the repository, so an empty name with "owner/repo" stores
            // "owner/repo" as the display name.
            await _store.AddSoftwareProjectAsync(string.IsNullOrWhiteSpace(dialog.ProjectName)?dialog.Repository:dialog.ProjectName,dialog.Repository);
            var projects=await _store.GetSoftwareProjectsAsync();
            // The project is read back by repository to learn the Id the store gave it. If nothing
            // matches, First throws and the catch shows the message.
            var project=projects.First(x=>x.Repository==dialog.Repository);
            await _store.SaveSoftwareReleaseAsync(project.Id,first);
            await LoadProjectsAsync();
            // Setting the selection raises SelectionChanged, which loads the newly saved release
            // into the history list.
            _projects.SelectedItem=_projects.ItemsSource.OfType<SoftwareProject>().First(x=>x.Id==project.Id);
            _status.Text="Project added; latest release captured.";
        }
        catch(Exception x){MessageBox.Show(this,x.Message,"Could not add GitHub project",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }

    private async void AddPage_Click(object sender, RoutedEventArgs e)
    {
        var dialog=new AddReleasePageDialog { Owner=this };
        if(dialog.ShowDialog()!=true) return;
        try
        {
            var first=await _service.FetchLatestFromPageAsync(dialog.ReleaseUrl,dialog.VersionRegex);
            await _store.AddReleasePageProjectAsync(string.IsNullOrWhiteSpace(dialog.ProjectName)?new Uri(dialog.ReleaseUrl).Host:dialog.ProjectName,dialog.ReleaseUrl,dialog.VersionRegex);
            var projects=await _store.GetSoftwareProjectsAsync();
            // The new project is found again by its page URL to get its Id, in the same way the
            // GitHub path matches by repository.
            var project=projects.First(x=>x.ReleaseUrl==dialog.ReleaseUrl);
            await _store.SaveSoftwareReleaseAsync(project.Id,first);
            await LoadProjectsAsync();
            _projects.SelectedItem=_projects.ItemsSource.OfType<SoftwareProject>().First(x=>x.Id==project.Id);
            _status.Text="Release Notes page added; current version captured.";
        }
        catch(Exception x){MessageBox.Show(this,x.Message,"Could not add Release Notes page",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
}

internal sealed class AddReleasePageDialog : Window
{
    /// <summary>
    /// All three values are trimmed on each read, so surrounding spaces in the text boxes never
    /// reach the service or store.
    /// </summary>
    public string ProjectName=>_name.Text.Trim();
    public string ReleaseUrl=>_url.Text.Trim();
    public string VersionRegex=>_regex.Text.Trim();
    private readonly TextBox _name=new();
    private readonly TextBox _url=new();
    private readonly TextBox _regex=new();
    public AddReleasePageDialog()
    {
        Title="Add Release Notes page"; Width=580; Height=440; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=SoftwareMonitorWindow.Brush("#1F1D1A");
        var panel=new StackPanel { Margin=new Thickness(24) };
        panel.Children.Add(new TextBlock { Text="Monitor a software release page", FontSize=21, Foreground=SoftwareMonitorWindow.Brush("#F1ECE3"), Margin=new Thickness(0,0,0,16)});
        panel.Children.Add(new TextBlock { Text="Software name (optional)", Foreground=SoftwareMonitorWindow.Brush("#9A9285")});
        _name.Margin=new Thickness(0,5,0,12); _name.Padding=new Thickness(9); panel.Children.Add(_name);
        panel.Children.Add(new TextBlock { Text="Release Notes page URL", Foreground=SoftwareMonitorWindow.Brush("#9A9285")});
        _url.Text="https://"; _url.Margin=new Thickness(0,5,0,12); _url.Padding=new Thickness(9); panel.Children.Add(_url);
        panel.Children.Add(new TextBlock { Text="Version regular expression (requires named group 'version')", Foreground=SoftwareMonitorWindow.Brush("#9A9285")});
        // The default pattern captures versions such as "3.12.4" or "v2.0" in the group named
        // version.
        _regex.Text=@"(?<version>v?\d+\.\d+(?:\.\d+)*)"; _regex.Margin=new Thickness(0,5,0,8); _regex.Padding=new Thickness(9); panel.Children.Add(_regex);
        panel.Children.Add(new TextBlock { Text="The first matching version on the page is recorded. Example: 3.12.4", Foreground=SoftwareMonitorWindow.Brush("#9A9285"), FontSize=11, Margin=new Thickness(0,0,0,16)});
        var ok=new Button { Content="Add and capture current version", Padding=new Thickness(14,8,14,8),HorizontalAlignment=HorizontalAlignment.Right};
        // The URL must be absolute with an http or https scheme. The expression is then trial-run
        // through ExtractVersion on a sample snippet, and any exception, such as an invalid
        // pattern, shows a message and leaves the dialog open. Only a successful run sets
        // DialogResult, which closes the dialog with true.
        ok.Click += (_,_) => { if(!Uri.TryCreate(ReleaseUrl,UriKind.Absolute,out var uri)||(uri.Scheme!="http"&&uri.Scheme!="https")){MessageBox.Show(this,"Enter a valid HTTP or HTTPS page URL."); return;} try{SoftwareReleaseService.ExtractVersion("<main>Version 3.12.4</main>",VersionRegex); DialogResult=true;}catch(Exception x){MessageBox.Show(this,x.Message,"Invalid version expression");}};
        panel.Children.Add(ok); Content=panel;
    }
}

internal sealed class AddGitHubProjectDialog : Window
{
    public string ProjectName=>_name.Text.Trim();
    /// <summary>
    /// Stays empty until the OK handler parses the input, so callers read it only after ShowDialog
    /// returns true.
    /// </summary>
    public string Repository{ get; private set; }="";
    private readonly TextBox _name=new(), _repo=new();
    public AddGitHubProjectDialog()
    {
        Title="Add GitHub release project"; Width=520; Height=330; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=SoftwareMonitorWindow.Brush("#1F1D1A");
        var panel=new StackPanel{Margin=new Thickness(24)};
        panel.Children.Add(new TextBlock{Text="Monitor GitHub Releases",FontSize=21,Foreground=SoftwareMonitorWindow.Brush("#F1ECE3"),Margin=new Thickness(0,0,0,16)});
        panel.Children.Add(new TextBlock{Text="Project name (optional)",Foreground=SoftwareMonitorWindow.Brush("#9A9285")});
        _name.Margin=new Thickness(0,5,0,12); _name.Padding=new Thickness(9); panel.Children.Add(_name);
        panel.Children.Add(new TextBlock{Text="GitHub URL or owner/repository",Foreground=SoftwareMonitorWindow.Brush("#9A9285")});
        _repo.Margin=new Thickness(0,5,0,18); _repo.Padding=new Thickness(9); _repo.Text="https://github.com/"; panel.Children.Add(_repo);
        var ok=new Button{Content="Add project",HorizontalAlignment=HorizontalAlignment.Right,Padding=new Thickness(16,8,16,8)};
        ok.Click += (_,_) => { try { var text=_repo.Text.Trim(); if(Uri.TryCreate(text,UriKind.Absolute,out var uri)){ if(uri.Host!="github.com"&&uri.Host!="www.github.com") throw new FormatException("Enter a github.com repository URL."); var parts=uri.AbsolutePath.Trim('/').Split('/'); if(parts.Length!=2) throw new FormatException("Use the repository page URL, such as https://github.com/owner/repository."); Repository=SoftwareReleaseService.StripGitSuffix(string.Join('/',parts)); } else { if(text.Split('/').Length!=2) throw new FormatException("Enter owner/repository."); Repository=SoftwareReleaseService.StripGitSuffix(text); } if(!System.Text.RegularExpressions.Regex.IsMatch(Repository,"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$")) throw new FormatException("Repository name contains unsupported characters."); DialogResult=true;} catch(Exception x) { MessageBox.Show(this,x.Message,"Invalid repository"); }};
        panel.Children.Add(ok); Content=panel;
    }
}
