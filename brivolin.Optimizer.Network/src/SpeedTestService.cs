/*
 * Measures a connection's latency, download and upload speed over HTTP and combines the results
 * with Wi-Fi and network adapter details into one SpeedTestResult. RunAsync drives the steps in
 * order: adapter and Wi-Fi snapshot, server selection, HTTP and ICMP latency, a download phase, an
 * upload phase and a public IP lookup. A single HttpClient is shared by every request.
 * TransferAsync and Tick share the _lastProgressMs field to throttle progress reports.
 * UploadContent streams the upload body and hands its running counts back to TransferAsync through
 * a callback.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Network;

/// Cloudflare HTTP speed test + Windows NIC diagnostics.
public sealed class SpeedTestService
{
    /// <summary>
    /// One client is reused by every request the service makes, so connections to the chosen server
    /// can be pooled across the ping, download and upload phases.
    /// </summary>
    private readonly HttpClient _http = CreateClient();
    /// <summary>
    /// Caps each transfer phase in milliseconds. TransferAsync turns it into a timeout, and
    /// UploadContent stops writing once its own clock reaches it.
    /// </summary>
    public const int MaxPhaseMs = 8000;
    /// <summary>
    /// Byte counts requested per phase; a phase ends when its count is reached or MaxPhaseMs
    /// passes, whichever is first.
    /// </summary>
    public const int MaxDownloadBytes = 24_000_000;
    public const int MaxUploadBytes = 12_000_000;
    /// <summary>
    /// Used as both the number of HTTP timing requests and the number of ICMP echoes sent.
    /// </summary>
    public const int PingSamples = 8;
    /// <summary>
    /// Time of the last progress report on the current transfer clock. TransferAsync resets it to 0
    /// at the start of each phase.
    /// </summary>
    private long _lastProgressMs;

    private static HttpClient CreateClient()
    {
        // With decompression off, the bytes counted during download are the body bytes as they
        // arrive, not an expanded size.
        var httpClient = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        });
        // An overall bound on any single request; the per-step linked tokens below set shorter
        // limits.
        httpClient.Timeout = TimeSpan.FromSeconds(45);
        httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        httpClient.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("brivolin-Optimizer-SpeedTest/1.1.8");
        return httpClient;
    }

    /// <summary>
    /// Returns a result even when parts fail: missing speeds stay null and text fields fall back to
    /// "Not available". Only cancellation through cancellationToken ends the run with an exception.
    /// </summary>
    public async Task<SpeedTestResult> RunAsync(
        string apiBaseUrl,
        IProgress<SpeedTestProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Builds the result used when no server could be chosen. It carries whatever was already
        // gathered, while upload speed and public IP stay null and adapter type is "Not
        // available".
        SpeedTestResult BuildFailure(string phase, string reason, SpeedTestServer? srv, Stopwatch? sw, long dl, long ul, double? idle, double? loaded, double? autoMbps, double? ppsRx, double? ppsTx, string wifi, string adapter, double? linkSpeed)
        {
            var hasSpeed = autoMbps.HasValue;
            return new SpeedTestResult
            {
                Succeeded = hasSpeed,
                Error = hasSpeed ? string.Empty : reason,
                PingMs = idle,
                DownloadMbps = hasSpeed ? autoMbps : null,
                UploadMbps = null,
                BytesUsed = dl + ul,
                DurationSeconds = (sw?.ElapsedMilliseconds ?? 0) / 1000.0,
                ServerName = srv?.Name ?? "Not available",
                ServerLocation = srv?.Location ?? "Not available",
                PublicIp = null,
                WifiSsid = wifi,
                AdapterName = adapter,
                AdapterType = "Not available",
                LinkSpeed = SpeedTestMath.FormatMbps(linkSpeed),
                Phase = phase,
            };
        }

        // The stopwatch spans the whole run and feeds DurationSeconds, including on the failure
        // path.
        var sw = Stopwatch.StartNew();
        Report(progress, "Checking Network", "Checking adapter diagnostics...", 2);
        var adapter = SnapshotAdapter();
        // The Wi-Fi query runs on the thread pool so that a slow synchronous query does not block
        // the caller.
        var wifi = await Task.Run(() => NetworkDiagnostics.QueryWifi(), cancellationToken).ConfigureAwait(false);

        SpeedTestServer server;
        // The catch filter lets OperationCanceledException through only when the caller's own
        // token is cancelled. Any other failure, including the exception SelectServerAsync throws
        // when nothing responds, becomes a failure result instead.
        try
        {
            Report(progress, "Finding Test Server", "Finding nearby test server...", 4);
            server = await SelectServerAsync(apiBaseUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return BuildFailure(
                "Connecting",
                "No reachable test server.",
                null,
                sw,
                0L,
                0L,
                null,
                null,
                null,
                null,
                null,
                "Not available",
                adapter.Name,
                null);
        }

        // Latency is measured before the transfers, so the samples are not taken while the link is
        // busy with test data.
        Report(progress, "Checking Latency", "Measuring latency...", 8);
        var ping = await MeasurePingAsync(server, cancellationToken).ConfigureAwait(false);

        // Each branch yields the same (Mbps, Bytes, Error) tuple shape, so a server without an
        // endpoint counts as 0 bytes and a null speed.
        var downloadResult = server.DownloadPrefix is null
            ? (null, 0L, "No download server")
            : await TransferAsync(server, true, progress, cancellationToken).ConfigureAwait(false);
        var uploadResult = server.UploadUrl is null
            ? (null, 0L, "No upload server")
            : await TransferAsync(server, false, progress, cancellationToken).ConfigureAwait(false);
        // The IP lookup asks the chosen server's own IpUrl; a server without one skips it.
        var ip = server.IpUrl is null ? null : await TryPublicIpAsync(server.IpUrl, cancellationToken).ConfigureAwait(false);
        // A cancellation that arrives after the last awaited step still ends the run with an
        // exception rather than a partial result.
        cancellationToken.ThrowIfCancellationRequested();

        var headlineMbps = downloadResult.Mbps;
        // Picks the first available Wi-Fi description: SSID, then signal percent, then PHY rate.
        // For example, no SSID and a 72% signal gives "Wi-Fi 72%".
        var wifiText = !string.IsNullOrWhiteSpace(wifi.Ssid)
            ? wifi.Ssid!
            : wifi.SignalPercent.HasValue
                ? $"Wi-Fi {wifi.SignalPercent}%"
                : wifi.PhyMbps.HasValue
                    ? $"Wi-Fi {wifi.PhyMbps} Mbps"
                    : "Not available";
        var hasSpeed = headlineMbps.HasValue;

        // The final progress message separates three outcomes: a measured download speed, no
        // latency at all, or latency without a speed.
        if (hasSpeed)
            Report(progress, "Complete", $"Measured ~{headlineMbps!.Value.ToString("0.0")} Mbps.", 100);
        else if (ping.avg is null)
            Report(progress, "Failed", "Unable to reach the test server.", 100);
        else
            Report(progress, "Complete", "Latency measured; speed unavailable.", 100);

        // Success depends on the download speed alone; upload may be null in a successful result.
        // The error text is chosen by whether any HTTP ping sample succeeded.
        return new SpeedTestResult
        {
            Succeeded = hasSpeed,
            Error = hasSpeed ? string.Empty : (ping.avg is not null ? "No download bytes measured." : "No HTTPS path to speed.cloudflare.com."),
            PingMs = ping.avg,
            PingMinMs = ping.min,
            PingMaxMs = ping.max,
            JitterMs = ping.jitter,
            PacketLossPercent = ping.loss,
            PacketLossAvailable = ping.loss.HasValue,
            DownloadMbps = downloadResult.Mbps,
            UploadMbps = uploadResult.Mbps,
            BytesUsed = downloadResult.Bytes + uploadResult.Bytes,
            DurationSeconds = sw.ElapsedMilliseconds / 1000.0,
            ServerName = server.Name,
            ServerLocation = server.Location,
            PublicIp = ip,
            WifiSsid = wifiText,
            WifiSignal = wifi.SignalPercent is { } signal ? $"{signal} %" : "Not available",
            AdapterName = adapter.Name,
            AdapterType = adapter.Type,
            // SnapshotAdapter already formats the wired speed as "N Mbps".
            LinkSpeed = wifi.PhyMbps is { } phy ? SpeedTestMath.FormatMbps(phy) : adapter.Speed,
            Phase = hasSpeed ? "Complete" : "Download",
        };
    }

    /// <summary>
    /// Tries the service's own API first and falls back to the fixed public endpoints. Each probe
    /// is limited to 4 s through a token linked to ct, so only caller cancellation propagates. A
    /// timeout or an error just moves on to the next option.
    /// </summary>
    private async Task<SpeedTestServer> SelectServerAsync(string? apiBaseUrl, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(apiBaseUrl) && Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiRoot))
        {
            try
            {
                using var probe = new HttpRequestMessage(HttpMethod.Get, new Uri(apiRoot, "api/speedtest/info"));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(4));
                using var response = await _http.SendAsync(probe, cts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Only a success status leads to parsing. Missing "name" or "location"
                    // properties fall back to "brivolin API" and "Automatic".
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
                    var root = doc.RootElement;
                    var name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : "brivolin API";
                    var loc = root.TryGetProperty("location", out var locProp) ? locProp.GetString() : "";
                    return new SpeedTestServer(
                        name ?? "brivolin API",
                        string.IsNullOrWhiteSpace(loc) ? "Automatic" : loc,
                        new Uri(apiRoot, "api/speedtest/download?bytes="),
                        new Uri(apiRoot, "api/speedtest/upload"),
                        new Uri(apiRoot, "api/speedtest/ping"),
                        new Uri(apiRoot, "api/speedtest/ip"));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }

        // The fallback probe is not attempted when the caller has already cancelled.
        ct.ThrowIfCancellationRequested();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(4));
            // A 64-byte download serves as the reachability check for the fallback server.
            using var response = await _http.GetAsync("https://speed.cloudflare.com/__down?bytes=64", cts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return Cloudflare();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }

        // Reached when both probes fail or return non-success; RunAsync converts this into a
        // failure result.
        throw new InvalidOperationException("Unable to reach the test server.");
    }

    /// <summary>
    /// Fixed endpoints for the fallback server. The download prefix ends in "bytes=" so
    /// TransferAsync can append the byte count, and the ping URL fetches a 1-byte body.
    /// </summary>
    private static SpeedTestServer Cloudflare() =>
        new("Cloudflare Speed",
            "Automatic",
            new Uri("https://speed.cloudflare.com/__down?bytes="),
            new Uri("https://speed.cloudflare.com/__up"),
            new Uri("https://speed.cloudflare.com/__down?bytes=1"),
            new Uri("https://1.1.1.1/cdn-cgi/trace"));

    /// <summary>
    /// Holds the endpoints for one test server. DownloadPrefix is a prefix that TransferAsync
    /// completes with a byte count, not a complete URL.
    /// </summary>
    private readonly record struct SpeedTestServer(
        string Name,
        string Location,
        Uri DownloadPrefix,
        Uri? UploadUrl,
        Uri PingUrl,
        Uri? IpUrl);

    /// <summary>
    /// Average, minimum, maximum and jitter come from HTTP request timings. Packet loss comes from
    /// a separate ICMP run against the ping URL's host. The has flag is true only when at least one
    /// ICMP echo got a reply.
    /// </summary>
    private async Task<(double? avg, double? min, double? max, double? jitter, double? loss, bool has)> MeasurePingAsync(
        SpeedTestServer server,
        CancellationToken ct)
    {
        var samples = new List<double>();
        // Samples run one after another; a failed or timed-out request is dropped, so there can be
        // fewer than PingSamples values.
        for (var i = 0; i < PingSamples; i++)
        {
            ct.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each sample gets at most 2 s, so one stalled request cannot hold up the whole
                // latency step.
                linked.CancelAfter(TimeSpan.FromSeconds(2));
                // With ResponseHeadersRead the timer stops as soon as headers arrive, so body
                // transfer time stays out of the sample.
                using (var req = new HttpRequestMessage(HttpMethod.Get, server.PingUrl))
                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                {
                    sw.Stop();
                    if (resp.IsSuccessStatusCode)
                        samples.Add(sw.Elapsed.TotalMilliseconds);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                sw.Stop();
            }
        }

        // With no successful samples, average, minimum and maximum are all null.
        var avg = samples.Count > 0 ? (double?)samples.Average() : null;
        var min = samples.Count > 0 ? (double?)samples.Min() : null;
        var max = samples.Count > 0 ? (double?)samples.Max() : null;
        var jitter = SpeedTestMath.MeanSuccessiveJitter(samples);
        var icmpSamples = await NetworkDiagnostics.PingAsync(server.PingUrl.Host, PingSamples, ct).ConfigureAwait(false);
        var replied = icmpSamples.Count(s => s.Success);
        // When no echo gets a reply, loss is reported as null rather than 100.
        var has = icmpSamples.Count > 0 && replied > 0;
        // For example, 8 echoes with 6 replies gives 100 × 2 / 8 = 25 percent.
        var loss = !has ? (double?)null : 100d * (icmpSamples.Count - replied) / icmpSamples.Count;
        return (avg, min, max, jitter, loss, has);
    }

    /// <summary>
    /// Runs one download or upload phase and returns its speed, the bytes moved and an error text.
    /// The phase is capped by MaxPhaseMs through a linked token; when that limit fires, the speed
    /// is worked out from the bytes counted so far. Cancellation by the caller is rethrown.
    /// </summary>
    private async Task<(double? Mbps, long Bytes, string? Error)> TransferAsync(
        SpeedTestServer server,
        bool download,
        IProgress<SpeedTestProgress>? progress,
        CancellationToken userCt)
    {
        var maxBytes = download ? MaxDownloadBytes : MaxUploadBytes;
        var linked = CancellationTokenSource.CreateLinkedTokenSource(userCt);
        // Cancellation through this timeout is told apart from caller cancellation in the catch
        // filters below by checking userCt.
        linked.CancelAfter(TimeSpan.FromMilliseconds(MaxPhaseMs));
        var ct = linked.Token;
        var buffer = new byte[65536];
        // Resetting this makes the first Tick report of a phase wait until 150 ms on the new
        // clock.
        _lastProgressMs = 0;
        long total = 0;
        // Bytes received after the 350 ms warm-up, so connection setup and ramp-up are kept out of
        // the average.
        var measuredBytes = 0L;
        var clock = Stopwatch.StartNew();
        var measureFrom = TimeSpan.FromMilliseconds(350);
        var windowBytes = 0L;
        // The window clock times the current-rate window and is restarted with windowBytes.
        var windowAt = Stopwatch.StartNew();
        // The early-stop path pairs the upload's warm-up-excluded bytes with the time span they were counted in.
        var uploadSeconds = 0.0;

        try
        {
            if (download)
            {
                // The requested size is appended to the prefix, e.g. "…bytes=" + "24000000".
                var uri = server.DownloadPrefix?.ToString() + maxBytes.ToString(CultureInfo.InvariantCulture);
                using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return (null, 0, "Download failed.");

                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                int read;
                while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (clock.Elapsed >= measureFrom)
                        measuredBytes += read;

                    windowBytes += read;
                    Tick(progress, download, total, measuredBytes, clock, windowBytes, windowAt, maxBytes);
                    // The window is reset after Tick has seen it, so each progress report covers
                    // up to roughly 400 ms of data.
                    if (windowAt.ElapsedMilliseconds >= 400)
                    {
                        windowBytes = 0;
                        windowAt.Restart();
                    }
                    // Stops reading once maxBytes have arrived, even if the server keeps sending.
                    if (total >= maxBytes)
                        break;
                }
            }
            else
            {
                // The callback runs inside the body serializer. It writes the captured locals, so
                // the early-stop path below sees the latest upload counts.
                using var content = new UploadContent(
                    maxBytes,
                    (sent, measuredSent, elapsed, windowSent, windowElapsed) =>
                    {
                        // total, measuredBytes and uploadSeconds mirror the serializer's counters
                        // for the speed math after the request ends.
                        total = sent;
                        measuredBytes = measuredSent;
                        uploadSeconds = elapsed;
                        progress?.Report(new SpeedTestProgress
                        {
                            Phase = "Testing Upload",
                            Status = "Uploading test data...",
                            CurrentMbps = windowElapsed > 0.05 ? SpeedTestMath.Mbps(windowSent, windowElapsed) : 0,
                            AverageMbps = SpeedTestMath.Mbps(measuredSent > 0 ? measuredSent : sent, Math.Max(0.2, elapsed)),
                            Bytes = sent,
                            ElapsedSeconds = elapsed,
                            Percent = Math.Max(
                                (int)Math.Clamp(elapsed * 1000.0 * 100.0 / MaxPhaseMs, 0, 100),
                                (int)Math.Clamp(sent * 100 / Math.Max(1, maxBytes), 0, 100))
                        });
                    });
                // total is read back from content.Sent after the POST completes, in case the
                // serializer stopped before the last callback updated it.
                using var response = await _http.PostAsync(server.UploadUrl, content, ct).ConfigureAwait(false);
                total = content.Sent;
                // A non-success response is treated as a failure only when less than 64 KiB went
                // out; otherwise the bytes sent still count toward a speed.
                if (!response.IsSuccessStatusCode && total < 65536)
                    return (null, total, "Upload endpoint unavailable.");
            }

            var elapsedSec = clock.Elapsed.TotalSeconds;
            // Download: warm-up-excluded bytes are used only above 64 KiB and with at least 0.2 s after
            // the 350 ms warm-up, divided by that time; otherwise the whole total over the full elapsed
            // time. For example, with 10 MB measured over 2.35 s, actualSeconds is 2.0. Upload: all
            // bytes sent over the phase clock's time up to the server's answer.
            var useMeasured = download && measuredBytes > 65536 && elapsedSec - 0.35 >= 0.2;
            var bytesForMath = useMeasured ? measuredBytes : total;
            var actualSeconds = useMeasured ? elapsedSec - 0.35 : elapsedSec;
            // Fewer than 32 KiB is too little to report a speed, so the phase returns an error
            // together with the byte count.
            if (bytesForMath < 32768)
                return (null, total, download ? "Download failure." : "Upload endpoint unavailable.");
            // The 0.2 s floor keeps a very short phase from producing an inflated rate.
            var avgDuringWindow = SpeedTestMath.Mbps(bytesForMath, Math.Max(0.2, actualSeconds));
            return (avgDuringWindow, total, null);
        }
        catch (OperationCanceledException) when (!userCt.IsCancellationRequested)
        {
            // Early stop at MaxPhaseMs. Download uses its own clock, while upload uses the last
            // elapsed time the serializer reported.
            var elapsedSec = download ? clock.Elapsed.TotalSeconds : uploadSeconds;
            var bytesForMath = measuredBytes > 0 ? measuredBytes : total;
            if (bytesForMath < 32768)
                return (null, total, download ? "Download failure." : "Upload endpoint unavailable.");
            // When warm-up-excluded bytes exist, 0.35 s is taken off. For example, 20,000,000
            // measured bytes over 8.0 s are divided over 7.65 s.
            var seconds = measuredBytes > 0 ? elapsedSec - 0.35 : elapsedSec;
            return (SpeedTestMath.Mbps(bytesForMath, Math.Max(0.2, seconds)), total, null);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is passed on so RunAsync can stop.
            throw;
        }
        catch
        {
            // Any other error ends the phase with no speed but keeps the byte count for BytesUsed.
            return (null, total, download ? "Download failure." : "Upload endpoint unavailable.");
        }
        finally
        {
            // The linked source is disposed here rather than with "using", so it lives through the
            // catch blocks.
            linked.Dispose();
        }
    }

    /// <summary>
    /// Returns the value after the first line starting with "ip=", case-insensitive and trimmed, or
    /// null on timeout, error or no such line. Only caller cancellation propagates.
    /// </summary>
    private async Task<string?> TryPublicIpAsync(Uri ipUrl, CancellationToken ct)
    {
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The lookup is limited to 3 s so it cannot extend the run much.
            linked.CancelAfter(TimeSpan.FromSeconds(3));
            var text = await _http.GetStringAsync(ipUrl, linked.Token).ConfigureAwait(false);
            foreach (var line in text.Split('\n'))
            {
                if (line.StartsWith("ip=", StringComparison.OrdinalIgnoreCase))
                    return line[3..].Trim();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return null;
    }

    /// <summary>
    /// Builds a download progress report from the running counters.
    /// </summary>
    private void Tick(IProgress<SpeedTestProgress>? progress, bool download, long total, long measuredBytes, Stopwatch clock,
        long windowBytes, Stopwatch windowAt, int maxBytes)
    {
        var now = clock.ElapsedMilliseconds;
        // Report at most every 150ms (and always on the final chunk) so we never flood
        // the UI thread with a marshalled progress callback per small chunk.
        if ((now - _lastProgressMs) < 150 && total < maxBytes && now < MaxPhaseMs - 80)
            return;
        // Recording the report time here is what the throttle check above compares against.
        _lastProgressMs = now;
        var elapsed = clock.Elapsed.TotalSeconds;
        var windowElapsed = windowAt.Elapsed.TotalSeconds;
        // Current Mbps is the per-window rate — bytes received in the window divided by the window's
        // own elapsed time.
        var current = windowElapsed > 0.05 ? SpeedTestMath.Mbps(windowBytes, windowElapsed) : 0;
        // The average prefers warm-up-excluded bytes, falling back to all bytes before the warm-up
        // ends, and never divides by less than 0.2 s.
        var avg = SpeedTestMath.Mbps(measuredBytes > 0 ? measuredBytes : total, Math.Max(0.2, elapsed));
        // Percent is the larger of time progress and byte progress. For example, 4 s of 8 s and 6
        // MB of 24 MB gives max(50, 25) = 50.
        var timePct = (int)Math.Clamp(clock.ElapsedMilliseconds * 100d / MaxPhaseMs, 0, 100);
        var bytePct = (int)Math.Clamp(total * 100d / Math.Max(1, maxBytes), 0, 100);
        progress?.Report(new SpeedTestProgress
        {
            Phase = download ? "Testing Download" : "Testing Upload",
            Status = download ? "Downloading test data..." : "Uploading test data...",
            CurrentMbps = current,
            AverageMbps = avg,
            Bytes = total,
            ElapsedSeconds = elapsed,
            Percent = Math.Max(timePct, bytePct)
        });
    }

    /// <summary>
    /// Sends a phase or status message with a fixed percent and no speed values.
    /// </summary>
    private static void Report(IProgress<SpeedTestProgress>? progress, string phase, string status, int percent) =>
        progress?.Report(new SpeedTestProgress { Phase = phase, Status = status, Percent = percent });

    /// <summary>
    /// Takes the first adapter whose Status is "Up". Any exception, or no such adapter, gives "Not
    /// available" for all three fields.
    /// </summary>
    private static (string Name, string Type, string Speed) SnapshotAdapter()
    {
        try
        {
            var firstUp = NetworkDiagnostics.Adapters().FirstOrDefault(x => x.Status == "Up");
            if (firstUp is null) return ("Not available", "Not available", "Not available");
            // The adapter speed is divided by 1,000,000 before it is formatted as Mbps, so
            // 1,000,000,000 becomes 1000.
            var speed = firstUp.Speed > 0 ? SpeedTestMath.FormatMbps(firstUp.Speed / 1_000_000d) : "Not available";
            return (firstUp.Name, firstUp.Type, speed);
        }
        catch { return ("Not available", "Not available", "Not available"); }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string when there is
    /// none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
}

/// POST body — content advertises large length but we only send what we are allowed.
internal sealed class UploadContent : HttpContent
{
    /// <summary>
    /// Number of body bytes to write; it is also advertised as the content length.
    /// </summary>
    private readonly long _max;
    /// <summary>
    /// The callback receives bytes sent, warm-up-excluded bytes, total seconds, window bytes and
    /// window seconds, in that order.
    /// </summary>
    private readonly Action<long, long, double, long, double> _tick;

    /// <summary>
    /// Running count of bytes written; TransferAsync reads it after the POST.
    /// </summary>
    public long Sent { get; private set; }

    public UploadContent(long max, Action<long, long, double, long, double> tick)
    {
        _max = max;
        _tick = tick;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is declared up front, so the request carries a Content-Length of the full
        // maximum.
        Headers.ContentLength = max;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

    /// <summary>
    /// Writes the buffer in chunks until _max bytes are sent or MaxPhaseMs passes on this method's
    /// own clock. It reports progress every 350 ms and once more at the end.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // The buffer is never filled, so every chunk carries the array's default zero bytes.
        var buffer = new byte[65536];
        var clock = Stopwatch.StartNew();
        var windowAt = Stopwatch.StartNew();
        var windowBytes = 0L;
        var measuredBytes = 0L;
        while (Sent < _max)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last chunk is clipped to what remains. For example, 12,000,000 bytes is 183 full
            // 65,536-byte chunks plus one of 6,912.
            var n = (int)Math.Min(buffer.Length, _max - Sent);
            await stream.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
            Sent += n;
            windowBytes += n;
            // Same 350 ms warm-up cutoff as the download path, so both averages leave out the
            // ramp-up time.
            if (clock.ElapsedMilliseconds >= 350) measuredBytes += n;
            if (windowAt.ElapsedMilliseconds >= 350)
            {
                _tick(Sent, measuredBytes, clock.Elapsed.TotalSeconds, windowBytes, windowAt.Elapsed.TotalSeconds);
                windowBytes = 0;
                windowAt.Restart();
            }
            // The time cap is checked after each write, so a slow write can run a little past
            // MaxPhaseMs.
            if (clock.ElapsedMilliseconds >= SpeedTestService.MaxPhaseMs)
                break;
        }
        // The final report falls back to Sent when nothing was past the warm-up. The window time
        // is floored at 0.05 s, which the callback's strict "> 0.05" check treats as too short for
        // a current rate.
        _tick(Sent, measuredBytes > 0 ? measuredBytes : Sent, clock.Elapsed.TotalSeconds, windowBytes, Math.Max(0.05, windowAt.Elapsed.TotalSeconds));
    }

    /// <summary>
    /// Reports the advertised maximum as the body length, consistent with the ContentLength header
    /// set in the constructor.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _max;
        return true;
    }
}
