/*
 * Builds a plain-text diagnostic report and opens the log folder. The report combines
 * entry-assembly version, OS and runtime facts, the library's dashboard snapshot and database
 * integrity result, the database file size, and recent application log text, all written in one
 * pass into a StringBuilder.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelvovo.Intelligence;

public static class DiagnosticsService
{
    public static async Task<string> BuildReportAsync(LibraryStore store, DatabaseManager database)
    {
        // Falls back to "unknown" when there is no entry assembly or it carries no version.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        var snapshot = await store.GetDashboardSnapshotAsync(DateTime.UtcNow);
        var integrity = await database.CheckIntegrityAsync();
        // A missing database file is reported as 0 bytes instead of letting FileInfo.Length throw.
        var dbSize = File.Exists(store.DatabasePath) ? new FileInfo(store.DatabasePath).Length : 0L;
        var report = new StringBuilder();
        report.AppendLine("PELVOVO INTELLIGENCE — Diagnostic report");
        report.AppendLine($"Generated UTC: {DateTime.UtcNow:O}");
        report.AppendLine($"Application version: {version}");
        report.AppendLine($"Operating system: {Environment.OSVersion.VersionString}");
        report.AppendLine($"Architecture: {RuntimeInformation.OSArchitecture}");
        report.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
        report.AppendLine();
        report.AppendLine("Local library health");
        // The integrity result passes through the same AppLogger.Sanitize used for log text before
        // it is written.
        report.AppendLine($"Integrity check: {AppLogger.Sanitize(integrity)}");
        report.AppendLine($"Database size: {dbSize} bytes");
        report.AppendLine($"Sources: {snapshot.Sources}");
        report.AppendLine($"Articles: {snapshot.Articles}");
        report.AppendLine($"Unread articles: {snapshot.Unread}");
        report.AppendLine($"Website monitors: {snapshot.MonitoredSites}");
        report.AppendLine($"Software projects: {snapshot.SoftwareProjects}");
        report.AppendLine();
        report.AppendLine("Recent application log (URLs and user-home paths redacted)");
        // Appends whatever AppLogger.ReadRecent returns for a count of 200.
        report.AppendLine(AppLogger.ReadRecent(200));
        return report.ToString();
    }

    public static void OpenLogFolder()
    {
        // CreateDirectory is a no-op when the folder exists, so Explorer is always handed an
        // existing path.
        Directory.CreateDirectory(AppLogger.LogDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", AppLogger.LogDirectory) { UseShellExecute = true });
    }
}
