/*
 * Builds a dialog that edits the AI provider, address, key and model held by IntelligenceEngine.
 * The constructor fills the controls from the engine's current values, and the handlers attached
 * afterwards let ProviderChanged and UpdateNotes keep the default address, the key field and the
 * consent box in step with the chosen provider. "Find models" sends the typed address, provider
 * and key to the engine's model list and offers the result in a picker. "Save and verify" sends
 * the same values plus the consent flag to ConfigureAsync. Exceptions from either call appear in
 * the status line, and the dialog stays open.
 */
namespace Pelvovo.Intelligence;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Chooses where the optional model runs. Nothing is stored until "Save and verify" has reached the
/// server through IntelligenceEngine.ConfigureAsync, which then closes the dialog with true.
/// </summary>
public sealed class AiSettingsWindow : Window
{
    private readonly IntelligenceEngine _engine;
    private readonly ComboBox _provider = new() { Margin = new Thickness(0, 5, 0, 12) };
    private readonly TextBox _address = new() { Padding = new Thickness(9), Margin = new Thickness(0, 5, 0, 12) };
    private readonly PasswordBox _key = new() { Padding = new Thickness(9), Margin = new Thickness(0, 5, 0, 12) };
    private readonly TextBlock _keyLabel = new() { Text = "API key (kept encrypted for your Windows account; leave empty for a local server)", TextWrapping = TextWrapping.Wrap, Foreground = IntelligenceWindow.Brush("#9A9285") };
    private readonly TextBox _model = new() { Padding = new Thickness(9), Margin = new Thickness(0, 5, 8, 0) };
    /// <summary>
    /// Shown only for an OpenAI-compatible address that AiEndpoint.IsLocal rejects; its checked
    /// state is what ConfigureAsync receives as consent.
    /// </summary>
    private readonly CheckBox _consent = new() { Content = "I understand that the text of analysed articles will be sent to this service", Foreground = IntelligenceWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Rewritten by UpdateNotes whenever the provider or the address changes.
    /// </summary>
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Foreground = IntelligenceWindow.Brush("#9A9285"), FontSize = 11, Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Holds progress text and the message of any exception from Find models or Save and verify.
    /// </summary>
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = IntelligenceWindow.Brush("#E0A93B"), Margin = new Thickness(0, 14, 0, 0) };

    /// <summary>
    /// Index 1 maps to the OpenAI-compatible kind. Every other index maps to Ollama, including -1
    /// when nothing is selected.
    /// </summary>
    private string Kind => _provider.SelectedIndex == 1 ? IntelligenceEngine.KindOpenAi : IntelligenceEngine.KindOllama;

