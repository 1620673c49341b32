/*
 * Sends encoded MP3 or AAC bytes to a Shoutcast v1 server over a raw TCP socket. ConnectAsync runs
 * the password and header handshake on the configured port and then, if that fails, on port+1. It
 * then flushes the audio queued by EnqueueAudio during the handshake and starts SendLoopAsync,
 * which drains the queue each time the semaphore is released. A write failure in the loop clears
 * IsConnected and raises Disconnected once; Dispose cancels the loop and closes the socket. Song
 * titles go separately over HTTP to the server's admin.cgi.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaneNix.Models;

namespace QuaneNix.Audio;

/// <summary>
/// Pre-primed, pre-connected non-blocking asynchronous Shoutcast v1 (ICY) network protocol streamer engine.
/// Queues audio blocks before the connection is up and flushes them once the TCP handshake succeeds.
/// </summary>
public sealed class ShoutcastV1Streamer : IDisposable
{
    private readonly EncoderSlotConfig _config;
    private readonly bool _isAac;
    
    private TcpClient? _tcpClient;
    private NetworkStream? _networkStream;
    private Task? _sendLoopTask;
    
    /// <summary>
    /// Holds whole encoder packets; the cap in EnqueueAudio counts packets, not bytes.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _audioQueue = new();
    /// <summary>
    /// Released once per enqueued packet; because each wake drains the whole queue, leftover counts
    /// only cause empty passes.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    
    private long _bytesSent;
    private volatile bool _isConnected;
    private int _effectivePort;

    public bool IsConnected => _isConnected;
    public ulong BytesSent => (ulong)Interlocked.Read(ref _bytesSent);
    public int EffectivePort => _effectivePort;

    public event Action<string>? Disconnected;

    public ShoutcastV1Streamer(EncoderSlotConfig config, bool isAac)
    {
        _config = config;
        _isAac = isAac;
        _effectivePort = config.Port;
    }

    public void EnqueueAudio(byte[] data)
    {
        if (data == null || data.Length == 0 || _cts.IsCancellationRequested) return;

        // Memory guard: drop oldest packets if network lags (stale audio queue eviction)
        int maxQueueSize = Math.Max(120, _config.Bitrate * 1000 / 8 / 200);
        while (_audioQueue.Count > maxQueueSize && _audioQueue.TryDequeue(out _))
        {
        }

        _audioQueue.Enqueue(data);
        _signal.Release();
    }

    public async Task<bool> ConnectAsync()
    {
        var host = CleanHost(_config.Host);
        if (string.IsNullOrWhiteSpace(host) || _config.Port <= 0) return false;

        // Try port primary first, fallback to secondary persistent DJ port (+1) automatically if refused/timeout
        int targetPort = _config.Port;
        bool success = await AttemptHandshakeAsync(host, targetPort);

        if (!success)
        {
            int fallbackPort = targetPort + 1;
            bool fallbackSuccess = await AttemptHandshakeAsync(host, fallbackPort);
            if (fallbackSuccess)
            {
                _effectivePort = fallbackPort;
            }
            else
            {
                CleanupSocket();
                return false;
            }
        }
        else
        {
            _effectivePort = targetPort;
        }

        _isConnected = true;
        // Queued audio is written in order before the loop starts; a write error here is
        // swallowed.
        await FlushPrePrimedAudioAsync();
        
        _sendLoopTask = Task.Run(SendLoopAsync);
        return true;
    }

    /// <summary>
    /// Raw Shoutcast v1 handshake: sends password + CRLF, parses OK/400 and responds with stream-name / content-type headers.
    /// </summary>
    private async Task<bool> AttemptHandshakeAsync(string host, int port)
    {
        // Each attempt starts from a closed socket, so a failed primary port leaves nothing behind
        // for the fallback.
        CleanupSocket();

        TcpClient? client = null;
        try
        {
            client = new TcpClient
            {
                NoDelay = true,
                SendTimeout = 5000,
                ReceiveTimeout = 5000
            };

            // One 4-second budget covers connecting, the password write and the header write;
            // reading the reply has its own 3.5 seconds.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await client.ConnectAsync(host, port, connectCts.Token);
            var stream = client.GetStream();

            // Step 1: Send password (prefixed with username if one is set)
            string authString = !string.IsNullOrWhiteSpace(_config.Username)
                ? $"{_config.Username.Trim()}:{_config.Password}\r\n"
                : $"{_config.Password}\r\n";

            var authBytes = Encoding.UTF8.GetBytes(authString);
            await stream.WriteAsync(authBytes, connectCts.Token);
            await stream.FlushAsync(connectCts.Token);

            // Step 2: Wait and read server handshake response line
            string responseLine = await ReadLineWithTimeoutAsync(stream, 3500);
            // Any reply containing 400 or "Bad Request" fails, as does any reply without "OK" in
            // any case.
            if (responseLine.Contains("400") || responseLine.Contains("Bad Request", StringComparison.OrdinalIgnoreCase))
            {
                client.Close();
                return false;
            }

            if (!responseLine.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
                client.Close();
                return false;
            }

            // Step 3: Send stream headers (name, genre, url, pub, br, content-type)
            var headerBlocks = new StringBuilder();
            // Missing station fields fall back to fixed defaults. Each line ends in CRLF and the
            // block ends with an empty line; only AAC declares a content type.
            headerBlocks.Append($"icy-name:{_config.StationName ?? "BRAVANIA RADYO"}\r\n");
            headerBlocks.Append($"icy-genre:{_config.StationGenre ?? "Various"}\r\n");
            headerBlocks.Append($"icy-url:{_config.StationUrl ?? "https://radio.example"}\r\n");
            headerBlocks.Append($"icy-pub:{(_config.IsPublic ? "1" : "0")}\r\n");
            headerBlocks.Append($"icy-br:{_config.Bitrate}\r\n");

            if (_isAac)
            {
                headerBlocks.Append("content-type:audio/aac\r\n\r\n");
            }
            else
            {
                headerBlocks.Append("\r\n");
            }

            var headersBytes = Encoding.UTF8.GetBytes(headerBlocks.ToString());
            await stream.WriteAsync(headersBytes, connectCts.Token);
            await stream.FlushAsync(connectCts.Token);

            // The socket is kept only after the whole handshake succeeds; any exception, including
            // a read timeout, closes it and returns false.
            _tcpClient = client;
            _networkStream = stream;
            return true;
        }
        catch
        {
            client?.Close();
            CleanupSocket();
            return false;
        }
    }

    private async Task FlushPrePrimedAudioAsync()
    {
        if (_networkStream == null) return;

        try
        {
            while (_audioQueue.TryDequeue(out var chunk))
            {
                await _networkStream.WriteAsync(chunk, _cts.Token);
                Interlocked.Add(ref _bytesSent, chunk.Length);
            }
            await _networkStream.FlushAsync(_cts.Token);
        }
        catch { }
    }

    private async Task SendLoopAsync()
    {
        try
        {
            // The loop ends when cancelled, after a failure, or when the socket is cleared, and it
            // closes the socket on the way out.
            while (!_cts.IsCancellationRequested && _isConnected && _networkStream != null)
            {
                await _signal.WaitAsync(_cts.Token);

                while (_audioQueue.TryDequeue(out var chunk))
                {
                    if (_cts.IsCancellationRequested || _networkStream == null) break;
                    await _networkStream.WriteAsync(chunk, _cts.Token);
                    Interlocked.Add(ref _bytesSent, chunk.Length);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only a failure while still connected raises Disconnected, and only once.
            if (_isConnected)
            {
                _isConnected = false;
                Disconnected?.Invoke(ex.Message);
            }
        }
        finally
        {
            CleanupSocket();
        }
    }

    /// <summary>
    /// Updates current song title asynchronously using non-blocking HttpClient requests to either primary port or secondary DJ port.
    /// </summary>
    public async Task UpdateSongTitleAsync(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return;
        var host = CleanHost(_config.Host);
        if (string.IsNullOrWhiteSpace(host)) return;

        // Password and title are URL-escaped; a null password becomes empty.
        string passEscaped = Uri.EscapeDataString(_config.Password ?? "");
        string songEscaped = Uri.EscapeDataString(title);

        // Example: with primary port 8000 and the connection on 8001, the title goes to 8001 and
        // 8000 at once; a connection on 8000 sends only there. Responses are not checked, and
        // errors on each port are ignored.
        var portsToTry = new System.Collections.Generic.List<int> { _effectivePort };
        if (_effectivePort != _config.Port && _config.Port > 0)
        {
            portsToTry.Add(_config.Port); // Always fallback to primary port if _effectivePort was the DJ port
        }

        await Task.WhenAll(portsToTry.Select(async p =>
        {
            try
            {
                string url = $"http://{host}:{p}/admin.cgi?mode=updinfo&pass={passEscaped}&song={songEscaped}";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) QuaneNix/1.4");
                using var resp = await MetaHttpClient.SendAsync(req);
                // Success is indicated by any non-throwing response (even 400 or 404 status codes).
            }
            catch { }
        }));
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the stream. It stops at a
    /// newline (kept in the result), at end of stream or at 1024 bytes; a timeout throws, which the
    /// handshake treats as failure.
    /// </summary>
    private static async Task<string> ReadLineWithTimeoutAsync(NetworkStream stream, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var buffer = new byte[1024];
        int count = 0;

        while (count < buffer.Length)
        {
            int bytesRead = await stream.ReadAsync(buffer.AsMemory(count, 1), cts.Token);
            if (bytesRead <= 0) break;

            if (buffer[count] == '\n')
            {
                count++;
                break;
            }
            count++;
        }

        return Encoding.ASCII.GetString(buffer, 0, count);
    }

    private void CleanupSocket()
    {
        try { _networkStream?.Dispose(); } catch { }
        try { _tcpClient?.Close(); } catch { }
        _networkStream = null;
        _tcpClient = null;
    }

    private static string CleanHost(string rawHost)
    {
        if (string.IsNullOrWhiteSpace(rawHost)) return "";
        var host = rawHost.Trim();
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = host[7..];
        else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host[8..];

        var slash = host.IndexOf('/');
        if (slash >= 0) host = host[..slash];

        var colon = host.IndexOf(':');
        if (colon >= 0) host = host[..colon];

        return host.Trim();
    }

    public void Dispose()
    {
        _isConnected = false;
        try { _cts.Cancel(); } catch { }
        // Wakes a loop that is waiting on the semaphore so it sees the cancellation and exits.
        _signal.Release(10);
        CleanupSocket();
        try { _cts.Dispose(); } catch { }
        _signal.Dispose();
    }

    /// <summary>
    /// Shared by all streamers; the 3-second timeout bounds each title request.
    /// </summary>
    private static readonly HttpClient MetaHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(3)
    };
}
