/*
 * Fetches a release manifest and byte ranges of pack files, either from a local directory or from
 * an HTTP(S) host. The constructor picks the source once, by whether the location parses as an
 * absolute http/https URI. Remote calls share one HttpClient that neither follows redirects nor
 * decompresses, and every remote body is read through ReadBounded, which caps the size, gives each
 * read an idle timeout and can pace bytes through Throttle. Each operation starts its own overall
 * timer and lifts it once response headers arrive, so after that only the idle timeout and the
 * caller's token stop a slow body. Range wraps RangeOnce so internal timeouts surface as
 * IOException.
 */
using System.Net;

namespace VelviRex.Patching;

public sealed class ReleaseSource : IDisposable {
    /// <summary>
    /// Static, so it is shared by every instance; ReadBounded gives each single ReadAsync call its
    /// own window of this length, and a read that waits longer cancels the operation.
    /// </summary>
    static internal TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Called after each chunk of a remote pack range with that chunk's byte count; manifest and
    /// local reads never call it.
    /// </summary>
    internal Func<int, CancellationToken, Task>? Throttle;
    readonly string? local;
    readonly Uri? remote;
    public bool IsRemote => this.remote is not null;
    /// <summary>
    /// With redirects disabled, a 3xx response reaches the status checks and is rejected, and
    /// without decompression the byte counts match what the host sent.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(5) };
    public ReleaseSource(string manifestLocation) {
        // Only absolute http or https URIs count as remote; any other string is handled as a local
        // path.
        if (Uri.TryCreate(manifestLocation, UriKind.Absolute, out var remote) && remote.Scheme is "http" or "https") {
        Format.Require(remote.Scheme == Uri.UriSchemeHttps || remote.IsLoopback, "Plain HTTP is only allowed for loopback test hosts");
        Format.Require(string.IsNullOrEmpty(remote.UserInfo) && string.IsNullOrEmpty(remote.Fragment) &&
                       string.IsNullOrEmpty(remote.Query), "Invalid immutable manifest URL");
        // Returning here leaves local null, so exactly one of local and remote is set.
        this.remote = remote; return;
        }
        local = Path.GetFullPath(manifestLocation);
        Paths.NoLinks(local);
    }
    public async Task<byte[]> Manifest(CancellationToken token) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 30 second limit covers a whole local read but, for a remote manifest, only the wait
        // for headers.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        token = timeout.Token;
        if (local is not null) {
            // The size is checked before reading so an oversized file is never loaded whole.
            Format.Require(new FileInfo(local).Length <= Format.MaxManifestBytes, "Manifest too large");
            return await File.ReadAllBytesAsync(local, token);
        }

        using var response = await http.GetAsync(remote, HttpCompletionOption.ResponseHeadersRead, token);
        // From here the body is bounded only by the idle timeout per read and the caller's token.
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("Manifest HTTP status: " + (int)response.StatusCode, null, response.StatusCode);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        // No exact length is passed, so any manifest up to the cap is accepted.
        return await ReadBounded(input, Format.MaxManifestBytes, null, token);
    }
    /// <summary>Download a byte range of a pack with a bounded per-operation timeout; a timeout or stall surfaces as an IOException.</summary>
    public async Task<byte[]> Range(string pack, long offset, int count, long total, CancellationToken cancel) {
        // User cancellation propagates unchanged; only an internal timeout or
        // stall is reported as an IOException.
        try { return await RangeOnce(pack, offset, count, total, cancel); }
        catch (OperationCanceledException ex) when (!cancel.IsCancellationRequested) {
            throw new IOException("Pack download timed out or stalled: " + pack, ex);
        }
    }
    async Task<byte[]> RangeOnce(string pack, long offset, int count, long total, CancellationToken token) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        token = timeout.Token;
        Paths.ValidateRelative(pack);
        // Written as offset <= total - count so that offset + count cannot overflow; for example
        // offset 100, count 50 passes with total 150 and fails with total 149.
        Format.Require(offset >= 0 && count > 0 && offset <= total - count, "Invalid requested range");
        if (local is not null) {
            // Local packs are resolved relative to the manifest's directory.
            var path = Paths.Under(Path.GetDirectoryName(local)!, pack);
            // The file length must equal the expected pack size before seeking and reading count
            // bytes.
            using var input=File.OpenRead(path);Format.Require(input.Length==total,"Local pack size mismatch");input.Position=offset;var localBytes=new byte[count];
            await input.ReadExactlyAsync(localBytes, token);return localBytes;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(remote!, pack));
        // The header end is inclusive: offset 100 with count 50 asks for bytes 100-149.
        request.Headers.Range = new(offset, checked(offset + count - 1));
        // Request identity encoding so the received bytes are exactly the
        // stored range.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The header is received; a range must not be scored as a stall while
        // a large pack legitimately takes longer than one receive window.
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);
        Format.Require(response.StatusCode == HttpStatusCode.PartialContent, "Pack host must honor HTTP Range (206), got " + (int)response.StatusCode);
        // Absent/empty Content-Encoding and exact Content-Length are required:
        // no adapter may transparently reinterpret compressed/truncated bytes.
        var range = response.Content.Headers.ContentRange;
        // Content-Range must echo the requested start, inclusive end and full pack size.
        Format.Require(range is { Unit: "bytes" } && range.From == offset && range.To == offset + count - 1 &&
            range.Length == total, "Content-Range mismatch");
        Format.Require(response.Content.Headers.ContentLength == count && response.Content.Headers.ContentEncoding.Count == 0, "Pack transfer length/encoding mismatch");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // Passing count as both limit and exact length makes extra bytes fail mid-stream and
        // missing bytes fail at the end.
        return await ReadBounded(stream, count, count, token, Throttle);
    }
    static async Task<byte[]> ReadBounded(Stream input, int limit, int? exact, CancellationToken token, Func<int, CancellationToken, Task>? throttle = null) {
        // With a 64 KiB buffer, the throttle receives at most 65536 bytes per call.
        using var output = new MemoryStream(); var buffer = new byte[64 * 1024];
        while (true) {
            // A new linked source on each iteration gives every read a fresh idle window and is
            // disposed before the next read.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            idle.CancelAfter(IdleTimeout);
            int n = await input.ReadAsync(buffer, idle.Token);
            if (n == 0) break;
            // The size is checked before writing, so output never holds more than limit bytes.
            Format.Require(output.Length + n <= limit, "Response exceeds expected size");
            output.Write(buffer, 0, n);
            // The throttle gets the outer token, so time spent pacing does not count against the
            // idle timeout.
            if (throttle is not null) await throttle(n, token);
        }
        // A cancelled operation never publishes data; an exact length rejects a truncated response.
        if (exact is not null) Format.Require(output.Length == exact.Value, "Truncated response");
        return output.ToArray();
    }
    public void Dispose() => http.Dispose();
}
