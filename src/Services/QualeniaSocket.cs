using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrivaFen.Services;

/// <summary>
/// One link to the server. The endpoints are tried in order: a fallback only when the previous one failed
/// before the server answered, and only if the fallback's host resolves. Outgoing messages go through a queue
/// the run loop drains.
/// </summary>
internal sealed class QualeniaSocket
{
    /// <summary>
    /// Checked against the decoded character count of the message being assembled; going over it
    /// ends the read loop with an exception.
    /// </summary>
    private const int MaxMessageBytes = 65536;
    private static readonly TimeSpan CloseBudget = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A match means the server answered the handshake with an HTTP status: no fallback is tried,
    /// and the number goes into the down report.
    /// </summary>
    private static readonly Regex StatusCode = new(@"status code '(\d{3})'");

    /// <summary>
    /// When null, the User-Agent says "unknown".
    /// </summary>
    internal static string ClientVersion;

    private readonly Uri[] _endpoints;
    private readonly string _token;
    private readonly Action<string> _post;

    private volatile ClientWebSocket _ws;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentQueue<string> _outbound = new();
    private readonly SemaphoreSlim _signal = new(0);
    private volatile bool _closing;
    private volatile Task _run;

    /// <summary>
    /// Noted once per socket, not once per endpoint attempt.
    /// </summary>
    private bool _uaNoted;

    public QualeniaSocket(Uri[] endpoints, string token, Action<string> post)
    {
        _endpoints = endpoints;
        _token = token;
        _post = post;
    }

    /// <summary>
    /// Single use: RunAsync disposes the cancellation source when it ends.
    /// </summary>
    public void Start() => _run = Task.Run(RunAsync);

    /// <summary>
    /// Shutdown: signal the run loop to stop and wait, on the caller's thread, until the queued close frame
    /// goes out (so the server stops counting us this instant), up to <paramref name="budget"/> and never
    /// beyond it. A second call finds the socket already closing and only waits.
    /// </summary>
    public void CloseAndWait(TimeSpan budget)
    {
        Close();
        // Wait returns false when the budget runs out; the loop keeps going until Close's backstop
        // cancels it.
        try { _run?.Wait(budget); } catch (AggregateException) { }
    }

    public void Send(string message)
    {
        // A message sent after Close is dropped.
        if (_closing) return;
        _outbound.Enqueue(message);
        // Each count wakes the loop once, and the loop drains the whole queue per wake, so extra
        // counts only cost an empty pass.
        _signal.Release();
    }

    /// <summary>
    /// Ask the run loop to close cleanly: it sends a close frame before cancelling, so the server can drop
    /// the session at once instead of waiting for the keepalive to notice. Returns immediately.
    /// </summary>
    public void Close()
    {
        if (_closing) return;
        _closing = true;
        // Wakes the loop so it sees _closing and sends the close frame; the backstop below fires
        // at 2 s + 1 s = 3 s.
        _signal.Release();
        // The backstop, not the budget: the run loop's own 2 s close wait gets its full turn first.
        try { _cts.CancelAfter(CloseBudget + TimeSpan.FromSeconds(1)); }
        catch (ObjectDisposedException) { }
    }

    private async Task RunAsync()
    {
        var outcome = "ended";
        // The down line carries "tls", this status or "-", then 1 or 0 for connected, then the
        // outcome.
        int? httpStatus = null;
        bool connected = false;
        var ct = _cts.Token;
        ClientWebSocket ws = null;
        // Set by the certificate callback. Once set, it blocks the fallback and makes the report
        // "tls".
        string untrusted = null;
        try
        {
            // Covers every attempt, including the fallback's DNS lookup.
            var sw = Stopwatch.StartNew();
            var i = 0;
            Uri url;
            for (; ; )
            {
                url = _endpoints[i];
                // Only fallbacks are resolved first; the primary is always tried directly.
                if (i > 0)
                {
                    IPAddress[] addresses;
                    try { addresses = await Dns.GetHostAddressesAsync(url.DnsSafeHost, ct).ConfigureAwait(false); }
                    catch (SocketException) { addresses = Array.Empty<IPAddress>(); }
                    if (addresses.Length == 0)
                    {
                        _post($"note:fallback {url.Host} does not resolve; not tried");
                        // Thrown outside the attempt's try, so it reaches the outer catch as
                        // "failed" with no status.
                        throw new WebSocketException("primary endpoint failed and no fallback resolves");
                    }
                    _post($"note:trying fallback {url.Host}");
                }

                // A ClientWebSocket cannot connect twice, so each attempt gets a fresh one.
                ws?.Dispose();
                ws = new ClientWebSocket { Options = { KeepAliveInterval = TimeSpan.FromSeconds(20) } };
                _ws = ws;
                ws.Options.SetRequestHeader("Authorization", "Qualenia " + _token);
                // If the header is refused, the connection still goes ahead without it.
                try { ws.Options.SetRequestHeader("User-Agent", "PrivaFen/" + (ClientVersion ?? "unknown")); }
                catch (Exception ex)
                {
                    if (!_uaNoted) { _uaNoted = true; _post($"note:User-Agent header not accepted ({ex.GetType().Name}); connecting without it"); }
                }
                // Runs during ConnectAsync's handshake; a refusal makes ConnectAsync throw.
                ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    if (QualeniaTrust.Accept(cert, errors, out var why)) return true;
                    untrusted = why;
                    return false;
                };

                // A fallback is tried whatever the failure, except an answer the server gave (an HTTP status),
                // a trust refusal, a cancellation or a shutdown: those stop where we are.
                try
                {
                    await ws.ConnectAsync(url, ct).ConfigureAwait(false);
                    // Leaves url and ws at the endpoint that connected.
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException)
                    && untrusted == null
                    && !StatusCode.IsMatch(ex.Message)
                    && i + 1 < _endpoints.Length
                    && !_closing)
                {
                    _post($"note:{url.Host} failed before connecting: {Chain(ex)}");
                }

                // With two endpoints, i goes from 0 to 1 once; the second failure propagates.
                i++;
            }
            connected = true;
            _post($"note:connected to {url.Host} in {sw.ElapsedMilliseconds} ms");

#pragma warning disable CS4014 // the reader runs until the socket closes
            // Runs alongside the send loop; its failure surfaces at WhenAny or at the await after
            // the loop.
            var reader = ReadLoopAsync(ws, ct);
#pragma warning restore CS4014

