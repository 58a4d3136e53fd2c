/*
 * Downloads a pinned payload over HTTPS into a directory, reusing a file already there only if it
 * matches the pin. The URL passes the host allowlist before the first request and again on every
 * redirect hop, and redirects are followed by hand. The body streams into a temporary file within
 * MaxBytes and any Content-Length. It is then hashed with PackageTools.VerifySha256 and moved into
 * place. Progress runs from 0 to 99 while bytes arrive, and 100 is reported only after the move.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class PayloadDownloader
    {
        internal static void ValidateUri(Uri uri)
        {
            // A null URI, any scheme other than https, any port other than 443, any user info or a
            // host outside the three names (compared case-insensitively) all throw.
            if (uri == null || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo.Length != 0 || (!uri.Host.Equals("opencode.ai", StringComparison.OrdinalIgnoreCase) && !uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase) && !uri.Host.Equals("release-assets.githubusercontent.com", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Untrusted payload URL.");
        }

        public static async Task<string> DownloadAsync(Payload p, string directory, IProgress<int> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // MaxBytes must lie between 1 byte and 2 GiB inclusive.
            if (p == null || !PackageTools.ValidHash(p.Sha256) || p.MaxBytes <= 0 || p.MaxBytes > 2147483648L) throw new InvalidDataException("Invalid pinned payload.");
            SafeFiles.Name(p.FileName);
            var url = new Uri(p.Url, UriKind.Absolute);
            ValidateUri(url); SafeFiles.Prepare(directory);
            var target = Path.Combine(directory, p.FileName);
            if (File.Exists(target))
            {
                SafeFiles.NoLinks(target);
                // A file that is too large or has the wrong hash throws instead of being
                // downloaded again.
                if (new FileInfo(target).Length <= p.MaxBytes && PackageTools.VerifySha256(target, p.Sha256)) { token.ThrowIfCancellationRequested(); return target; }
                throw new InvalidDataException("Existing payload does not match pin.");
            }
            var temporary = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".partial");
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None })
            using (var client = new HttpClient(handler))
            {
                // HttpClient's own timeout is disabled, so the 15-minute linked cancellation
                // bounds the whole attempt, including every redirect and the body.
                cancel.CancelAfter(TimeSpan.FromMinutes(15)); client.Timeout = Timeout.InfiniteTimeSpan;
                try
                {
                    for (int redirects = 0; ; redirects++)
                    {
                    cancel.Token.ThrowIfCancellationRequested(); ValidateUri(url);
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                    {
                        var code = (int)response.StatusCode;
                        // A relative Location is resolved against the current URL. The check runs
                        // before following, so at most five redirects are followed and the sixth
                        // throws.
                        if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308) { if (redirects >= 5 || response.Headers.Location == null) throw new InvalidDataException("Redirect limit exceeded."); url = new Uri(url, response.Headers.Location); continue; }
                        // A missing Content-Length is allowed, because the read loop still
                        // enforces MaxBytes.
                        response.EnsureSuccessStatusCode(); long? length = response.Content.Headers.ContentLength; if (length.HasValue && (length.Value < 0 || length.Value > p.MaxBytes)) throw new InvalidDataException("Payload too large.");
                        // Disposing the response on cancellation unblocks a read that ignores the
                        // token.
                        using (var registration = cancel.Token.Register(() => response.Dispose()))
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buffer = new byte[81920]; long total = 0; int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) != 0)
                            { total += count; if (total > p.MaxBytes) throw new InvalidDataException("Payload too large."); await output.WriteAsync(buffer, 0, count, cancel.Token).ConfigureAwait(false); if (progress != null && length.HasValue && length.Value > 0) progress.Report((int)(total * 99 / length.Value)); }
                            if (length.HasValue && total != length.Value) throw new InvalidDataException("Incomplete payload."); output.Flush(true);
                        }
                        // The hash is computed from the flushed, closed file on disk, and the move
                        // happens only after it matches.
                        cancel.Token.ThrowIfCancellationRequested(); if (!PackageTools.VerifySha256(temporary, p.Sha256)) throw new InvalidDataException("Payload verification failed."); cancel.Token.ThrowIfCancellationRequested(); SafeFiles.NoLinks(directory); File.Move(temporary, target); if (progress != null) progress.Report(100); return target;
                    }
                    }
                }
                finally { SafeFiles.Delete(temporary); }
            }
        }
    }
}
