namespace Voicefall.Tests;

public sealed class DownloadSourceTests : IDisposable
{
    private readonly string installer = Path.Combine(Path.GetTempPath(), "Voicefall-Setup-" + Guid.NewGuid().ToString("N") + ".exe");

    public void Dispose() => File.Delete(installer + ":Zone.Identifier");

    private void Stamp(params string[] lines) =>
        File.WriteAllText(installer + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n" + string.Join("\r\n", lines) + "\r\n");

    [Fact]
    public void DetectReadsTheHostUrlSourceFromTheMarkOfTheWeb()
    {
        Stamp("ReferrerUrl=https://voicefall.example/download?src=blog",
            "HostUrl=https://dl.voicefall.example/Voicefall-Setup.exe?src=Newsletter");

        Assert.Equal("newsletter", DownloadSource.Detect(installer));
    }

    [Fact]
    public void DetectFallsBackToTheReferrerAndNeedsAStream()
    {
        Assert.Null(DownloadSource.Detect(installer));

        Stamp("HostUrl=https://dl.voicefall.example/Voicefall-Setup.exe",
            "ReferrerUrl=https://voicefall.example/download?src=blog");
        Assert.Equal("blog", DownloadSource.Detect(installer));
    }

    [Fact]
    public void ParseCleansTheSourceOrRefusesIt()
    {
        Assert.Equal("my_blog-2", DownloadSource.Parse("https://x.example/?a=1&src=My%20_Blog-2!#top"));
        Assert.Null(DownloadSource.Parse("https://x.example/?a=1"));
        Assert.Null(DownloadSource.Parse("https://x.example/?src=&a=1"));
        Assert.Null(DownloadSource.Parse("https://x.example/?src=" + new string('a', 65)));
    }
}
