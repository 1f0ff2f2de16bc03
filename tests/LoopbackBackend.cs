/*
 * Serves one offered build over HTTP on a free loopback port, for a single test. A request for
 * /manifest gets JSON naming the current version and a download URL, and any other path gets the
 * zip bytes. Offer can be called again to replace the build, and the next request sees the new
 * one. Serve runs as a background task until Dispose closes the listener.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EvtaLix.Setup.Tests
{
    /// <summary>The backend on 127.0.0.1 for one test: GET /manifest names the build it offers, which it serves as a zip.</summary>
    internal sealed class LoopbackBackend : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private string version = "";
        private byte[] zip = new byte[0];

        public LoopbackBackend()
        {
            // Binding port 0 lets the OS pick a free port. The probe is then stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            Task.Run(Serve);
        }

        public Uri Address { get; }

        /// <summary>Offers a build holding these files (name, content), the executable evtalix-launcher.exe.</summary>
        public void Offer(string version, params string[] namesAndContents)
        {
            var buffer = new MemoryStream();
            // leaveOpen is true so the buffer stays readable after the archive is disposed.
            // Disposing the archive writes the zip's central directory, so ToArray has to come
            // after the using block.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndContents.Length; i += 2)
                    using (var writer = new StreamWriter(archive.CreateEntry(namesAndContents[i]).Open()))
                        writer.Write(namesAndContents[i + 1]);
            this.version = version;
            zip = buffer.ToArray();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws, and returning ends the
                // loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = context.Request.Url.AbsolutePath == "/manifest"
                    ? Encoding.UTF8.GetBytes("[{\"id\":\"evtalix_launcher\",\"executable\":\"evtalix-launcher.exe\",\"versions\":[{\"version\":\"" + version
                                             + "\",\"url\":\"" + Address + "launcher.zip\",\"size\":" + zip.Length + "}]}]")
                    : zip;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
