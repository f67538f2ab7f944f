using Microsoft.Win32;

namespace Voicefall;

/// <summary>
/// Enables/disables launching Voicefall with Windows via the per-user Run key.
///
/// Presented as one "start with Windows" switch. The first launch enables it by default.
/// A switch the user turned off stays off.
/// </summary>
public sealed class Autostart
{
    private const string Name = "Voicefall";

    private readonly string runKey;
    private readonly string approvedKey;

    /// <summary>Both keys are overridable so the registration logic can be exercised
    /// against a throwaway subkey without touching the real Startup registration.</summary>
    public Autostart(string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run",
        string approvedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run")
    {
        this.runKey = runKey;
        this.approvedKey = approvedKey;
    }

    /// <summary>
    /// Only the file's existence is checked. The timestamp written into it is never read back.
    /// </summary>
    private static string AppliedFlag => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Voicefall", "autostart_default_applied");

    /// <summary>The Run value as Windows sees it, or null when autostart is not registered.</summary>
    public string? RegisteredValue
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(runKey);
                // A Run value of a non-string type reads as null, exactly like a missing one, so
                // Status reports NotRegistered.
                return key?.GetValue(Name) as string;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Task Manager / Settings &gt; Startup bookkeeping. Byte 0 is 0x02 (enabled)
    /// or 0x03 (disabled by the user).</summary>
    private byte[]? Approved
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(approvedKey);
                // A non-binary value reads as null, which StatusFrom treats as not disabled.
                return key?.GetValue(Name) as byte[];
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Live state. Enabled also requires that Run is present — the bookkeeping can
    /// claim an approval for a registration that has since vanished.</summary>
    public AutostartPolicy.Status Status => AutostartPolicy.StatusFrom(RegisteredValue, Approved);

    /// <summary>Start-with-Windows defaults on. The first launch ever registers it and sets
    /// the flag. Every later launch with the flag present is normally a no-op; the exception
    /// is repairing a Run value left pointing at an executable that has moved.</summary>
    public void ApplyDefault()
    {
        var exe = Environment.ProcessPath!;
        var d = AutostartPolicy.OnLaunch(File.Exists(AppliedFlag), Status, exe, RegisteredValue, Path.GetTempPath());
        // Neither first registration nor repair clears the system-settings disable. Repair only
        // fires for an Enabled entry anyway.
        if (d.Register || d.RefreshPath)
            Register(exe, clearUserDisable: false);
        if (d.MarkApplied)
        {
            try
            {
                // A failed flag write is swallowed. The next launch then takes the first-launch
                // branch again.
                Directory.CreateDirectory(Path.GetDirectoryName(AppliedFlag)!);
                File.WriteAllText(AppliedFlag, DateTime.UtcNow.ToString("o"));
            }
            catch
            {
            }
        }
    }

    /// <summary>Manual start-with-Windows switch, independent of the first-launch default.
    /// Registering also clears any system-settings disable; an entry disabled there opens
    /// the system settings page instead.</summary>
    public void Toggle()
    {
        switch (AutostartPolicy.MenuActionFor(Status))
        {
            case AutostartPolicy.MenuAction.Register:
                // A leftover 0x03 approval byte from an earlier disable would make the fresh entry
                // read as DisabledInSettings, so it is cleared here.
                Register(Environment.ProcessPath!, clearUserDisable: true);
                break;
            case AutostartPolicy.MenuAction.Unregister:
                Unregister();
                break;
            case AutostartPolicy.MenuAction.OpenSettings:
                OpenStartupSettings();
                break;
        }
    }

    /// <summary>Opens the ms-settings:startupapps page so the user can flip
    /// the disable from the system side. Best-effort.</summary>
    private static void OpenStartupSettings()
    {
        try
        {
            // UseShellExecute hands the ms-settings URI to the shell. Without it the string would
            // be started as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public void Register(string exePath, bool clearUserDisable)
    {
        try
        {
            // CreateSubKey creates the Run key if absent. The throw lands in the catch below, so a
            // failed registration only shows as an unchanged Status.
            using var key = Registry.CurrentUser.CreateSubKey(runKey) ?? throw new InvalidOperationException("cannot open run key");
            key.SetValue(Name, AutostartPolicy.RunValue(exePath));
            // Runs only after the Run value is written. If SetValue throws, the approval value is
            // left untouched.
            if (clearUserDisable) DeleteApprovedValue();
        }
        catch
        {
        }
    }

    public void Unregister()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(runKey, writable: true);
            // A missing key or value is a no-op. The StartupApproved value stays behind; Toggle's
            // Register path clears it later.
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    private void DeleteApprovedValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(approvedKey, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch
        {
        }
    }
}