    public AiSettingsWindow(IntelligenceEngine engine)
    {
        _engine = engine;
        Title = "AI settings"; Width = 600; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = IntelligenceWindow.Brush("#1F1D1A");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Optional AI", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = IntelligenceWindow.Brush("#F1ECE3"), Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Everything except the AI buttons works without AI. Choose where the model runs.", TextWrapping = TextWrapping.Wrap, Foreground = IntelligenceWindow.Brush("#9A9285"), Margin = new Thickness(0, 0, 0, 14) });
        panel.Children.Add(Label("Provider"));
        _provider.Items.Add(new ComboBoxItem { Content = "Ollama on this computer" });
        _provider.Items.Add(new ComboBoxItem { Content = "OpenAI-compatible server or service" });
        // The stored values are set before the handlers are attached, so opening the dialog changes
        // nothing.
        _provider.SelectedIndex = engine.Kind == IntelligenceEngine.KindOpenAi ? 1 : 0;
        _address.Text = engine.Endpoint;
        _model.Text = engine.Model;
        _provider.SelectionChanged += (_, _) => ProviderChanged();
        _address.TextChanged += (_, _) => UpdateNotes();
        panel.Children.Add(_provider);
        panel.Children.Add(_note);
        panel.Children.Add(Label("Address (API base)"));
        panel.Children.Add(_address);
        panel.Children.Add(_keyLabel);
        panel.Children.Add(_key);
        panel.Children.Add(Label("Model name"));
        var modelRow = new DockPanel();
        var find = new Button { Content = "Find models", Padding = new Thickness(14, 8, 14, 8) };
        find.Click += Find_Click;
        DockPanel.SetDock(find, Dock.Right);
        modelRow.Children.Add(find);
        modelRow.Children.Add(_model);
        panel.Children.Add(modelRow);
        panel.Children.Add(_consent);
        var save = new Button { Content = "Save and verify", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 18, 0, 0) };
        save.Click += Save_Click;
        panel.Children.Add(save);
        panel.Children.Add(_status);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Setting the stored values raised no handlers, so this first call fills the note and sets
        // the key and consent visibility for the stored provider.
        UpdateNotes();
        // IntelligenceWindow opens this dialog directly, so it translates and themes itself, as
        // SettingsWindow does.
        AppLanguage.Apply(this);
        Loaded += (_, _) => AppTheme.Apply(this);
    }

    private static TextBlock Label(string text) => new() { Text = text, Foreground = IntelligenceWindow.Brush("#9A9285") };

    /// <summary>
    /// The other provider's default address, or an empty box, gives way to this provider's default;
    /// an address the user typed stays.
    /// </summary>
    private void ProviderChanged()
    {
        // The address is trimmed before the comparison, so a default with stray spaces still
        // counts as a default.
        var address = _address.Text.Trim();
        // For example, switching from Ollama to OpenAI-compatible while the box holds
        // DefaultEndpoint puts DefaultOpenAiEndpoint in its place, and an empty box gets that
        // default too; any other address is kept as typed.
        if (address.Length == 0 || address == IntelligenceEngine.DefaultEndpoint || address == IntelligenceEngine.DefaultOpenAiEndpoint)
            _address.Text = Kind == IntelligenceEngine.KindOpenAi ? IntelligenceEngine.DefaultOpenAiEndpoint : IntelligenceEngine.DefaultEndpoint;
        UpdateNotes();
    }

    /// <summary>
    /// The key and consent box belong to the OpenAI-compatible provider; consent is asked only for
    /// an address that is not on this computer or the local network.
    /// </summary>
    private void UpdateNotes()
    {
        var openAi = Kind == IntelligenceEngine.KindOpenAi;
        // For Ollama this is false whatever the address, so the consent box never shows for
        // Ollama.
        var remote = openAi && !AiEndpoint.IsLocal(_address.Text);
        _note.Text = AppLanguage.T(!openAi
            ? "Ollama runs on this computer and article text never leaves it. Install Ollama from ollama.com, download a model (for example: ollama pull llama3.2), then press Find models."
            : remote
                ? "This is a remote service. The text of every article you analyse (up to 20,000 characters) is sent to it over the internet and handled under that service's terms; its prices and limits apply."
                : "This server is on your computer or local network, so article text stays inside it. Examples: LM Studio, llama.cpp, vLLM.");
        // The chained assignment shows or hides the key label and the key box together.
        _keyLabel.Visibility = _key.Visibility = openAi ? Visibility.Visible : Visibility.Collapsed;
        _consent.Visibility = remote ? Visibility.Visible : Visibility.Collapsed;
        // A tick is cleared as soon as the box hides. Moving to a local address or to Ollama and
        // back to a remote one therefore asks for consent again, and Save sends false for a hidden
        // box.
        if (!remote) _consent.IsChecked = false;
    }

    private async void Find_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _status.Text = AppLanguage.T("Contacting the AI server…");
            // The address is trimmed and the password is passed as typed, so it is empty for a
            // local server that needs no key.
            var models = await _engine.GetModelsAsync(_address.Text.Trim(), Kind, _key.Password);
            // An empty list stops here, before the picker would open with nothing to choose.
            if (models.Count == 0) { _status.Text = AppLanguage.T("The server is reachable, but it lists no models."); return; }
            _status.Text = string.Format(AppLanguage.T("Found {0} model(s)."), models.Count);
            var picker = new ModelPickerWindow(models) { Owner = this };
            AppTheme.Apply(picker); AppLanguage.Apply(picker);
            // The model box changes only when the picker returns true; cancelling leaves the typed
            // name.
            if (picker.ShowDialog() == true) _model.Text = picker.SelectedModel;
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Consent is enforced only while the box is visible, that is, for a remote
        // OpenAI-compatible address.
        if (_consent.Visibility == Visibility.Visible && _consent.IsChecked != true)
        { _status.Text = AppLanguage.T("Tick the box to confirm that article text may be sent to this service."); return; }
        try
        {
            _status.Text = AppLanguage.T("Contacting the AI server…");
            await _engine.ConfigureAsync(_address.Text.Trim(), _model.Text.Trim(), Kind, _key.Password, _consent.IsChecked == true);
            // This line runs only when ConfigureAsync returned without throwing. Setting
            // DialogResult closes the modal dialog and hands true to its caller.
            DialogResult = true;
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}
