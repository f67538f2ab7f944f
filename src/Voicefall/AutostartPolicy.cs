namespace Voicefall;

/// <summary>Voicefall's "start with Windows" decision logic as pure, testable rules.
/// The registration mechanics (registry writes) stay in Autostart;
/// what lives here is which action a state calls for, and when the first-run default
/// may be applied.</summary>
public static class AutostartPolicy
{
    public enum Status { Enabled, NotRegistered, DisabledInSettings }

    public enum MenuAction { Register, Unregister, OpenSettings }

    public readonly record struct LaunchDecision(bool Register, bool MarkApplied, bool RefreshPath);

    /// <summary>What happens on a user-menu click, per state: an enabled entry is
    /// removed; a not-registered one is registered as the real entry; one disabled in
    /// system settings can't be toggled from here and points the user at settings.</summary>
    public static MenuAction MenuActionFor(Status status) => status switch
    {
        Status.Enabled => MenuAction.Unregister,
        Status.DisabledInSettings => MenuAction.OpenSettings,
        _ => MenuAction.Register,
    };

    public static bool IsChecked(Status status) => status == Status.Enabled;

    /// <summary>First launch ever: register when nothing is registered yet and mark the
    /// default as applied. Every launch repairs an enabled Run value that no longer points
    /// at this executable, while honouring a disable done in system settings.</summary>
    public static LaunchDecision OnLaunch(bool applied, Status status, string exePath, string registeredValue, string tempDir)
    {
        // Running from an extracted zip / temp dir would register a path that dies with it.
        if (IsUnder(exePath, tempDir)) return new LaunchDecision(false, false, false);
        // Compares the quoted form. For exe C:\A\v.exe the expected value is "C:\A\v.exe" in
        // quotes, so an unquoted value or one with arguments counts as stale and gets rewritten.
        bool stalePath = status == Status.Enabled && registeredValue != RunValue(exePath);
        // Once the flag exists, only the path repair can happen and the flag is not rewritten.
        if (applied) return new LaunchDecision(false, false, stalePath);
        // A DisabledInSettings entry is not registered over but is still marked applied, so later
        // launches never override that disable.
        return new LaunchDecision(status == Status.NotRegistered, true, stalePath);
    }

    /// <summary>
    /// Quoting keeps a path containing spaces a single command.
    /// </summary>
    public static string RunValue(string exePath) => "\"" + exePath + "\"";

    // StartupApproved\Run: value whose first byte is 0x02 (enabled) or
    // 0x03 (disabled by the user in Task Manager / Settings).
    public static bool IsDisabledByUser(byte[]? approved) =>
        approved is { Length: > 0 } && (approved[0] & 0x01) == 0x01;

    /// <summary>Status cannot be Enabled unless autostart is actually registered to run.</summary>
    public static Status StatusFrom(string? runValue, byte[]? approved)
    {
        if (runValue is null) return Status.NotRegistered;
        // Only the low bit matters: 0x02 & 1 = 0 gives Enabled, 0x03 & 1 = 1 gives
        // DisabledInSettings. A null or empty approval also gives Enabled.
        return IsDisabledByUser(approved) ? Status.DisabledInSettings : Status.Enabled;
    }

    private static bool IsUnder(string path, string dir)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator stops C:\Temp2\v.exe matching root C:\Temp\. The comparison
            // ignores case.
            var root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be resolved counts as not temporary, so the launch proceeds
            // normally.
            return false;
        }
    }
}
