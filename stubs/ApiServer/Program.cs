// Stand-in for Voicefall's server, which is not part of this code: just its crash-report
// endpoint, on localhost. POST /crash with the bearer token it was started with saves the
// report's text as its own file in the folder it was given and prints one line.
using System.Net;
using System.Text.Json;

namespace Voicefall;

/// <summary>Usage: ApiServer &lt;port&gt; &lt;token&gt; &lt;folder&gt;</summary>
public static class ApiServer
{
    /// <summary>Serves until the process is stopped.</summary>
    public static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: ApiServer <port> <token> <folder>");
            Environment.Exit(2);
        }
        var (port, token, folder) = (args[0], args[1], Path.GetFullPath(args[2]));
        Directory.CreateDirectory(folder);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://localhost:{port}/, reports go to {folder}");
        var count = 0;
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var response = context.Response;
            if (request.Url!.AbsolutePath != "/crash")
                response.StatusCode = 404;
            else if (request.HttpMethod != "POST")
                response.StatusCode = 405;
            else if (request.Headers["Authorization"] != "Bearer " + token)
                response.StatusCode = 401;
            else
            {
                try
                {
                    using var body = JsonDocument.Parse(request.InputStream);
                    var report = body.RootElement.GetProperty("report").GetString() ?? "";
                    var os = body.RootElement.GetProperty("os").GetString();
                    var path = Path.Combine(folder, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{++count}.txt");
                    File.WriteAllText(path, report);
                    Console.WriteLine($"report {count} from {os}: {path}");
                    response.StatusCode = 204;
                }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    response.StatusCode = 400;
                }
            }
            response.Close();
        }
    }
}
