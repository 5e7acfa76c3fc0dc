// STAND-IN: a small local replacement for the releases server that the client's update check
// (GoldBox.Client.Updates.UpdateService) talks to. It is not the real service: it serves the releases
// found in a folder on this machine, on a loopback address only.
//
// Folder layout: one sub-folder per release, named by its version ("1.2.3"), holding the release's
// downloads and an optional notes.md. It answers:
//   GET /releases/latest          {"tag_name":"v1.2.3","body":"<notes.md>","assets":[{"name","browser_download_url"}]}
//   GET /download/<version>/<file> the file's bytes
// Usage: goldbox-releases-stub FOLDER [PORT]   (then set GOLDBOX_RELEASES_URL=http://127.0.0.1:PORT)
using System.Net;
using System.Text.Json;

namespace GoldBox.Stubs;

/// <summary>Serves a folder of releases on 127.0.0.1 until disposed.</summary>
public sealed class ReleasesServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _folder;

    /// <summary>The address to give the update service.</summary>
    public string Url { get; }

    /// <summary>How many requests were answered; a build of one's own must leave it at 0.</summary>
    public int Requests;

    public ReleasesServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref Requests);
            try { Answer(context); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath;
        var response = context.Response;
        if (path == "/releases/latest")
        {
            var latest = Directory.GetDirectories(_folder)
                .Select(d => (Dir: d, Ok: Version.TryParse(Path.GetFileName(d), out var v), Version: v))
                .Where(r => r.Ok).OrderByDescending(r => r.Version).FirstOrDefault();
            if (latest.Dir == null) { response.StatusCode = 404; return; }
            string version = Path.GetFileName(latest.Dir);
            string notesFile = Path.Combine(latest.Dir, "notes.md");
            var body = new
            {
                tag_name = "v" + version,
                body = File.Exists(notesFile) ? File.ReadAllText(notesFile) : "",
                assets = Directory.GetFiles(latest.Dir).Where(f => Path.GetFileName(f) != "notes.md").Order()
                    .Select(f => new { name = Path.GetFileName(f), browser_download_url = $"{Url}/download/{version}/{Path.GetFileName(f)}" }),
            };
            Write(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(body));
            return;
        }
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts is ["download", var release, var name] && !release.Contains("..") && !name.Contains(".."))
        {
            string file = Path.Combine(_folder, release, name);
            if (File.Exists(file)) { Write(response, "application/octet-stream", File.ReadAllBytes(file)); return; }
        }
        response.StatusCode = 404;
    }

    static void Write(HttpListenerResponse response, string type, byte[] bytes)
    {
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: goldbox-releases-stub FOLDER [PORT]"); Environment.Exit(2); }
        using var server = new ReleasesServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"serving {args[0]} at {server.Url} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
