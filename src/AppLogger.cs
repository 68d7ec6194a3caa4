/*
 * Writes timestamped log lines to one file per UTC day under the user's local application data,
 * and can read the latest lines back. URLs and the user's home folder path are masked before
 * anything is written. Each write also deletes log files last written more than 30 days ago. Every
 * failure inside Write is swallowed, so logging never throws to its caller.
 */
namespace Pelvovo.Intelligence;

public static class AppLogger
{
    static readonly object Gate = new();
    public static string LogDirectory { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvovo", "Intelligence", "Logs");

    public static void Information(string message) => Write("INFO", message);
    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    static void Write(string level, string message, Exception? exception = null)
    {
        try
        {
            System.IO.Directory.CreateDirectory(LogDirectory);
            var path = System.IO.Path.Combine(LogDirectory, $"app-{DateTime.UtcNow:yyyy-MM-dd}.log");
            var detail = exception is null ? "" : $" | {exception.GetType().Name}: {exception.Message} | {exception.StackTrace}";
            var line = $"{DateTime.UtcNow:O} [{level}] {message}{detail}";
            line = Sanitize(line);
            // The lock serializes appends and pruning between threads of this process only. Other
            // processes are not covered.
            lock (Gate)
            {
                System.IO.File.AppendAllText(path, line + Environment.NewLine);
                foreach (var old in System.IO.Directory.EnumerateFiles(LogDirectory, "app-*.log"))
                {
                    try
                    {
                        if (System.IO.File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-30)) System.IO.File.Delete(old);
                    }
                    catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch { }
    }

    public static string Sanitize(string text)
    {
        // Replaces each http or https address, up to whitespace or one of ] ) } < >, with <url>,
        // ignoring case. It then replaces the home folder path, and null input becomes an empty
        // string.
        var clean = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"https?://[^\s\]\)\}<>]+", "<url>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home)) clean = clean.Replace(home, "<user-home>", StringComparison.OrdinalIgnoreCase);
        return clean;
    }

    public static string ReadRecent(int maxLines = 200)
    {
        try
        {
            if (!System.IO.Directory.Exists(LogDirectory)) return "No log files found.";
            // Takes the 30 most recently written files and reverses them to oldest-first, so lines
            // come out in order. It keeps the last maxLines lines, clamped to 1–1000, so 0 gives
            // 1.
            var lines = System.IO.Directory.EnumerateFiles(LogDirectory, "app-*.log").OrderByDescending(System.IO.File.GetLastWriteTimeUtc).Take(30).Reverse().SelectMany(System.IO.File.ReadLines).TakeLast(Math.Clamp(maxLines, 1, 1000));
            return string.Join(Environment.NewLine, lines.Select(Sanitize));
        }
        catch (Exception ex) { return "Log read failed: " + Sanitize(ex.Message); }
    }
}
