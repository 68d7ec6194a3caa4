namespace Pelvovo.Intelligence;

/// <summary>
/// Shows the store's notification rows as Windows notifications (a balloon from the notification
/// area icon), per kind, outside quiet hours, with the chosen sound. Its settings live in the
/// library; until the user changes them every kind is on, quiet hours are off and the system sound
/// plays. The Notifications Center lists every row whatever these settings say.
/// </summary>
public sealed class WindowsNotificationService : IDisposable
{
    private readonly LibraryStore _store;
    private readonly Dictionary<string, bool> _enabled = new(StringComparer.Ordinal);
    private long _lastShownId;
    /// <summary>
    /// Typed as IDisposable so this class loads where Windows Forms is absent; it holds the
    /// NotifyIcon once the first notification is shown.
    /// </summary>
    private IDisposable? _icon;

    public WindowsNotificationService(LibraryStore store) => _store = store;

    public bool QuietHoursEnabled { get; private set; }
    public TimeSpan QuietHoursStart { get; private set; } = new(22, 0, 0);
    public TimeSpan QuietHoursEnd { get; private set; } = new(7, 0, 0);
    /// <summary>"Off", "System default" or "Event-specific".</summary>
    public string SoundMode { get; private set; } = "System default";

    /// <summary>
    /// Reads the stored settings. Rows already in the library count as shown, so only rows written
    /// after the start become Windows notifications.
    /// </summary>
    public async Task LoadAsync()
    {
        foreach (var kind in new[] { "new-article", "website-change", "keyword-match", "software-release", "source-error" })
            _enabled[kind] = !bool.TryParse(await _store.GetSettingAsync("notifications." + kind), out var on) || on;
        QuietHoursEnabled = bool.TryParse(await _store.GetSettingAsync("notifications.quietHours"), out var quiet) && quiet;
        if (TimeSpan.TryParse(await _store.GetSettingAsync("notifications.quietStart"), out var start)) QuietHoursStart = start;
        if (TimeSpan.TryParse(await _store.GetSettingAsync("notifications.quietEnd"), out var end)) QuietHoursEnd = end;
        var sound = await _store.GetSettingAsync("notifications.sound");
        if (sound is "Off" or "System default" or "Event-specific") SoundMode = sound;
        _lastShownId = (await _store.GetNotificationsAsync()).Select(x => x.Id).DefaultIfEmpty(0).Max();
    }

    public bool IsEnabled(string kind) => _enabled.GetValueOrDefault(kind, true);

    public async Task SetEnabledAsync(string kind, bool enabled)
    {
        await _store.SaveSettingAsync("notifications." + kind, enabled.ToString());
        _enabled[kind] = enabled;
    }

    public async Task SetQuietHoursAsync(bool enabled, TimeSpan start, TimeSpan end)
    {
        await _store.SaveSettingAsync("notifications.quietHours", enabled.ToString());
        await _store.SaveSettingAsync("notifications.quietStart", start.ToString("hh\\:mm"));
        await _store.SaveSettingAsync("notifications.quietEnd", end.ToString("hh\\:mm"));
        QuietHoursEnabled = enabled; QuietHoursStart = start; QuietHoursEnd = end;
    }

    public async Task SetSoundModeAsync(string mode)
    {
        if (mode is not ("Off" or "System default" or "Event-specific")) throw new ArgumentOutOfRangeException(nameof(mode));
        await _store.SaveSettingAsync("notifications.sound", mode);
        SoundMode = mode;
    }

    /// <summary>
    /// A range whose start is later than its end runs across midnight, for example 22:00 to 07:00.
    /// The start is inside the range and the end is not; equal times make an empty range.
    /// </summary>
    public bool IsQuietTime(TimeSpan timeOfDay) => QuietHoursEnabled && (QuietHoursStart <= QuietHoursEnd
        ? timeOfDay >= QuietHoursStart && timeOfDay < QuietHoursEnd
        : timeOfDay >= QuietHoursStart || timeOfDay < QuietHoursEnd);

    /// <summary>
    /// Takes the rows newer than the last one handed here. Outside quiet hours it plays one sound for
    /// the batch, whatever the per-kind toggles say, and shows each row of an enabled kind. Returns
    /// the rows shown.
    /// </summary>
    public IReadOnlyList<AppNotification> ShowNew(IEnumerable<AppNotification> rows, DateTime? localNow = null)
    {
        var fresh = rows.Where(x => x.Id > _lastShownId).OrderBy(x => x.Id).ToList();
        if (fresh.Count == 0) return [];
        _lastShownId = fresh[^1].Id;
        if (IsQuietTime((localNow ?? DateTime.Now).TimeOfDay)) return [];
        try { PlaySound(fresh[0].Kind); } catch (Exception ex) { AppLogger.Error("Notification sound failed", ex); }
        var shown = fresh.Where(x => IsEnabled(x.Kind)).ToList();
        foreach (var row in shown)
        {
            try { ShowBalloon(row.Title, row.Body); } catch (Exception ex) { AppLogger.Error("Windows notification failed", ex); }
        }
        return shown;
    }

    /// <summary>Item1 tells whether the notification could be shown; Item2 is the message.</summary>
    public (bool, string) TryShowTest()
    {
        try { ShowBalloon("PELVOVO INTELLIGENCE", "Windows notifications are working."); return (true, "Test notification sent."); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private void PlaySound(string kind)
    {
        if (SoundMode == "Off") return;
        var sound = SoundMode != "Event-specific" ? System.Media.SystemSounds.Asterisk : kind switch
        {
            "source-error" => System.Media.SystemSounds.Hand,
            "keyword-match" => System.Media.SystemSounds.Exclamation,
            "website-change" => System.Media.SystemSounds.Question,
            "new-article" => System.Media.SystemSounds.Asterisk,
            _ => System.Media.SystemSounds.Beep
        };
        sound.Play();
    }

    /// <summary>
    /// Windows limits balloon text, so title and body are cut to fit; a balloon needs a body, so an
    /// empty one shows the title.
    /// </summary>
    private void ShowBalloon(string title, string body)
    {
        var icon = _icon as System.Windows.Forms.NotifyIcon;
        if (icon is null)
        {
            icon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Information, Text = "PELVOVO INTELLIGENCE", Visible = true };
            _icon = icon;
        }
        if (body.Length == 0) body = title;
        icon.ShowBalloonTip(6000, title.Length > 60 ? title[..60] : title, body.Length > 250 ? body[..250] : body, System.Windows.Forms.ToolTipIcon.Info);
    }

    public void Dispose() => _icon?.Dispose();
}
