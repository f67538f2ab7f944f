using System.Globalization;

namespace Voicefall;

/// <summary>Picks the text a user sees by the UI language: Chinese or English.</summary>
public static class L10n
{
    /// <summary>The Chinese text when the UI culture is Chinese, else the English.</summary>
    public static string T(string zh, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? zh : en;
}
