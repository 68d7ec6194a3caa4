using System.Runtime.InteropServices;

namespace Pelvovo.Intelligence;

/// <summary>
/// Shows the store's notification rows as Windows notifications (a balloon from the notification
/// area icon, shown without Windows' own sound), per kind, outside quiet hours, with the chosen
/// sound. Its settings live in the library; until the user changes them every kind is on, quiet
/// hours are off and the system sound plays. The Notifications Center lists every row whatever
/// these settings say.
/// </summary>
public sealed class WindowsNotificationService : IDisposable
{
    private readonly LibraryStore _store;
    private readonly Dictionary<string, bool> _enabled = new(StringComparer.Ordinal);
    private long _lastShownId;
    /// <summary>
    /// Typed as IDisposable so this class loads where WPF is absent; it holds the invisible window
    /// that owns the notification area icon once the first notification is shown.
    /// </summary>
    private IDisposable? _window;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public int Id;
        public int Flags;
        public int CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    private const int NimAdd = 0, NimModify = 1, NimDelete = 2, NifIcon = 0x2, NifTip = 0x4, NifInfo = 0x10, NiifInfo = 0x1, NiifNoSound = 0x10, IdiInformation = 32516;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool ShellNotifyIcon(int message, ref NotifyIconData data);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);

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
    /// the rows shown. The batch's sound is that of its first kind in this order: a source error, a
    /// keyword match, a website change, any other kind, new publications last.
    /// </summary>
    public IReadOnlyList<AppNotification> ShowNew(IEnumerable<AppNotification> rows, DateTime? localNow = null)
    {
        var fresh = rows.Where(x => x.Id > _lastShownId).OrderBy(x => x.Id).ToList();
        if (fresh.Count == 0) return [];
        _lastShownId = fresh[^1].Id;
        if (IsQuietTime((localNow ?? DateTime.Now).TimeOfDay)) return [];
        var soundKind = fresh.Select(x => x.Kind).MinBy(kind => kind switch { "source-error" => 0, "keyword-match" => 1, "website-change" => 2, "new-article" => 4, _ => 3 })!;
        try { PlaySound(soundKind); } catch (Exception ex) { AppLogger.Error("Notification sound failed", ex); }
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
    /// empty one shows the title. The balloon is silent (NIIF_NOSOUND): the sound mode alone
    /// decides what is heard.
    /// </summary>
    private void ShowBalloon(string title, string body)
    {
        var data = NewData();
        if (_window is null)
        {
            // An invisible window owns the icon, which is the system's information icon.
            var window = new System.Windows.Interop.HwndSource(0, 0, 0, 0, 0, "PELVOVO INTELLIGENCE", 0);
            data.Window = window.Handle;
            data.Flags = NifIcon | NifTip;
            data.Icon = LoadIcon(0, IdiInformation);
            if (!ShellNotifyIcon(NimAdd, ref data)) { window.Dispose(); throw new InvalidOperationException("The notification area icon could not be added."); }
            _window = window;
        }
        data.Window = Handle();
        data.Flags = NifInfo;
        data.InfoTitle = title.Length > 63 ? title[..63] : title;
        data.Info = body.Length == 0 ? data.InfoTitle : body.Length > 255 ? body[..255] : body;
        data.InfoFlags = NiifInfo | NiifNoSound;
        if (!ShellNotifyIcon(NimModify, ref data)) throw new InvalidOperationException("Windows did not show the notification.");
    }

    private static NotifyIconData NewData() => new() { Size = Marshal.SizeOf<NotifyIconData>(), Id = 1, Tip = "PELVOVO INTELLIGENCE", Info = "", InfoTitle = "" };

    private nint Handle() => ((System.Windows.Interop.HwndSource)_window!).Handle;

    /// <summary>Removes the icon (NIM_DELETE) and its window.</summary>
    private void RemoveIcon()
    {
        var data = NewData();
        data.Window = Handle();
        ShellNotifyIcon(NimDelete, ref data);
        _window!.Dispose();
    }

    public void Dispose()
    {
        if (_window is not null) RemoveIcon();
    }
}