            while (ws.State == WebSocketState.Open && !reader.IsCompleted)
            {
                // Takes one count per pass. When the backstop cancels, this throws and the outcome
                // becomes "cancelled".
                var exit = _signal.WaitAsync(ct);
                await Task.WhenAny(reader, exit).ConfigureAwait(false);

                // Checked before draining, so messages still queued at close are not sent.
                if (_closing)
                {
                    // The close wait has its own 2 s limit, separate from ct; running out of it
                    // counts as "cancelled".
                    using var closeCts = new CancellationTokenSource(CloseBudget);
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "game session ended", closeCts.Token).ConfigureAwait(false);
                    _post("note:close frame sent");
                    outcome = "closed by client";
                    return;
                }

                // Sends are awaited one at a time, because a ClientWebSocket allows only one
                // pending send; this also keeps the queue's order.
                while (_outbound.TryDequeue(out var msg))
                    await SendRawAsync(ws, msg, ct).ConfigureAwait(false);
            }

            // Rethrows the reader's failure, such as an oversized message, into the outer catch.
            await reader.ConfigureAwait(false);
            // CloseStatus has a value only when the server sent a close frame.
            outcome = ws.CloseStatus.HasValue ? $"closed by server ({(int)ws.CloseStatus.Value} {ws.CloseStatusDescription})" : "ended";
        }
        catch (OperationCanceledException) { outcome = "cancelled"; }
        catch (Exception e)
        {
            outcome = untrusted != null ? "refused the server's certificate: " + untrusted : "failed: " + Chain(e);
            var m = StatusCode.Match(e.Message);
            // For example, a message holding "status code '401'" gives "down:401|0|failed: ...".
            if (m.Success) httpStatus = int.Parse(m.Groups[1].Value);
            if (_closing) _post("note:close failed: " + outcome);
        }
        finally
        {
            // Nothing to track after shutdown; a close attempt that failed still logs above.
            if (!_closing) _post($"down:{(untrusted != null ? "tls" : httpStatus?.ToString() ?? "-")}|{(connected ? 1 : 0)}|{outcome}");
            ws?.Dispose();
            // After this, Close's CancelAfter throws ObjectDisposedException, which Close catches.
            _cts.Dispose();
        }
    }

    /// <summary>
    /// The whole exception chain, outermost first, on one line: the outer message often hides the cause the
    /// inner exceptions name. Bounded at 32 links so a cyclic chain cannot hang the handler that reports the
    /// failure; a long chain keeps its first two and last three links.
    /// </summary>
    internal static string Chain(Exception e)
    {
        var lines = new List<string>();
        for (; e != null && lines.Count < 32; e = e.InnerException)
        {
            var m = e.Message ?? "";
            lines.Add(e.GetType().Name + ": " + (m.Length > 150 ? m.Substring(0, 150) + "..." : m));
        }
        // Eight links become links 1, 2, "...", 6, 7, 8.
        if (lines.Count > 5)
            lines = new List<string> { lines[0], lines[1], "..." }.Concat(lines.GetRange(lines.Count - 3, 3)).ToList();
        return string.Join(" <- ", lines);
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Frames arrive in pieces of up to 8192 bytes. The decoder carries a UTF-8 sequence split
        // across pieces.
        var buffer = new byte[8192];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var sb = new StringBuilder();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close frame ends the loop normally; the run loop then reports the server's close
            // status.
            if (r.MessageType == WebSocketMessageType.Close) return;
            // Flushing on EndOfMessage leaves the decoder empty for the next message.
            sb.Append(chars, 0, decoder.GetChars(buffer, 0, r.Count, chars, 0, r.EndOfMessage));
            if (sb.Length > MaxMessageBytes) throw new InvalidOperationException("message too large");
            if (r.EndOfMessage) { _post("msg:" + sb); sb.Clear(); }
        }
    }

    private static Task SendRawAsync(ClientWebSocket ws, string s, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // The whole message goes out as one frame.
        return ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }
}
