namespace Voicefall;

/// <summary>The saved sign-in token, kept beside the app's other per-user files.</summary>
public static class TokenStore
{
    private static string TokenFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Voicefall", "token");

    /// <summary>The token, or null when none is saved.</summary>
    public static string? LoadToken()
    {
        try
        {
            var token = File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : "";
            return token.Length > 0 ? token : null;
        }
        catch
        {
            return null;
        }
    }
}
