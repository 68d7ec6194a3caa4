/*
 * Turns boolean keyword expressions into case-insensitive substring tests, and provides the
 * windows that list, inspect and add keyword rules. KeywordExpression splits the text into tokens
 * once, and a recursive-descent parser builds nested predicates from them, with OR binding
 * loosest, then AND, then NOT, parentheses and terms. KeywordWindow loads rules from LibraryStore
 * and shows the hits of the selected rule. To add a rule, it validates the expression, saves it,
 * applies it to the archive and reloads the rules. AddKeywordDialog collects the trimmed name and
 * expression, and it closes with success only when both are filled and the expression parses.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Pelvovo.Intelligence;

public sealed class KeywordExpression
{
    private readonly List<string> _tokens;
    private int _position;
    private readonly Func<string, bool> _root;

    public KeywordExpression(string expression)
    {
        // A token is a double-quoted phrase with at least one character inside, a whole-word
        // AND/OR/NOT in any case, a single parenthesis, or any other run of characters without
        // spaces or parentheses. For example, (NVIDIA OR AMD) AND NOT "gaming laptop" yields "(",
        // NVIDIA, OR, AMD, ")", AND, NOT and "gaming laptop" with its quotes. "ANDROID" stays one
        // term because no word boundary follows its AND.
        _tokens = System.Text.RegularExpressions.Regex.Matches(expression, "\"[^\"]+\"|\\b(?:AND|OR|NOT)\\b|[()]|[^\\s()]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(x => x.Value)
            .ToList();
        // Empty or whitespace-only input produces no tokens.
        if (_tokens.Count == 0)
            throw new FormatException("Enter at least one keyword or phrase.");
        _root = ParseOr();
        // Leftover tokens mean part of the input was never consumed. Adjacent terms are not joined
        // by an implicit AND, so "a b" parses "a", stops at position 1 of 2, and fails on "b".
        if (_position != _tokens.Count)
            throw new FormatException("Unexpected token: " + _tokens[_position]);
    }

    /// <summary>
    /// Only runs the predicate tree built in the constructor, so repeated calls never re-parse.
    /// </summary>
    public bool IsMatch(string text) => _root(text);

    /// <summary>
    /// Left-associative chain at the lowest precedence: "a OR b AND c" groups as a OR (b AND c).
    /// </summary>
    private Func<string, bool> ParseOr()
    {
        var left = ParseAnd();
        while (Take("OR"))
        {
            var right = ParseAnd();
            // The lambda must capture this copy rather than the reassigned variable left;
            // otherwise it would call itself and recurse without end.
            var previous = left;
            left = text => previous(text) || right(text);
        }
        return left;
    }

    /// <summary>
    /// Binds tighter than OR and chains left to right in the same way as ParseOr.
    /// </summary>
    private Func<string, bool> ParseAnd()
    {
        var left = ParseUnary();
        while (Take("AND"))
        {
            var right = ParseUnary();
            var previous = left;
            left = text => previous(text) && right(text);
        }
        return left;
    }

    private Func<string, bool> ParseUnary()
    {
        // NOT recurses into itself, so "NOT NOT a" works and NOT applies only to the next unit:
        // "NOT a AND b" means (NOT a) AND b.
        if (Take("NOT"))
        {
            var child = ParseUnary();
            return text => !child(text);
        }
        if (Take("("))
        {
            var child = ParseOr();
            if (!Take(")"))
                throw new FormatException("Missing closing parenthesis.");
            return child;
        }
        // Reached when input ends right after an operator or an opening parenthesis, as in "a AND"
        // or "(".
        if (_position >= _tokens.Count)
            throw new FormatException("Expected a keyword after the operator.");

        // Anything reaching this point is a term; a leading operator like "OR x" or "or x" is
        // rejected here.
        var raw = _tokens[_position++];
        // NOT and "(" were already consumed above, so only these remain to reject. An empty group
        // such as "( )" fails here on ")".
        if (raw.ToUpperInvariant() is "OR" or "AND" or ")")
            throw new FormatException("Unexpected token: " + raw);
        // Surrounding quotes are stripped, so a phrase matches as one substring, spaces included.
        // A lone quote character or an unclosed quote such as "abc stays as literal text.
        var term = raw.Length > 1 && raw[0] == '"' && raw[^1] == '"' ? raw[1..^1] : raw;
        // Plain substring test ignoring case, so AMD also matches inside a longer word such as
        // Amdahl.
        return text => text.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private bool Take(string value)
    {
        // Compares ignoring case, so "or" and "Or" work as operators. The position advances only
        // on a match.
        if (_position >= _tokens.Count || !string.Equals(_tokens[_position], value, StringComparison.OrdinalIgnoreCase))
            return false;
        _position++;
        return true;
    }
}

public sealed class KeywordWindow : Window
{
    private readonly LibraryStore _store;
    private readonly ListBox _rules = new();
    private readonly ListBox _hits = new();
    private readonly TextBlock _status = new();

    public KeywordWindow(LibraryStore store)
    {
        _store = store;
        Title = "Keyword Intelligence · PELVOVO";
        Width = 1000;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WebsiteMonitorWindow.Brush("#131211");

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = "Keyword Intelligence", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), VerticalAlignment = VerticalAlignment.Center });
        var add = new Button { Content = "＋  Add rule", Margin = new Thickness(24, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
        add.Click += Add_Click;
        header.Children.Add(add);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var note = new TextBlock
        {
            Text = "Use AND, OR, NOT and parentheses. Example: (NVIDIA OR AMD) AND NOT laptop. Rules scan new articles during feed updates.",
            Foreground = WebsiteMonitorWindow.Brush("#9A9285"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition());
        // Every selection change, including the one caused by reloading rules, refreshes the hits
        // pane.
        _rules.SelectionChanged += async (_, _) => await LoadHitsAsync();
        _rules.Background = WebsiteMonitorWindow.Brush("#1F1D1A");
        _rules.Foreground = WebsiteMonitorWindow.Brush("#F1ECE3");
        Grid.SetColumn(_rules, 0);
        body.Children.Add(_rules);
        _hits.Background = WebsiteMonitorWindow.Brush("#1F1D1A");
        _hits.Foreground = WebsiteMonitorWindow.Brush("#F1ECE3");
        _hits.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(_hits, 1);
        body.Children.Add(_hits);

        _status.Text = "Ready";
        _status.Foreground = WebsiteMonitorWindow.Brush("#E0A93B");
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);
        Content = root;
        // Rules are fetched only once the window has loaded.
        Loaded += async (_, _) => await LoadRulesAsync();
    }

    private async Task LoadRulesAsync()
    {
        _rules.ItemsSource = await _store.GetKeywordRulesAsync();
        _status.Text = $"{_rules.Items.Count} keyword rule(s)";
    }

    private async Task LoadHitsAsync()
    {
        // With no rule selected, as after the rule list reloads, the hits list is emptied.
        if (_rules.SelectedItem is KeywordRule rule)
            _hits.ItemsSource = await _store.GetKeywordHitsAsync(rule.Id);
        else
            _hits.ItemsSource = null;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddKeywordDialog { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // Parsing again before storing means an invalid expression never reaches the store.
            // The parsed object itself is discarded.
            _ = new KeywordExpression(dialog.Expression);
            await _store.AddKeywordRuleAsync(dialog.RuleName, dialog.Expression);
            // The returned count of archived articles that match the new rule feeds only the
            // status message.
            var archived = await _store.ApplyRuleToArchiveAsync(dialog.Expression);
            await LoadRulesAsync();
            // The archive count is appended only when positive, in Russian when the current
            // language is "Русский" and in English otherwise.
            _status.Text = AppLanguage.T("Rule saved.") + (archived > 0 ? (AppLanguage.Current == "Русский" ? $" Найдено в архиве: {archived}." : $" Found in the archive: {archived}.") : "");
        }
        catch (Exception ex)
        {
            // Parse errors and store failures alike end up in this warning box, and the status
            // text is left unchanged.
            MessageBox.Show(this, ex.Message, "Invalid keyword rule", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

}

internal sealed class AddKeywordDialog : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _expression = new();
    /// <summary>
    /// Both properties are trimmed, so whitespace-only input counts as empty in the save check.
    /// </summary>
    public string RuleName => _name.Text.Trim();
    public string Expression => _expression.Text.Trim();

    public AddKeywordDialog()
    {
        Title = "Add keyword rule";
        Width = 520;
        Height = 330;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = WebsiteMonitorWindow.Brush("#1F1D1A");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "New keyword rule", FontSize = 20, Foreground = WebsiteMonitorWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 0, 0, 14) });
        panel.Children.Add(new TextBlock { Text = "Rule name", Foreground = WebsiteMonitorWindow.Brush("#9A9285") });
        _name.Margin = new Thickness(0, 4, 0, 12);
        _name.Padding = new Thickness(9);
        panel.Children.Add(_name);
        panel.Children.Add(new TextBlock { Text = "Expression · AND / OR / NOT / parentheses / quoted phrases", Foreground = WebsiteMonitorWindow.Brush("#9A9285") });
        _expression.Margin = new Thickness(0, 4, 0, 18);
        _expression.Padding = new Thickness(9);
        _expression.Text = "NVIDIA OR AMD";
        panel.Children.Add(_expression);
        var save = new Button { Content = "Save rule", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 8, 16, 8) };
        save.Click += (_, _) =>
        {
            if (RuleName.Length == 0 || Expression.Length == 0)
            {
                MessageBox.Show(this, "Enter a name and expression.");
                return;
            }
            // Setting DialogResult closes the dialog with success. On a parse error it stays open
            // so the expression can be corrected.
            try { _ = new KeywordExpression(Expression); DialogResult = true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Invalid expression"); }
        };
        panel.Children.Add(save);
        Content = panel;
    }
}
