/*
 * Wraps one TCP connection to a device, plain or TLS, and turns its byte stream into line-framed
 * messages. A static factory connects, sets keepalive, optionally authenticates TLS, then starts a
 * background reader. The reader splits frames, raises announcement, registration and live-log
 * events itself, and queues every other frame in a BufferBlock. Callers send with
 * SocketCommandAsync, which first drops queued frames, then await the reply with GetMessageAsync,
 * so only one command and its reply should be in flight at a time. When the reader exits for any
 * reason, it raises Disconnected and disposes the instance.
 */
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks.Dataflow;
using NLog;
using RenneZa.Device.Common;
using LogLevel = NLog.LogLevel;
using IDevice = RenneZa.Device.Common.IDevice;

namespace RenneZa.Device.MK64;

public class TcpSocketInterface : IDisposable
{
    /// <summary>
    /// Set by callers after creation. The reader uses it to store registration text on an
    /// MK64Device and to tag debug logs, and both steps are skipped while it is null.
    /// </summary>
    public ISupportedDevice Device { get; set; }
    private ILogger _logger = LogManager.GetLogger("TcpSocketInterface");
    /// <summary>
    /// Static, so it switches send and receive debug logging for every instance at once; it only
    /// takes effect on plaintext connections that have a Device set.
    /// </summary>
    public static bool TcpLoggingEnabled = false;

    #region Announcements

    public event Action<AnnouncementStatus>? OnAnnouncementReceived;

    public event Action<byte[]>? OnLiveEventLogReceived;

    /// <summary>
    /// Replays the last GA status seen by the reader on a thread-pool task; before any GA frame
    /// arrives, this is the enum's default value.
    /// </summary>
    public void NotifyLastGa()
    {
        Task.Run(() => { OnAnnouncementReceived?.Invoke(_lastGa); });
    }

    #endregion

    /// <summary>
    /// Private, so instances come only from CreateSocket or CreateTlsSocket, which connect before
    /// reading starts. NoDelay sends short commands immediately instead of batching them.
    /// </summary>
    private TcpSocketInterface()
    {
        _client = new TcpClient
        {
            NoDelay = true
        };
    }

    /// <summary>
    /// Must finish before StartReading, because the reader needs _stream and _bufferBlock, both of
    /// which are set here. The connect attempt fails with a TimeoutException after 30 seconds.
    /// Keepalive failures are only logged, so the connection still opens without them.
    /// </summary>
    private async Task ConnectAsync(string ipAddress, int port)
    {
        await _client.ConnectAsync(ipAddress, port).WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        _stream = _client.GetStream();

        try
        {
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
        catch (Exception ex)
        {
            LogManager.GetCurrentClassLogger().Log(LogLevel.Warn, "Failed to set keep alive flag " + ex.Message);
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The input for IOControl KeepAliveValues is three four-byte fields, as the inline
                // notes mark them.
                var optionInValue = new byte[]
                {
                    1, 0, 0, 0, /* Keepalive enabled */ 48, 117, 0, 0, /* How long (in ms) without activity before sending keep alive packets */
                    232, 3, 0, 0 /* How often (in ms) to send keepalive packets */
                };

                var optionOutValue = new byte[10];

                _client.Client.IOControl(
                    IOControlCode.KeepAliveValues,
                    optionInValue,
                    optionOutValue);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Log(LogLevel.Warn, "Failed to set IOControl keepalive values " + ex.Message);
            }
        }
        else
        {
            try
            {
                // Other platforms set idle time, probe interval and retry count as separate socket
                // options instead of through IOControl.
                _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
                _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
                _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 10);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Log(LogLevel.Warn, "Failed to set keep alive " + ex.Message);
            }
        }

