/*
 * Reads a release manifest from a configured backend and streams the launcher binary it names,
 * running every URL through one host-and-scheme check. ParseBackend validates the backend address,
 * FetchLatestAsync builds the manifest URL from it, and ParseManifest turns the JSON into a
 * LauncherRelease whose download URL DownloadAsync then fetches to a file with progress callbacks.
 * Both fetches go through SendAsync on the one shared HttpClient, which follows redirects itself
 * and checks each hop. Both also link a timer to the caller's token. A timer firing becomes a
 * SetupException, while the caller's own cancellation comes back out as
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EvtaLix.Setup
{
    static class Net
    {
        // Anything over this is not a manifest. Keeps a hostile or broken backend from
        // exhausting memory before we have even looked at the JSON.
        const int MaxManifestBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Anchored at both ends: three dot-separated number groups, then at most one tail starting
        /// with "-" or "+". For example "1.4.0" and "1.4.0-beta.2" match, while "1.4" and "v1.4.0"
        /// do not.
        /// </summary>
        static readonly Regex SemVer = new Regex(
            @"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.+-]+)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Built once, when the class is first used, and shared by every request, so they all get
        /// the same redirect, decompression, cookie and timeout settings.
        /// </summary>
        static readonly HttpClient Http = CreateClient();

        // ---- TLS + proxy ----

        public static void ConfigureNetworking()
        {
            // SystemDefault defers to the OS and is left alone. Otherwise TLS 1.2 is added,
            // and TLS 1.3 on Windows 11 builds.
            try
            {
                // Flags are OR-ed in, so protocols that were already enabled stay enabled;
                // assigning would have dropped them.
                if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    if (Environment.OSVersion.Version.Build >= 22000)
                    {
                        // If the runtime rejects TLS 1.3, the exception is swallowed and the TLS
                        // 1.2 flag set just above still stands.
                        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; }
                        catch (NotSupportedException) { }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Could not adjust TLS settings: " + ex.Message); }

            try
            {
                // Hands the system proxy the current user's credentials so that an authenticating
                // proxy can pass requests. Any failure is ignored and the proxy stays as it was.
                if (WebRequest.DefaultWebProxy != null)
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            catch { }
        }

        static HttpClient CreateClient()
        {
            // We follow redirects ourselves, one hop at a time, so every hop can be checked.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,   // binaries must be byte-exact
                UseCookies = false,
            };
            // The infinite timeout is made up for elsewhere: FetchLatestAsync links a 20-second
            // token and DownloadAsync links a stall watchdog.
            var client = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan,   // downloads are watched, not cut off
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LansaLin/" + BuildInfo.Version);
            return client;
        }

        // ---- trust ----

        public static bool IsLoopback(string host)
        {
            // Uri.Host keeps the brackets around IPv6 literals, so "[::1]" must become "::1" here.
            // Only these three exact spellings count as loopback.
            var h = host.Trim('[', ']').ToLowerInvariant();
            return h == "localhost" || h == "127.0.0.1" || h == "::1";
        }

        // The backend address up to its path, without a trailing slash.
        public static string BaseOf(Uri backend)
        {
            return backend.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        public static Uri ParseBackend(string raw)
        {
            // A null value is treated as empty and ends in the "no backend" error below.
            var s = (raw ?? "").Trim().TrimEnd('/');
            if (s.Length == 0)
                throw new SetupException(
                    "This copy of setup doesn't know where to download the launcher from.",
                    "No backend URL was baked in at build time. Rebuild with build.ps1 (or pass /backend=<url>).");

            Uri u;
            // Only absolute http or https addresses pass; relative strings and any other scheme
            // are refused.
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
                throw new SetupException(
                    "This copy of setup has an invalid download server address.",
                    "Backend URL: " + s);

            // Plain http is allowed only for a loopback host, such as a backend running on the
            // same machine.
            if (u.Scheme == Uri.UriSchemeHttp && !IsLoopback(u.Host))
                throw new SetupException(
                    "This copy of setup uses an insecure download server address.",
                    "Refusing non-https backend: " + s);

            return u;
        }

        // Where the payload is read from.
        const string TrustedBucket = "storage.googleapis.com";

        // The one predicate both the manifest endpoint and every redirect go through.
        public static void AssertTrustedDownload(Uri url, Uri backend)
        {
            // A loopback backend is the only thing that lets http and loopback download hosts
            // through; a remote backend never does.
            var loopback = IsLoopback(backend.Host);
            var host = url.Host.ToLowerInvariant();

            if (url.Scheme != Uri.UriSchemeHttps &&
                !(loopback && url.Scheme == Uri.UriSchemeHttp && IsLoopback(host)))
                throw new SetupException(
                    "The download link isn't secure, so setup refused to use it.",
                    "Refused non-https download URL: " + url);

            // The host is compared lowercased and ordinally. The ".run.app" test needs the leading
            // dot, so "run.app" itself and "xrun.app" both fail.
            if (!(host == TrustedBucket ||
                  host.EndsWith(".run.app", StringComparison.Ordinal) ||
                  host == backend.Host.ToLowerInvariant() ||
                  (loopback && IsLoopback(host))))
                throw new SetupException(
                    "The download is hosted on a server setup doesn't trust, so it refused to use it.",
                    "Untrusted download host: " + host);
        }

        // ---- manifest ----

        public static async Task<LauncherRelease> FetchLatestAsync(Uri backend, CancellationToken ct)
        {
            var url = new Uri(BaseOf(backend) + "/manifest");
            Log.Info("GET " + url);

            // The whole request, body included, is bounded by 20 seconds; the body is also
            // bounded by byte count.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked token is cancelled either by the caller or by this 20-second timer;
                // the catch below tells the two apart.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                string body;
                try
                {
                    // SendAsync returns as soon as headers arrive. Registering Dispose on the
                    // token means a deadline aborts a body read that is still pending, instead of
                    // leaving it waiting.
                    using (HttpResponseMessage resp = await SendAsync(url, u => AssertTrustedDownload(u, backend), timeout.Token).ConfigureAwait(false))
                    using (timeout.Token.Register(() => resp.Dispose()))
                    {
                        // Reached for any non-2xx final response, including a 3xx that had no
                        // Location header, because SendAsync returns those as they are.
                        if (!resp.IsSuccessStatusCode)
                            throw new SetupException(
                                "The download server isn't available right now. Please try again in a few minutes.",
                                string.Format("GET {0} returned HTTP {1} {2}.", url, (int)resp.StatusCode, resp.ReasonPhrase));

                        // A Content-Length we never reach, or a body that never ends, would
                        // otherwise sit forever — so the body is bounded, and the wait for it
                        // is tied to the timeout above.
                        body = await ReadManifestBodyAsync(resp, timeout.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!(ex is SetupException) && timeout.IsCancellationRequested)
                {
                    // The filter lets SetupException pass through untouched. What is left comes
                    // from cancellation, so the caller's own cancel is rethrown as a plain
                    // cancellation rather than reported as a timeout.
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException(ct);
                    throw new SetupException(
                        "The download server didn't respond in time. Check your internet connection and try again.",
                        string.Format("GET {0} timed out after 20 seconds.", url), ex);
                }
                catch (HttpRequestException ex) { throw new SetupException("Couldn't reach the download server. Check your internet connection and try again.", Flatten(ex), ex); }
                catch (IOException ex) { throw new SetupException("Couldn't reach the download server. Check your internet connection and try again.", ex.Message, ex); }

                // A read that finishes just as the caller cancels would otherwise go on to parse
                // the manifest.
                ct.ThrowIfCancellationRequested();
                return ParseManifest(body, backend);
            }
        }

        // Reads the body under the timeout: on the deadline the response is disposed, which
        // faults the read, and the caller turns that into a timeout — so a manifest that trickles
        // one byte, or a Content-Length nobody is sending, cannot leave setup stuck.
        static async Task<string> ReadManifestBodyAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            // A declared length over the limit is refused before any byte is read. A missing
            // Content-Length compares false and leaves the limit to the loop below.
            if (resp.Content.Headers.ContentLength > MaxManifestBytes)
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    string.Format("The manifest is {0} bytes, over the {1} byte limit.", resp.Content.Headers.ContentLength, MaxManifestBytes));

            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var body = new MemoryStream())
            {
                var buffer = new byte[16384];
                int n;
                while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    body.Write(buffer, 0, n);
                    // The running count covers bodies with no or false Content-Length. It stops at
                    // the first chunk that takes the total past the limit, so at most one buffer's
                    // worth over the limit is held.
                    if (body.Length > MaxManifestBytes)
                        throw new SetupException(
                            "The download server sent an unexpected answer. Please try again later.",
                            string.Format("The manifest is over the {0} byte limit.", MaxManifestBytes));
                }
                // The stream is rewound before reading. Byte-order detection is on, so a BOM picks
                // the decoding; otherwise UTF-8 is used.
                body.Position = 0;
                using (var reader = new StreamReader(body, Encoding.UTF8, true))
                    return reader.ReadToEnd();
            }
        }

        public static LauncherRelease ParseManifest(string json, Uri backend)
        {
            object root;
            try
            {
                // The length limit is lifted so that size is bounded only by the byte cap on the
                // response, not by the serializer's own default.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
                root = ser.DeserializeObject(json);
            }
            catch (Exception ex)
            {
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    "The manifest isn't valid JSON: " + ex.Message, ex);
            }

            // The serializer returns object[] for a JSON array and Dictionary<string, object> for
            // an object, so a top-level object or scalar fails here.
            var manifest = root as object[];
            if (manifest == null)
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    "The manifest isn't a JSON array.");

            // Elements that are not objects are skipped. The id match is exact and case-sensitive,
            // and if several entries share the id, the first one wins.
            var entry = manifest.OfType<Dictionary<string, object>>()
                .FirstOrDefault(d => Str(d, "id") == "evtalix_launcher");
            if (entry == null)
                throw new SetupException(
                    "EvtaLix Launcher isn't available for download right now. Please try again later.",
                    "The manifest has no 'evtalix_launcher' entry.");

            var versions = Get(entry, "versions") as object[];
            // Only the first element of "versions" is read, with no ordering check, so whatever
            // comes first is what gets installed.
            var version = versions == null ? null : versions.FirstOrDefault() as Dictionary<string, object>;
            // Str yields null for non-string values, so a version written as a JSON number counts
            // as missing.
            var semver = version == null ? null : Str(version, "version");
            var urlStr = version == null ? null : Str(version, "url");
            if (version == null || string.IsNullOrWhiteSpace(semver) || string.IsNullOrWhiteSpace(urlStr))
                throw new SetupException(
                    "EvtaLix Launcher isn't available for download right now. Please try again later.",
                    "The launcher entry has no version with a download URL.");

            if (!SemVer.IsMatch(semver))
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    "The launcher version isn't valid semver: " + semver);

            // Read from the manifest, but it must be a bare single-component .exe name:
            // a backslash or ".." would escape the install folder.
            var exeName = Str(entry, "executable") ?? "evtalix-launcher.exe";
            // A missing or non-string "executable" falls back to the default name. Path separators
            // and ':' are in the invalid-character set, so "sub\x.exe" fails, and the ".." test
            // rejects names such as "a..exe" as well.
            if (exeName.Length == 0 || exeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                exeName.Contains("..") || !exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    "The launcher's executable name isn't a plain .exe file name: " + exeName);

            Uri downloadUrl;
            if (!Uri.TryCreate(urlStr, UriKind.Absolute, out downloadUrl))
                throw new SetupException(
                    "The download server sent an unexpected answer. Please try again later.",
                    "The launcher download URL isn't valid: " + urlStr);
            // The manifest's URL gets the same check that every redirect hop gets later.
            AssertTrustedDownload(downloadUrl, backend);

            long? size = null;
            object sizeRaw;
            // JavaScriptSerializer gives numbers as int, long or decimal, and Convert rounds a
            // fractional value. A numeric string is converted too, while anything unconvertible
            // leaves the size unknown.
            if (version.TryGetValue("size", out sizeRaw) && sizeRaw != null)
            {
                try { size = Convert.ToInt64(sizeRaw, CultureInfo.InvariantCulture); }
                catch { /* malformed → treat as unknown */ }
                // A null size compares false here and stays null; zero or a negative size becomes
                // unknown.
                if (size <= 0) size = null;
            }

            return new LauncherRelease(semver, downloadUrl, exeName, size);
        }

        /// <summary>
        /// Returns null both for a missing key and for an explicit JSON null.
        /// </summary>
        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }
        static string Str(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as string;
        }

        // ---- download ----

        // Streaming, with a 64 KB buffer, progress, a redirect-following getter, and no
        // wall-clock on the download itself — only a watchdog on data that has stopped arriving.
        public static async Task DownloadAsync(Uri url, Uri backend, string destFile, long? expectedSize,
            Action<long, long?> onProgress, CancellationToken ct)
        {
            var stallLimit = TimeSpan.FromSeconds(30);
            using (var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The first span covers the wait for headers, including every redirect hop. After
                // that the timer is re-armed after each chunk.
                watchdog.CancelAfter(stallLimit);
                long done = 0;
                try
                {
                    using (HttpResponseMessage resp = await SendAsync(url, u => AssertTrustedDownload(u, backend), watchdog.Token).ConfigureAwait(false))
                    using (watchdog.Token.Register(() => resp.Dispose()))
                    {
                        if (!resp.IsSuccessStatusCode)
                            throw new SetupException(
                                "The download failed. Please try again.",
                                string.Format("GET {0} returned HTTP {1} {2}.", url, (int)resp.StatusCode, resp.ReasonPhrase));

                        // Content-Length may be absent, for example with chunked transfer. In that
                        // case the manifest's size is shown as the total instead, which can itself
                        // be null.
                        long? total = resp.Content.Headers.ContentLength;
                        var shown = total ?? expectedSize;
                        onProgress(0, shown);

                        // FileMode.Create truncates any existing file at destFile, and
                        // FileShare.None keeps other openers out while writing.
                        using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                        {
                            var buffer = new byte[64 * 1024];
                            int n;
                            while ((n = await src.ReadAsync(buffer, 0, buffer.Length, watchdog.Token).ConfigureAwait(false)) > 0)
                            {
                                // The write is cancelled only by the caller's token, while the
                                // watchdog's timer keeps running during the write.
                                await dst.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                                done += n;
                                // Re-arming restarts the 30-second countdown, so a chunk every 20
                                // seconds never trips it, while one gap of 31 seconds does.
                                watchdog.CancelAfter(stallLimit);   // data flowed — it's not stalled
                                onProgress(done, shown);
                            }
                        }

                        // The server declared a length the stream did not reach; without a
                        // declared length this check is skipped.
                        if (total != null && done != total.Value)
                            throw new SetupException(
                                "The download was interrupted. Please try again.",
                                string.Format("Received {0} of {1} bytes.", done, total.Value));
                        // An empty response with no Content-Length would otherwise pass as a
                        // finished download.
                        if (done == 0)
                            throw new SetupException(
                                "The download was empty. Please try again.",
                                "Received 0 bytes from " + url);
                    }
                }
                catch (Exception ex) when (!(ex is SetupException) && watchdog.IsCancellationRequested)
                {
                    // As in FetchLatestAsync, the caller's cancel comes back out as a
                    // cancellation, and anything else is reported as a stall, along with the byte
                    // count reached.
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException(ct);
                    throw new SetupException(
                        "The download stopped responding. Check your internet connection and try again.",
                        string.Format("No data for {0:0} seconds after {1} bytes.", stallLimit.TotalSeconds, done), ex);
                }
                catch (HttpRequestException ex) { throw new SetupException("The download failed. Check your internet connection and try again.", Flatten(ex), ex); }
                catch (IOException ex) { throw new SetupException("The download was interrupted. Please try again.", ex.Message, ex); }
            }
        }

        // The handler's own redirects are off, and .NET Framework's handler has no redirect
        // trust hook — so we walk the hops ourselves and check each one.
        static async Task<HttpResponseMessage> SendAsync(Uri url, Action<Uri> checkHop, CancellationToken ct)
        {
            // Up to six requests: the first plus five redirects. A redirect on the sixth response
            // ends the loop and lands at the throw below.
            for (var hop = 0; hop < 6; hop++)
            {
                // ResponseHeadersRead returns before the body is buffered, so callers stream it
                // and own the returned response.
                HttpResponseMessage r = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url),
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                int code = (int)r.StatusCode;
                // Only these codes are followed, and only when there is a Location header; 300,
                // 304 and others are returned to the caller. Every hop is a fresh GET.
                if ((code == 301 || code == 302 || code == 303 || code == 307 || code == 308) && r.Headers.Location != null)
                {
                    var next = r.Headers.Location.IsAbsoluteUri ? r.Headers.Location : new Uri(url, r.Headers.Location);
                    // The response is disposed before the check, so a hop refused by checkHop does
                    // not leave it open.
                    r.Dispose();
                    checkHop(next);
                    // GetLeftPart drops the query and fragment from what is logged.
                    Log.Info("Redirected to " + next.GetLeftPart(UriPartial.Path));
                    url = next;
                    continue;
                }
                return r;
            }
            throw new SetupException("The download server redirected too many times.", "More than 5 redirects for " + url);
        }

        // HttpRequestException alone hides the root cause ("TLS failure", "connection
        // refused"); the inner SocketException/WebException carry it.
        public static string Flatten(Exception ex)
        {
            // Messages already seen are skipped. For example an outer HttpRequestException and an
            // inner WebException come out as two messages joined by an arrow.
            var parts = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
                if (!parts.Contains(e.Message)) parts.Add(e.Message);
            return string.Join(" → ", parts);
        }
    }
}
