namespace Voicefall;

/// <summary>An offered update: version, download URL, checksum and release notes.</summary>
public sealed record UpdateInfo(string Version, string Url, string Sha256, string Notes);
