// Stand-in for the vendor's update server, which can't be had: serves the files of one folder
// over HTTP on 127.0.0.1, so the launcher's ZENTALIX_UPDATE_URL can point at this machine.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace UpdateServerStub;

/// <summary>Stand-in for the update server: serves a folder's files at http://127.0.0.1:port/.</summary>
internal sealed class UpdateServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string root;

    public UpdateServer(string root, int port)
    {
        this.root = Path.GetFullPath(root);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed
            string path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path))
            {
                byte[] body = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
