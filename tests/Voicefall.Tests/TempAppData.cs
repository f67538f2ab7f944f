[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Voicefall.Tests;

/// <summary>Points ApplicationData at a fresh folder for each test (Mono reads
/// XDG_CONFIG_HOME on every call), so no test touches the user's AppData.</summary>
public abstract class TempAppData : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "voicefall-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>AppData\Voicefall, where the app keeps its files.</summary>
    protected string AppFolder => Path.Combine(root, "Voicefall");

    protected TempAppData()
    {
        Directory.CreateDirectory(AppFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(root, recursive: true); }
        catch { }
    }
}
