using System.Text.RegularExpressions;

namespace Voicefall;

/// <summary>Where the installer was downloaded from. The browser stamps the file at download
/// time (Mark of the Web). Parsing and reading are split so every branch is testable without
/// planting a real stream on disk.</summary>
public static class DownloadSource
{
    /// <summary>The URL's ?src= value, lowercased and reduced to 1-64 chars of [a-z0-9_-];
    /// anything else yields null.</summary>
    public static string? Parse(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // Takes the first src= parameter. The value ends at &, # or whitespace.
        var m = Regex.Match(url, @"[?&]src=([^&#\s]*)");
        if (!m.Success) return null;
        // Decoded before filtering. For example, src=Blog%20Post becomes "blog post" and then
        // "blogpost".
        var s = Regex.Replace(Uri.UnescapeDataString(m.Groups[1].Value).ToLowerInvariant(), @"[^a-z0-9_-]", "");
        return s.Length is >= 1 and <= 64 ? s : null;
    }

    /// <summary>Reads the Zone.Identifier stream, path injectable for tests. Host first
    /// (the file URL), referrer as the fallback; no access, no stream or no value → null.</summary>
    public static string? Detect(string? path = null)
    {
        try
        {
            path ??= Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return null;
            // A missing stream throws into the catch and yields null.
            var text = File.ReadAllText(path + ":Zone.Identifier");
            // Keys form the outer loop, so HostUrl wins over ReferrerUrl whatever the line order.
            foreach (var key in new[] { "HostUrl=", "ReferrerUrl=" })
            {
                foreach (var line in text.Split('\n'))
                {
                    if (!line.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
                    // Trim drops the '\r' left by splitting on '\n'.
                    var src = Parse(line[key.Length..].Trim());
                    if (src is not null) return src;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
