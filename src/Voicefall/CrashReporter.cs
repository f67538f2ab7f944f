using System.Net.Http;
using System.Text.Json;

namespace Voicefall;

/// <summary>Opt-in crash reporting. Wires the three unhandled-exception surfaces, writes a
/// local report file, and on a later launch asks once whether to send new reports.
/// Nothing is sent without consent: a dictation app's exception strings are too close
/// to user content to upload silently.</summary>
public static class CrashReporter
{
    /// <summary>Most reports offered per launch, however many files are waiting.</summary>
    public const int MaxPerLaunch = 3;

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Voicefall");

    public static string CrashDir => Path.Combine(Root, "crashes");

    private static string ConsentFile => Path.Combine(Root, "crash_consent");
    private static string LastSeenFile => Path.Combine(Root, "crash_last_seen");

    /// <summary>
    /// 0 = idle, 1 = a report is being written. Only Interlocked.Exchange sets it.
    /// </summary>
    private static int writing;

    /// <summary>Call at the top of Main. UI-thread exceptions end the process instead of
    /// continuing in a possibly corrupted state.</summary>
    public static void Install()
    {
        // Must run before any window or control is created, or WinForms throws.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Write(e.Exception, "ui-thread");
            Environment.Exit(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception, "unhandled");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(e.Exception, "unobserved-task");
            // Marks the exception as handled so the runtime does not escalate it further.
            e.SetObserved();
        };
    }

    /// <returns>The report path, or null if it could not be written.</returns>
    public static string? Write(Exception? ex, string source)
    {
        // Reentrancy guard: a ThreadException handler that itself faults must not recurse.
        if (Interlocked.Exchange(ref writing, 1) == 1) return null;
        try
        {
            Directory.CreateDirectory(CrashDir);
            // The name is stamped to the UTC millisecond and must match the Voicefall-*.txt
            // pattern NewReports scans.
            var path = Path.Combine(CrashDir, $"Voicefall-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(path,
                $"app_version={Config.AppVersion}\r\n" +
                $"os={Environment.OSVersion.VersionString} x64={Environment.Is64BitOperatingSystem}\r\n" +
                $"time={DateTime.UtcNow:o}\r\n" +
                $"source={source}\r\n\r\n{ex}\r\n");
            return path;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The early return sits before the try, so a reentrant call never reaches this reset
            // and cannot clear the outer call's flag.
            writing = 0;
        }
    }

    /// <summary>Report files not yet asked about, newest first, capped at three so a crash
    /// loop doesn't pile up uploads.</summary>
    public static List<string> NewReports(string dir, DateTime? sinceUtc)
    {
        try
        {
            if (!Directory.Exists(dir)) return [];
            // Filtering uses file last-write time rather than the name's timestamp, and a report
            // must be strictly newer than the watermark.
            return Directory.GetFiles(dir, "Voicefall-*.txt")
                .Select(p => (path: p, at: File.GetLastWriteTimeUtc(p)))
                .Where(x => sinceUtc is null || x.at > sinceUtc.Value)
                .OrderByDescending(x => x.at)
                .Take(MaxPerLaunch)
                .Select(x => x.path)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Ask once for consent (remembered), then upload new reports in the background.</summary>
    public static void ReportIfAny(ApiClient api)
    {
        DateTime? last = null;
        try
        {
            // RoundtripKind keeps the UTC kind from the "o" format, so the comparison against
            // GetLastWriteTimeUtc is like-for-like. An unreadable file leaves last null, which
            // means every report counts as new.
            if (File.Exists(LastSeenFile)) last = DateTime.Parse(File.ReadAllText(LastSeenFile).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind);
        }
        catch
        {
        }

        var reports = NewReports(CrashDir, last);
        if (reports.Count == 0) return;

        // Advance the watermark BEFORE asking, and unconditionally: a process that crashes
        // while the consent dialog is up must not resurrect this same batch (and its dialog)
        // on every subsequent launch — a boot loop would re-prompt forever.
        try
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(LastSeenFile, DateTime.UtcNow.ToString("o"));
        }
        catch
        {
        }

        bool optIn;
        if (File.Exists(ConsentFile))
        {
            // Anything other than "1", including an empty file, counts as declined.
            optIn = File.ReadAllText(ConsentFile).Trim() == "1";
        }
        else
        {
            DialogResult ask;
            try
            {
                ask = MessageBox.Show(
                    L10n.T(
                    "是否自动把崩溃报告发给我们,帮助改进软件?\n" +
                    "报告只含系统版本和崩溃堆栈,不含任何语音或文字内容。之后不会再询问。",
                    "Send crash reports to us automatically to help improve Voicefall?\n" +
                    "Reports contain only the OS version and crash stack — never any audio or text. We won't ask again."),
                    L10n.T("Voicefall 上次异常退出", "Voicefall quit unexpectedly last time"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            }
            catch
            {
                // Nothing is written to ConsentFile, so the question is asked again for a later
                // batch. This batch is already past the watermark.
                return;
            }
            optIn = ask == DialogResult.Yes;
            try
            {
                File.WriteAllText(ConsentFile, optIn ? "1" : "0");
            }
            catch
            {
            }
        }
        if (!optIn) return;

        var token = TokenStore.LoadToken();
        // Without a token nothing is uploaded, and these reports are not offered again.
        if (token is null) return;
        var os = Environment.OSVersion.VersionString;
        // Fire-and-forget. The report paths and OS string are captured on the calling thread.
        _ = Task.Run(async () =>
        {
            foreach (var r in reports)
            {
                try { await api.ReportCrashAsync(token, File.ReadAllBytes(r), os).ConfigureAwait(false); }
                catch
                {
                    // Best-effort: a failed upload is not retried.
                }
            }
        });
    }
}