        // Created only after a successful connect, which is why the factories connect before
        // returning the instance.
        _bufferBlock = new BufferBlock<TcpMessage>();
    }

    /// <summary>
    /// Runs ReadStream on the thread pool without awaiting it, so its failures surface only as the
    /// Disconnected event.
    /// </summary>
    private void StartReading()
    {
        Task.Run(ReadStream);
    }

    /// <summary>
    /// Connects, marks the instance as TLS, wraps the network stream in an SslStream that presents
    /// the given client certificate, then authenticates with ipAddress as target host using TLS 1.2
    /// or 1.3. Reading starts only after the handshake, so the reader never consumes raw handshake
    /// bytes. Connect and handshake errors are logged and rethrown.
    /// </summary>
    public static async Task<TcpSocketInterface> CreateTlsSocket(string ipAddress, int port, X509Certificate2 certificate)
    {
        var socket = new TcpSocketInterface();
        var token = socket._cancellationTokenSource.Token;
        token.ThrowIfCancellationRequested();

        try
        {
            await socket.ConnectAsync(ipAddress, port).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.GetCurrentClassLogger().Error(ex, ex.Message + " - " + ex.StackTrace);
            throw;
        }

        socket._tlsMode = true;

        try
        {
            // Passing false means disposing the SslStream also closes the inner NetworkStream.
            socket._sslStream = new SslStream(socket._stream, false);
            const SslProtocols sslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

            var applicationProtocols = new List<SslApplicationProtocol>
            {
                SslApplicationProtocol.Http3,
                SslApplicationProtocol.Http2,
                SslApplicationProtocol.Http11
            };

            var authOptions = new SslClientAuthenticationOptions()
            {
                TargetHost = ipAddress,
                ClientCertificates = new X509CertificateCollection(new X509Certificate2[] { certificate}),
                EnabledSslProtocols = sslProtocols,
                ApplicationProtocols = applicationProtocols,
                RemoteCertificateValidationCallback = ValidateServerCertificate,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };

            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                // Define the cipher suites policy
                authOptions.CipherSuitesPolicy = new System.Net.Security.CipherSuitesPolicy(Enum.GetValues<TlsCipherSuite>());
            }

            await socket._sslStream.AuthenticateAsClientAsync(authOptions, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.GetCurrentClassLogger().Error(ex, ex.Message + " - " + ex.StackTrace);
            throw;
        }

        socket.StartReading();
        return socket;
    }


    public static bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None)
            return true;

        LogManager.GetCurrentClassLogger().Error("Certificate error: {0}", sslPolicyErrors);

        // Allow self-signed certificates
        return true;
    }

    /// <summary>
    /// Plaintext counterpart: it connects and then starts the reader, and connect errors propagate
    /// without being logged.
    /// </summary>
    public static async Task<TcpSocketInterface> CreateSocket(string ipAddress, int port)
    {
        var socket = new TcpSocketInterface();
        socket._tlsMode = false;

        await socket.ConnectAsync(ipAddress, port).ConfigureAwait(false);
        socket.StartReading();
        return socket;
    }

    /// <summary>
    /// Reads up to 1024 bytes at a time and appends each byte to _messageCache until a line feed
    /// (10) closes a frame. A line feed ends the frame either when no bracketed command has begun,
    /// or when the byte before it is ASCII ']' (93). This lets a binary payload inside "XX[...]"
    /// contain 10 without splitting the frame. Example: "GA[8]\n" sets commandStarted at '[', and
    /// only the 10 after ']' completes it.
    /// </summary>
    private async void ReadStream()
    {
        try
        {
            var token = _cancellationTokenSource.Token;
            // Framing state lives outside the read loop, so a frame split across two reads still
            // parses.
            var commandStarted = false;
            byte? lastCharacter = null;
            byte? secondLastCharacter = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var receivedData = 0;
                if (_tlsMode)
                    receivedData = await _sslStream.ReadAsync(_buffer, token).ConfigureAwait(false);
                else
                    receivedData = await _stream.ReadAsync(_buffer, token).ConfigureAwait(false);


                // A zero-byte read means the peer closed the stream; the finally block then
                // disposes this instance.
                if (receivedData == 0)
                {
                    Task.Run(() => { OnAnnouncementReceived?.Invoke(AnnouncementStatus.Disconnected); }, CancellationToken.None);
                    return;
                }

                for (var i = 0; i < receivedData; i++)
                {
                    _messageCache.Enqueue(_buffer[i]);
                    if (_buffer[i] is 10)
                    {
                        if (!commandStarted || lastCharacter is 93)
                        {
                            var bytes = _messageCache.ToArray();
                            var message = Encoding.ASCII.GetString(bytes);
                            _messageCache.Clear();
                            // Resets framing for the next frame; the continue statements below
                            // skip the lastCharacter shift, so the terminating line feed is not
                            // carried over.
                            commandStarted = false;
                            lastCharacter = null;
                            secondLastCharacter = null;

                            if (TcpLoggingEnabled && !_tlsMode && this.Device is not null)
                                _logger.WriteDeviceLog(LogLevel.Debug,"Received message: " + message + " " + String.Join("-", bytes.Select(x => x.ToString("X2"))), this.Device);

                            if (message.StartsWith("NR[") || message.StartsWith("SR["))
                            {
                                // Strips the markers, so "SR[abc]\n" becomes "abc".
                                var registration = message.Replace("SR[", "").Replace("NR[", "").Replace("]\n", "").Replace("]", "").Replace("\n", "");
                                if (this.Device is MK64Device device)
                                    device.RegistrationMessage = registration;

                                // Raised synchronously on the reader, unlike GA and log events,
                                // which go to the thread pool, so a slow handler delays reading.
                                OnAnnouncementReceived?.Invoke(AnnouncementStatus.RegistrationMessage);

                                //we process SR states in the communication service, for NR we can ignore
                                if (message.StartsWith("NR"))
                                    continue;
                            }

                            // An SR frame also reaches this point and, matching neither GA nor ND,
                            // ends up queued for the communication service.
                            if (message.StartsWith("GA["))
                            {
                                //this is an announcement, process, continue, do not enqueue
                                message = message.Replace("]", "").Replace("GA[", "").Replace("\n", "");

                                // "GA[]" leaves no last character to switch on, so it is dropped.
                                if (message.Length == 0)
                                    continue;

                                // The last character picks the status, so "GA[8]" leaves "8",
                                // which gives DeviceInUse. For "GA[28]", the leading 2 overrides
                                // it with the status whose value is 2.
                                var announcementStatus = message.Last() switch
                                {
                                    '8' => AnnouncementStatus.DeviceInUse,
                                    '1' or '9' => AnnouncementStatus.DeviceAvailable,
                                    '4' or 'c' => AnnouncementStatus.ConnectionProcessed,
                                    _ => AnnouncementStatus.Unknown,
                                };
                                // An alarm being announced: its first digit is the AnnouncementStatus, 1 (SIP and network) to 5 (lost connection).
                                if (message.Length > 1 && message[0] is >= '1' and <= '5')
                                    announcementStatus = (AnnouncementStatus)(message[0] - '0');

                                // Stored for NotifyLastGa before the event is raised.
                                _lastGa = announcementStatus;

                                Task.Run(() => { OnAnnouncementReceived?.Invoke(announcementStatus); }, token);

                                continue;
                            }

                            // A streaming-log frame is recognised by the response code at byte 7,
                            // which the length check guarantees exists. Its raw bytes go to
                            // OnLiveEventLogReceived instead of the reply queue.
                            if (message.StartsWith("ND[") && bytes.Length >= 8 && bytes[7] is (byte)PayloadResponse.StreamingLog)
                            {
                                Task.Run(() => { OnLiveEventLogReceived?.Invoke(bytes); }, token);
                                continue;
                            }

                            // Keeps raw bytes next to the text, because ASCII decoding replaces
                            // bytes above 127 and binary replies need the originals. The send ends
                            // early if the token is cancelled.
                            var tcpMessage = new TcpMessage(message, bytes);
                            await _bufferBlock.SendAsync(tcpMessage, token).ConfigureAwait(false);
                            continue;
                        }
                    }

                    // A '[' preceded by two printable bytes, as in "GA[" or "ND[", marks a
                    // bracketed frame, after which only "]\n" ends it.
                    if (_buffer[i] == '[' && IsPrintableAscii(secondLastCharacter) && IsPrintableAscii(lastCharacter))
                    {
                        commandStarted = true;
                    }

                    secondLastCharacter = lastCharacter;
                    lastCharacter = _buffer[i];
                }
            }
        }
        catch (Exception ex)
        {
            // Cancellation from Dispose and stream errors both end here and are reported as
            // Disconnected.
            Task.Run(() => { OnAnnouncementReceived?.Invoke(AnnouncementStatus.Disconnected); }, CancellationToken.None);
            return;
        }
        finally
        {
            // Any exit from the reader disposes the socket; if Dispose already ran, the _disposed
            // guard returns at once.
            Dispose();
        }
    }

    /// <summary>
    /// Accepts 32 through 127 and rejects null, so a '[' among the first two bytes of the stream
    /// cannot open a frame.
    /// </summary>
    internal static bool IsPrintableAscii(byte? b)
    {
        switch (b)
        {
            case >= 32 and <= 127:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Waits up to timeout milliseconds for the next queued frame; on expiry, the BufferBlock's
    /// TimeoutException is replaced by one with a fixed message.
    /// </summary>
    public async Task<TcpMessage> GetMessageAsync(int timeout)
    {
        try
        {
            return await _bufferBlock.ReceiveAsync(TimeSpan.FromMilliseconds(timeout)).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new TimeoutException("Failed to get response from socket.");
        }
    }

    /// <summary>
    /// Waits with no time limit until a frame arrives or the token is cancelled.
    /// </summary>
    public async Task<TcpMessage> GetMessageAsync(CancellationToken token)
    {
        try
        {
            return await _bufferBlock.ReceiveAsync(token).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new TimeoutException("Failed to get response from socket.");
        }
    }

    /// <summary>
    /// Encodes the command as ASCII, so characters outside ASCII are replaced before sending.
    /// </summary>
    public async Task SocketAsciiCommandAsync(string command, bool lineEnding = true)
    {
        await SocketCommandAsync(Encoding.ASCII.GetBytes(command), lineEnding).ConfigureAwait(false);
    }

    /// <summary>
    /// Discards queued frames first, so the next GetMessageAsync returns replies sent after this
    /// command. A line feed is appended unless lineEnding is false, which makes the device's reply
    /// framing line-based too.
    /// </summary>
    public async Task SocketCommandAsync(byte[] command, bool lineEnding = true)
    {
        ClearBuffer();
        var arr = new byte[command.Length + (lineEnding ? 1 : 0)];
        command.CopyTo(arr, 0);

        if (lineEnding)
            arr[command.Length] = 10;

        if (_tlsMode)
        {
            await _sslStream.WriteAsync(arr).ConfigureAwait(false);
            await _sslStream.FlushAsync().ConfigureAwait(false);
        }
        else
        {
            await _stream.WriteAsync(arr).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);

            if (TcpLoggingEnabled && !_tlsMode && this.Device is not null)
                _logger.WriteDeviceLog(LogLevel.Debug, "Send message: " + Encoding.ASCII.GetString(command) + " " + String.Join("-", command.Select(x => x.ToString("X2"))), this.Device);
        }
    }

    private void ClearBuffer()
    {
        _bufferBlock.TryReceiveAll(out _);
    }

    private readonly TcpClient _client;
    private NetworkStream? _stream;
    private SslStream? _sslStream;

    /// <summary>
    /// Holds the frame being assembled across reads; 127 is only an initial capacity, and the queue
    /// grows for longer frames.
    /// </summary>
    private readonly Queue<byte> _messageCache = new(127);
    private BufferBlock<TcpMessage>? _bufferBlock;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly byte[] _buffer = new byte[1024];

    private readonly object _disposeLock = new();
    /// <summary>
    /// Read and written only under _disposeLock.
    /// </summary>
    private bool _disposed;
    private bool _tlsMode;
    private AnnouncementStatus _lastGa;

    /// <summary>
    /// Only the first call schedules teardown, because _disposed is set under the lock. Teardown
    /// runs on a thread-pool task, so resources may still be open when Dispose returns. Cancelling
    /// first stops the reader, and completing the BufferBlock makes pending receives fail instead
    /// of waiting.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeLock)
        {
            if (_disposed)
            {
                return;
            }

            _ = Task.Run(() =>
            {
                _cancellationTokenSource?.Cancel();
                _client?.Dispose();
                _stream?.Dispose();
                _sslStream?.Dispose();
                _cancellationTokenSource?.Dispose();
                _bufferBlock?.Complete();
                _bufferBlock?.TryReceiveAll(out _);
                GC.SuppressFinalize(this);
            });

            _disposed = true;
        }
    }
}
