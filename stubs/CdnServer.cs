// Stand-in for the update CDN: a small static file server over a folder, on 127.0.0.1 (404 for a missing
// file). Its content is in stubs/cdn/.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs
{
    public sealed class CdnServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public CdnServer(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>A port that nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                } catch (Exception) {
                    return;
                }
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                using (var response = context.Response) {
                    if (path.StartsWith(folder, StringComparison.Ordinal) && File.Exists(path)) {
                        var data = File.ReadAllBytes(path);
                        response.ContentLength64 = data.Length;
                        response.OutputStream.Write(data, 0, data.Length);
                    } else {
                        response.StatusCode = 404;
                    }
                }
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
