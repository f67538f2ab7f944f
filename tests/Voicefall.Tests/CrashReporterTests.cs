using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Voicefall.Tests;

public sealed class CrashReporterTests : TempAppData
{
    [Fact]
    public void WriteLeavesAReportNamingSourceAndException()
    {
        var path = CrashReporter.Write(new InvalidOperationException("mic vanished"), "unit-test");

        Assert.Equal(CrashReporter.CrashDir, Path.GetDirectoryName(path));
        var text = File.ReadAllText(path!);
        Assert.Contains("source=unit-test", text);
        Assert.Contains("InvalidOperationException: mic vanished", text);
    }

    [Fact]
    public async Task ConsentedReportIsUploadedOnce()
    {
        using var server = Listen(out var url);
        var report = Waiting("1", "secret");

        CrashReporter.ReportIfAny(new ApiClient(url));
        var request = await NextRequest(server, 10000);
        Assert.Equal("POST /crash Bearer secret", request?.Head);
        Assert.Equal(File.ReadAllText(report), JsonDocument.Parse(request!.Value.Body).RootElement.GetProperty("report").GetString());

        CrashReporter.ReportIfAny(new ApiClient(url));
        Assert.Null(await NextRequest(server, 1000));
    }

    [Theory]
    [InlineData("0", "secret")]
    [InlineData("1", null)]
    public async Task NothingIsSentWithoutConsentOrToken(string consent, string? token)
    {
        using var server = Listen(out var url);
        Waiting(consent, token);

        CrashReporter.ReportIfAny(new ApiClient(url));
        Assert.Null(await NextRequest(server, 1000));
    }

    [Fact]
    public void NewReportsAreTheNewestFewAfterTheWatermark()
    {
        var dir = CrashReporter.CrashDir;
        Directory.CreateDirectory(dir);
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var files = Enumerable.Range(0, 5).Select(i => Path.Combine(dir, $"Voicefall-{i}.txt")).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            File.WriteAllText(files[i], "");
            File.SetLastWriteTimeUtc(files[i], t0.AddMinutes(-i));
        }

        Assert.Equal(new[] { files[0], files[1], files[2] }, CrashReporter.NewReports(dir, null));
        Assert.Equal(new[] { files[0], files[1] }, CrashReporter.NewReports(dir, t0.AddMinutes(-2)));
        Assert.Empty(CrashReporter.NewReports(Path.Combine(dir, "missing"), null));
    }

    /// <summary>A report waiting from an earlier run, with the consent answer and token saved.</summary>
    private string Waiting(string consent, string? token)
    {
        File.WriteAllText(Path.Combine(AppFolder, "crash_consent"), consent);
        if (token is not null) File.WriteAllText(Path.Combine(AppFolder, "token"), token + "\n");
        return CrashReporter.Write(new IOException("disk full"), "unhandled")!;
    }

    private static HttpListener Listen(out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return listener;
    }

    private static async Task<(string Head, string Body)?> NextRequest(HttpListener listener, int waitMs)
    {
        var next = listener.GetContextAsync();
        if (await Task.WhenAny(next, Task.Delay(waitMs)) != next) return null;
        var context = await next;
        using var reader = new StreamReader(context.Request.InputStream);
        var head = $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]}";
        var body = reader.ReadToEnd();
        context.Response.StatusCode = 204;
        context.Response.Close();
        return (head, body);
    }
}
