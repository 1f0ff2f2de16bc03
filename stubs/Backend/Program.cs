// Stand-in for the launcher's download server (the backend), which can't be had here.
// Serves the launcher builds in a folder, launcher-<version>.zip, on 127.0.0.1:<port>:
//   GET /manifest              what setup's Net.ParseManifest reads, newest version first
//   GET /launcher-<version>.zip that build, with its Content-Length
// Everything is read from the folder at each request, so a build dropped in is offered next.
// Usage: mono Backend.exe <folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvtaLix.Backend
{
    internal static class Program
    {
        private static readonly Regex BuildName = new Regex(@"^launcher-(\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.+-]+)?)\.zip$", RegexOptions.IgnoreCase);

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("Usage: Backend.exe <folder with launcher-<version>.zip files> <port>");
                return 2;
            }
            var folder = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Serving {folder} at http://127.0.0.1:{port}/manifest");
            while (true)
            {
                var context = listener.GetContext();
                try { Answer(context, folder); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.TrimStart('/');
            Console.WriteLine($"{request.HttpMethod} /{path}");
            var builds = Builds(folder);

            if (path == "manifest")
            {
                var server = request.Url.GetLeftPart(UriPartial.Authority);
                var manifest = new[]
                {
                    new Dictionary<string, object>
                    {
                        ["id"] = "evtalix_launcher",
                        ["executable"] = builds.Count > 0 ? Executable(builds[0].File) : null,
                        ["versions"] = builds.Select(b => new Dictionary<string, object>
                        {
                            ["version"] = b.Version,
                            ["url"] = server + "/" + Path.GetFileName(b.File),
                            ["size"] = new FileInfo(b.File).Length,
                        }).ToArray(),
                    },
                };
                var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                return;
            }

            var build = builds.FirstOrDefault(b => string.Equals(Path.GetFileName(b.File), path, StringComparison.OrdinalIgnoreCase));
            if (build.File == null)
            {
                response.StatusCode = 404;
                return;
            }
            using (var file = File.OpenRead(build.File))
            {
                response.ContentType = "application/zip";
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }
        }

        /// <summary>The builds in the folder, newest first.</summary>
        private static List<(string Version, string File)> Builds(string folder)
        {
            return Directory.GetFiles(folder, "launcher-*.zip")
                .Select(f => (Match: BuildName.Match(Path.GetFileName(f)), File: f))
                .Where(b => b.Match.Success)
                .Select(b => (Version: b.Match.Groups[1].Value, b.File))
                .OrderByDescending(b => new Version(Regex.Match(b.Version, @"^\d+\.\d+\.\d+").Value))
                // A release is newer than its pre-releases.
                .ThenBy(b => b.Version.Contains("-") ? 1 : 0)
                .ToList();
        }

        /// <summary>The .exe at the top of a build, other than Uninstall.exe.</summary>
        private static string Executable(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
                return archive.Entries.Select(e => e.FullName)
                    .FirstOrDefault(n => n.IndexOf('/') < 0 && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                         && !string.Equals(n, "Uninstall.exe", StringComparison.OrdinalIgnoreCase));
        }
    }
}
