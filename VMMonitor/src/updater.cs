/*
 * Finds, checks and fetches updates and starts their installer. CheckMirrors asks each origin in
 * turn for a signed envelope; SignedPackage verifies its RSA signature against the embedded public
 * key and validates the payload, and Verify keeps it only when it is newer than the running build.
 * DownloadVerified then stages the installer as a GUID-named .part file, resuming across mirrors,
 * hashes it against the signed SHA-256, renames it to .msi and returns that path for
 * StartInstaller. Transport failures move on to the next origin, while signature, size or hash
 * mismatches and caller cancellation end the operation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VMMonitor {
    /// <summary>
    /// Progress snapshot: Verifying is false while downloading and true while hashing, and Bytes
    /// counts from 0 within that phase.
    /// </summary>
    internal sealed class UpdateTransfer {
        public readonly bool Verifying;
        public readonly long Bytes;
        public UpdateTransfer(bool verifying, long bytes) {
            Verifying = verifying;
            Bytes = bytes;
        }
    }

    internal sealed class UpdatePackage {
        public string Version;
        public Uri Url;
        public byte[] Digest;
        public long Size;
        public int VersionCode;
        /// <summary>
        /// Largest installer size a manifest may declare, 512 MiB.
        /// </summary>
        const long Limit = 512L * 1024 * 1024;
        /// <summary>
        /// One shared client for every check and download; the 60 s timeout is an outer limit on
        /// top of the per-request deadlines below.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(Edition.UpdateHandler()) { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Reads the embedded PEM key as a DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE algorithm,
        /// BIT STRING { SEQUENCE { INTEGER modulus, INTEGER exponent } } }. The algorithm
        /// identifier is read and discarded, and a BIT STRING whose unused-bits byte is not 0 is
        /// refused.
        /// </summary>
        private static RSAParameters PublicKey() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-public.pem"))
            using (var reader = new StreamReader(stream)) {
                var base64 = reader.ReadToEnd().Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
                var source = new MemoryStream(Convert.FromBase64String(base64));
                var sequence = new MemoryStream(Field(source, 0x30));
                Field(sequence, 0x30);
                var bits = new MemoryStream(Field(sequence, 3));
                if (bits.ReadByte() != 0) throw new CryptographicException();
                var key = new MemoryStream(Field(bits, 0x30));
                return new RSAParameters { Modulus = Integer(key), Exponent = Integer(key) };
            }
        }

        /// <summary>
        /// A DER integer carries a leading 0 byte when its top bit is set; it is dropped because
        /// RSAParameters takes the bare magnitude, so a 257-byte value starting 00 C3 becomes 256
        /// bytes.
        /// </summary>
        private static byte[] Integer(Stream s) {
            var value = Field(s, 2);
            return value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;
        }

        /// <summary>
        /// Reads one DER tag-length-value item and returns its contents, throwing when the tag
        /// differs. Lengths below 0x80 sit in one byte; from 0x80 up, the low bits give 1 to 3
        /// following length bytes, so 82 01 0F means 271. A missing length byte reads as -1 and
        /// fails the range check, as does any length past the stream's end.
        /// </summary>
        private static byte[] Field(Stream s, int tag) {
            if (s.ReadByte() != tag) throw new CryptographicException("Некорректный ключ обновлений.");
            int first = s.ReadByte();
            int length = first;
            if (first >= 128) {
                int bytes = first - 128;
                if (bytes < 1 || bytes > 3) throw new CryptographicException();
                length = 0;
                for (int i = 0; i < bytes; i++) {
                    int b = s.ReadByte();
                    if (b < 0) throw new EndOfStreamException();
                    length = (length << 8) | b;
                }
            }
            if (length < 0 || length > s.Length - s.Position) throw new EndOfStreamException();
            var value = new byte[length];
            if (s.Read(value, 0, length) != length) throw new EndOfStreamException();
            return value;
        }

        /// <summary>
        /// Copies the body into memory in 4 KiB reads and throws as soon as the total would pass
        /// the limit, so an oversized reply is never held whole.
        /// </summary>
        private static async Task<byte[]> ReadBounded(HttpContent content, int limit, CancellationToken cancellation) {
            using (var source = await content.ReadAsStreamAsync()) using (var result = new MemoryStream()) {
                var buffer = new byte[4096];
                int count;
                while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0) {
                    if (result.Length + count > limit) throw new InvalidDataException("Манифест превышает лимит.");
                    result.Write(buffer, 0, count);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// The signature is checked over the raw payload bytes before anything is parsed, using
        /// SHA-256 with PKCS#1 v1.5 padding; the payload is then decoded with a UTF-8 decoder that
        /// throws on invalid bytes.
        /// </summary>
        internal static UpdatePackage SignedPackage(string envelope) {
            var outer = Data.Parse(envelope);
            var payload = Convert.FromBase64String(Data.L(outer, "payload", ""));
            var signature = Convert.FromBase64String(Data.L(outer, "signature", ""));
            using (var rsa = RSA.Create()) {
                rsa.ImportParameters(PublicKey());
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Не удалось подтвердить подпись обновления.");
            }
            var values = Data.Parse(new System.Text.UTF8Encoding(false, true).GetString(payload));
            Version version;
            int code;
            long size;
            Uri address;
            // version must parse, versionCode must be a positive int and size must lie in 1
            // through Limit; Edition.PackageUrl must then accept the absolute url for that
            // version.
            if (!System.Version.TryParse(Data.L(values, "version", ""), out version) || !int.TryParse(Data.L(values, "versionCode", ""), out code) || code <= 0 || !long.TryParse(Data.L(values, "size", ""), out size) || size <= 0 || size > Limit) throw new InvalidDataException("Некорректная версия или размер обновления.");
            if (!Uri.TryCreate(Data.L(values, "url", ""), UriKind.Absolute, out address) || !Edition.PackageUrl(address, version)) throw new InvalidDataException("Некорректный адрес установщика.");
            var hash = Data.L(values, "sha256", "");
            if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Некорректная контрольная сумма.");
            // The 64 hex digits become the 32-byte digest, two digits per byte.
            return new UpdatePackage { Version = version.ToString(), VersionCode = code, Url = address, Size = size, Digest = Enumerable.Range(0, 32).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray() };
        }

        internal static UpdatePackage Verify(string envelope) {
            var package = SignedPackage(envelope);
            // Both the version code and the dotted version must be greater than the running
            // build's; a valid package that is not newer yields null.
            return package.VersionCode > Data.VersionCode && new Version(package.Version) > new Version(Data.Version) ? package : null;
        }

        public static Task<UpdatePackage> Check() { return Check(CancellationToken.None); }
        /// <summary>
        /// Each origin gets 10 s here and only 1.5 s in the startup check.
        /// </summary>
        public static Task<UpdatePackage> Check(CancellationToken cancellation) { return CheckMirrors(Http, Edition.UpdateOrigins, cancellation, TimeSpan.FromSeconds(10)); }
        internal static Task<UpdatePackage> CheckAtStartup(CancellationToken cancellation) { return CheckMirrors(Http, Edition.UpdateOrigins, cancellation, TimeSpan.FromMilliseconds(1500)); }
        internal static Task<UpdatePackage> CheckRoutes(HttpClient client, string[] origins) { return CheckMirrors(client, origins, CancellationToken.None, TimeSpan.FromSeconds(10)); }

        /// <summary>
        /// Tries origins in order and returns the first newer package. A 204 or 404 reply or a null
        /// from Verify moves on, and so does a transport error except on the last origin, where it
        /// propagates. Signature and data errors are not transport errors and end the search at
        /// once; with every origin exhausted the result is null.
        /// </summary>
        internal static async Task<UpdatePackage> CheckMirrors(HttpClient client, string[] origins, CancellationToken cancellation, TimeSpan routeTimeout) {
            for (int i = 0; i < origins.Length; i++) {
                try {
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                        cancellation.ThrowIfCancellationRequested();
                        deadline.CancelAfter(routeTimeout);
                        using (var response = await client.GetAsync(origins[i] + "/v1/updates/windows", HttpCompletionOption.ResponseHeadersRead, deadline.Token))
                        using (deadline.Token.Register(response.Dispose)) {
                            if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound) continue;
                            response.EnsureSuccessStatusCode();
                            var package = Verify(System.Text.Encoding.UTF8.GetString(await ReadBounded(response.Content, 32 * 1024, deadline.Token)));
                            if (package != null) return package;
                        }
                    }
                } catch (Exception) when (cancellation.IsCancellationRequested) {
                    // Caller cancellation always surfaces as OperationCanceledException carrying
                    // the caller's token, whatever the underlying failure; a route timeout alone
                    // is treated as a transport error.
                    throw new OperationCanceledException(cancellation);
                } catch (Exception ex) when (!cancellation.IsCancellationRequested && i + 1 < origins.Length && TransportError(ex)) {
                }
            }
            return null;
        }

        private static bool TransportError(Exception ex) {
            return ex is HttpRequestException || ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is WebException;
        }

        internal static void RemoveTemporary(string path) {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static void Report(IProgress<UpdateTransfer> progress, Stopwatch interval, bool verifying, long bytes, long total) {
            // Throttles progress to one report per 80 ms, except that the starting count of 0 and
            // the final count equal to total always get through.
            if (bytes == 0 || bytes == total || interval.ElapsedMilliseconds >= 80) {
                if (progress != null) progress.Report(new UpdateTransfer(verifying, bytes));
                interval.Restart();
            }
        }

        public Task<string> DownloadVerified(IProgress<UpdateTransfer> progress, CancellationToken cancellation) {
            return DownloadFrom(Http, Edition.UpdateOrigins, progress, cancellation);
        }

        /// <summary>
        /// Writes one mirror's response into the staged file, resuming from whatever earlier
        /// mirrors left. Example: with Size 1000 and 400 bytes on disk it sends Range 400-, then
        /// needs Content-Range bytes 400-999/1000 and a Content-Length of 600; a plain 200 reply
        /// restarts the file at 0.
        /// </summary>
        private async Task Receive(HttpClient client, Uri address, string staged, byte[] buffer, IProgress<UpdateTransfer> progress, Stopwatch interval, CancellationToken token) {
            using (var output = new FileStream(staged, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, buffer.Length, true))
            using (var request = new HttpRequestMessage(HttpMethod.Get, address))
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                long received = output.Length;
                // A staged file already as long as Size or longer is truncated and fetched again
                // from the start.
                if (received >= Size) {
                    output.SetLength(0);
                    received = 0;
                }
                if (received > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(received, null);
                // idle works as a stall timer: armed for 15 s and re-armed after every chunk, so
                // only 15 s without data cancels the transfer.
                idle.CancelAfter(TimeSpan.FromSeconds(15));
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                using (idle.Token.Register(response.Dispose)) {
                    response.EnsureSuccessStatusCode();
                    if (response.StatusCode == HttpStatusCode.PartialContent) {
                        var range = response.Content.Headers.ContentRange;
                        if (range == null || range.Unit != "bytes" || range.From != received || range.To != Size - 1 || range.Length != Size) throw new InvalidDataException("Сервер прислал другой диапазон установщика.");
                    } else if (response.StatusCode == HttpStatusCode.OK) {
                        received = 0;
                        output.SetLength(0);
                    } else throw new InvalidDataException("Сервер не передал установщик.");
                    var expected = response.Content.Headers.ContentLength;
                    if (expected != null && expected.Value != Size - received) throw new InvalidDataException("Размер файла на сервере не совпадает с манифестом.");
                    output.Position = received;
                    Report(progress, interval, false, received, Size);
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false)) > 0) {
                            idle.CancelAfter(TimeSpan.FromSeconds(15));
                            received += count;
                            // Bytes beyond Size are refused before they are written.
                            if (received > Size) throw new InvalidDataException("Размер файла превышает указанный в манифесте.");
                            await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                            Report(progress, interval, false, received, Size);
                        }
                        // A body that ends early throws, so the next mirror resumes from the bytes
                        // already written.
                        if (received != Size) throw new EndOfStreamException("Сервер прервал загрузку установщика.");
                    }
                }
            }
        }

        /// <summary>
        /// Stages, verifies and publishes the installer. The finally block always deletes the
        /// staged .part path; after a successful rename that path no longer exists and the delete
        /// finds nothing.
        /// </summary>
        internal async Task<string> DownloadFrom(HttpClient client, string[] origins, IProgress<UpdateTransfer> progress, CancellationToken cancellation) {
            var root = Path.Combine(Data.DirectoryPath, "updates");
            Directory.CreateDirectory(root);
            // Leftover GUID-named .part files from earlier runs are removed first, because each
            // run stages under a fresh GUID.
            foreach (var path in Directory.EnumerateFiles(root, "*.part")) {
                Guid stage;
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out stage)) RemoveTemporary(path);
            }
            var staged = Path.Combine(root, Guid.NewGuid().ToString("N") + ".part");
            var file = Path.ChangeExtension(staged, ".msi");
            var interval = Stopwatch.StartNew();
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // The whole download and hash check share a 15-minute deadline on top of the
                // caller's token.
                deadline.CancelAfter(TimeSpan.FromMinutes(15));
                var token = deadline.Token;
                try {
                    var buffer = new byte[64 * 1024];
                    Report(progress, interval, false, 0, Size);
                    for (int mirror = 0; mirror < origins.Length; mirror++) {
                        token.ThrowIfCancellationRequested();
                        try {
                            // The host comes from the mirror and the path from the signed url, so
                            // every mirror is asked for the same path; only the last mirror's
                            // failure escapes the loop.
                            await Receive(client, new Uri(origins[mirror] + Url.AbsolutePath), staged, buffer, progress, interval, token).ConfigureAwait(false);
                            break;
                        } catch (Exception ex) when (mirror + 1 < origins.Length && !token.IsCancellationRequested && TransportError(ex)) {
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // Hashing rereads the finished file from disk rather than relying on the bytes
                    // as they arrived.
                    Report(progress, interval, true, 0, Size);
                    using (var input = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, true))
                    using (var hash = SHA256.Create()) {
                        long verified = 0;
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) {
                            hash.TransformBlock(buffer, 0, count, buffer, 0);
                            verified += count;
                            Report(progress, interval, true, verified, Size);
                        }
                        hash.TransformFinalBlock(buffer, 0, 0);
                        // Both the byte count and the SHA-256 must match the signed manifest
                        // before the file is renamed to .msi.
                        if (verified != Size || !hash.Hash.SequenceEqual(Digest)) throw new CryptographicException("Контрольная сумма установщика не совпала.");
                    }
                    token.ThrowIfCancellationRequested();
                    File.Move(staged, file);
                    return file;
                } catch (Exception) when (token.IsCancellationRequested) {
                    // Any failure after the deadline or the caller has cancelled is reported as
                    // cancellation.
                    throw new OperationCanceledException(token);
                } finally {
                    RemoveTemporary(staged);
                }
            }
        }

        internal static void StartInstaller(string file) {
            // The path is quoted so spaces survive; /passive shows progress without prompts, and
            // /norestart with REBOOT=ReallySuppress keeps Windows Installer from restarting the
            // machine.
            var arguments = "/i \"" + file + "\" /passive /norestart REBOOT=ReallySuppress VMRESTART=1";
            var information = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments);
            information.UseShellExecute = false;
            // Only a failed launch is reported; the method returns without waiting for the
            // installer to finish.
            using (var process = Process.Start(information)) if (process == null) throw new IOException("Не удалось запустить Windows Installer.");
        }
    }
}
