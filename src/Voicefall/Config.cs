using System.Configuration;

namespace Voicefall;

/// <summary>App-wide settings: the version stamped into reports and the server's address.</summary>
public static class Config
{
    /// <summary>The app's version, from the assembly's version.</summary>
    public static string AppVersion => typeof(Config).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The server's base address, the ApiBase setting in Voicefall.exe.config.</summary>
    public static string ApiBase => ConfigurationManager.AppSettings["ApiBase"] ?? "";
}
