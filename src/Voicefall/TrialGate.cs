namespace Voicefall;

/// <summary>Expiry decision for the Pro trial. Only a whole-day count reaching zero ends the
/// trial.</summary>
public static class TrialGate
{
    /// <summary>Lapsed trial = not paid, trial was started, and the whole
    /// day count has hit zero.</summary>
    public static bool IsExpired(string entitlement, bool trialStarted, int daysLeft) =>
        entitlement != "paid" && trialStarted && daysLeft <= 0;

    /// <summary>Hit the trial-end path at most once per local calendar day.</summary>
    public static bool ShouldRemind(string today, string lastRemindedDay) => lastRemindedDay != today;

    /// <summary>
    /// ShouldRemind compares plain strings, so today and the stored day must both come from this
    /// format.
    /// </summary>
    public static string DayString(DateTime d) => d.ToString("yyyy-MM-dd");

    private static string RemindFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Voicefall", "trial_reminded_day");

    public static string? LastRemindedDay
    {
        get
        {
            // A missing or unreadable file gives null, which never equals today, so the reminder
            // fires.
            try { return File.Exists(RemindFile) ? File.ReadAllText(RemindFile).Trim() : null; }
            catch { return null; }
        }
        set
        {
            // Null is stored as an empty file and reads back as "".
            try { Directory.CreateDirectory(Path.GetDirectoryName(RemindFile)!); File.WriteAllText(RemindFile, value ?? ""); }
            catch { }
        }
    }
}
