// Stand-in for the vendor's update host (https://updates.example/updates/quatevel/latest.json), which can't be had here.
// Serves, from this machine, the manifest in the form AppUpdateService.CheckForUpdatesAsync reads (latest.json)
// and a small package whose first bytes are an .exe header, so "Güncellemeyi Kur" has something to download.
// Run: dotnet run --project stubs/UpdateServer -- 5080   then start the program with
//      QUATEVEL_UPDATE_MANIFEST_URL=http://127.0.0.1:5080/updates/quatevel/latest.json
using System.Net;
using System.Text;
using System.Text.Json;

namespace QuateVel.Stubs.UpdateServer;

public sealed class UpdateStubServer : IDisposable
{
    public const string ManifestPath = "/updates/quatevel/latest.json";
    public const string PackagePath = "/updates/quatevel/QuateVel-Setup-99.0.0.exe";

    private readonly HttpListener _listener = new();

    public UpdateStubServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseAddress { get; }

    public string ManifestUrl => BaseAddress + ManifestPath;

    public string Version { get; set; } = "99.0.0";

    public static void Main(string[] args)
    {
        using var server = new UpdateStubServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
        Console.WriteLine("Manifest: " + server.ManifestUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var path = context.Request.Url?.AbsolutePath;
            byte[] body;
            if (path == ManifestPath)
            {
                context.Response.ContentType = "application/json";
                body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                {
                    ["app"] = "QuateVel",
                    ["version"] = Version,
                    ["min_supported_version"] = "1.0.0",
                    ["release_page"] = BaseAddress + PackagePath,
                    ["published_at"] = "2026-01-15T09:30:00Z",
                    ["notes"] = new[] { "Kullanıcı yönetimi iyileştirildi.", "Lisans ekranı güncellendi." }
                });
            }
            else if (path == PackagePath)
            {
                context.Response.ContentType = "application/octet-stream";
                body = Encoding.ASCII.GetBytes("MZ QuateVel stand-in setup package");
            }
            else
            {
                context.Response.StatusCode = 404;
                body = [];
            }

            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
