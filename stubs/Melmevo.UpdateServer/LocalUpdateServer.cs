/*
 * Replacement written for this project: the update server cannot be had. It serves the files of one
 * folder (a catalogue and its packages) over HTTP on 127.0.0.1 only, on a free port, for the example
 * and the tests. GET of /<path> returns the file under the folder, 404 when there is none.
 */
using System.Net;
using System.Net.Sockets;

namespace Melmevo.UpdateServer;

/// <summary>A local HTTP file server for update catalogues and packages.</summary>
public sealed class LocalUpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    private LocalUpdateServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Where the folder is served, ending in '/'.</summary>
    public Uri BaseUri { get; }

    /// <summary>Starts serving <paramref name="folder"/> on a free port of 127.0.0.1.</summary>
    public static LocalUpdateServer Start(string folder) => new(folder, FreePort());

    /// <summary>A port that nothing listens on at the moment (also what the tests use for "unreachable").</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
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

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(_root, relative));
        // Only files inside the served folder are answered.
        if (context.Request.HttpMethod != "GET" || !path.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }

        var bytes = File.ReadAllBytes(path);
        response.ContentType = path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "application/xml" : "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
