/*
 * Finds devices on the local IPv4 networks by broadcasting a fixed ASCII query from one UDP socket
 * per usable adapter address, then turning matching replies into DeviceDiscovered events.
 * StartAsync creates the service cancellation source, binds the sockets and starts a background
 * loop that broadcasts at once and then every 15 seconds. Each socket also has its own listener
 * task, whose token is linked to that source. The map of addresses to sockets is shared by the
 * broadcast, network-change refresh and shutdown paths, and it is only changed while _clientLock
 * is held. StopAsync cancels everything, clears the source and closes every socket, after which
 * StartAsync can run again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

using NLog;

namespace RenneZa.Device.Common;

public class UDPDiscoveryService : IUDPDiscoveryService, IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free local port for each socket, so every adapter socket gets its
    /// own ephemeral port, and its listener receives whatever is sent back to that port.
    /// </summary>
    private const int LISTENING_PORT = 0;
    /// <summary>
    /// Destination port of the broadcast, used unless the environment variable supplies a parseable
    /// endpoint.
    /// </summary>
    private const int BROADCAST_PORT = 30303;
    private const string DISCOVERY_MESSAGE = "Discovery: Who is out there?";
    /// <summary>
    /// ProcessResponse drops any reply whose text does not contain this prefix.
    /// </summary>
    private const string MAC_PREFIX = "18-E8-0F";
    /// <summary>
    /// Keyed by the local adapter address each socket is bound to, so there is at most one socket
    /// per address.
    /// </summary>
    private readonly Dictionary<IPAddress, ClientInfo> _activeClients = new ();
    /// <summary>
    /// Single permit and not reentrant, so code holding it must not call anything that waits on it
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _clientLock = new(1, 1);
    /// <summary>
    /// Service-wide source that is null while stopped. Every listener token is linked to it, so
    /// cancelling it ends the broadcast loop and all listeners at once.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _disposed;
    /// <summary>
    /// Static, so all instances share one logger unless it is replaced.
    /// </summary>
    public static Logger Logger { get; set; } = LogManager.GetCurrentClassLogger();
    public event EventHandler<DiscoveredDeviceEventArgs>? DeviceDiscovered;
    /// <summary>
    /// Bind, send and receive failures are reported here rather than thrown. The one exception is
    /// StartAsync, which throws when no socket could be bound.
    /// </summary>
    public event EventHandler<ErrorEventArgs>? ExceptionOccured;

    /// <summary>
    /// True only while a source exists and is not cancelled. It also turns false when the caller's
    /// token given to StartAsync is cancelled, because the source is linked to that token.
    /// </summary>
    public bool IsRunning => _cancellationTokenSource is { IsCancellationRequested: false };

    /// <summary>
    /// Despite its name, this runs synchronously: it binds the sockets, starts the broadcast loop
    /// on the thread pool and returns without awaiting it. It throws if the service is disposed,
    /// already running, or could not bind any socket.
    /// </summary>
    public void StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (IsRunning)
        {
            throw new InvalidOperationException("Service is already running");
        }

        // Must exist before InitializeUdpClients runs, because AddUdpClientInternal links each
        // listener's token to it.
        _cancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Register for network change events
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        // Initialize and bind to all active network interfaces
        try
        {
            InitializeUdpClients();
        }
        catch
        {
            // Nothing was bound: left stopped, so a later start can try again.
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
            throw;
        }

        // Captured here so the loop keeps this token even after StopAsync sets the field to null.
        var serviceToken = _cancellationTokenSource.Token;
        _ = Task
            .Run(
                () => BroadcastLoopAsync(serviceToken),
                serviceToken
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Broadcasts at once on the first pass and then waits 15 seconds before each later pass;
    /// started at t=0, queries go out at 0, 15 and 30 s. Cancellation or disposal ends the loop,
    /// while any other failure is logged and the next round still runs.
    /// </summary>
    private async Task BroadcastLoopAsync(CancellationToken cancellationToken)
    {
        var isFirst = true;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (!isFirst)
                {
                    await Task
                        .Delay(15000, cancellationToken)
                        .ConfigureAwait(false);
                }
                isFirst = false;

                // Covers the first pass, which has no delay that would notice cancellation.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await BroadcastDiscoveryAsync()
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.Error("Exception during UDP broadcast loop: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Network events are unhooked first so that no refresh starts during shutdown. Cancelling the
    /// source stops the broadcast loop and, through the linked tokens, every listener. This method
    /// uses the source directly, so it needs a prior successful StartAsync.
    /// </summary>
    public async Task StopAsync()
    {
        // Unregister network change events
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        await _cancellationTokenSource.CancelAsync();

        // Give a moment for listeners to notice cancellation
        await Task.Delay(100);

        // Setting the field to null makes IsRunning false, so a pending refresh returns early and
        // StartAsync can run again.
        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = null;

        // Clean up UDP clients
        await CleanupUdpClientsAsync();
    }

    /// <summary>
    /// Sends one query from every bound socket in parallel. The lock is held only while copying the
    /// socket list, so a refresh may add or remove sockets while sends are still in flight.
    /// </summary>
    private async Task BroadcastDiscoveryAsync()
    {
        ThrowIfDisposed();

        if (!IsRunning)
        {
            throw new InvalidOperationException(
                "Service must be started before broadcasting"
            );
        }

        var message = Encoding.ASCII.GetBytes(DISCOVERY_MESSAGE);
        // RENNEZA_UDP_DISCOVERY_ENDPOINT points the query at another endpoint, such as stand-in
        // devices on this machine.
        var broadcastEndpoint = IPEndPoint.TryParse(
            Environment.GetEnvironmentVariable("RENNEZA_UDP_DISCOVERY_ENDPOINT") ?? "",
            out var configuredEndpoint
        )
            ? configuredEndpoint
            : new IPEndPoint(
                IPAddress.Broadcast,
                BROADCAST_PORT
            );

        // Create a snapshot of active clients to avoid holding lock during I/O
        await _clientLock.WaitAsync();
        List<ClientInfo> activeClientsSnapshot;
        try
        {
            activeClientsSnapshot = _activeClients.Values.ToList();
        }
        finally
        {
            _clientLock.Release();
        }

        // Each send handles its own errors inside its lambda, so one failing adapter does not
        // fault WhenAll or stop the other sends.
        await Task.WhenAll(
            activeClientsSnapshot.Select(async clientInfo =>
            {
                try
                {
                    await clientInfo.Client.SendAsync(
                        message,
                        message.Length,
                        broadcastEndpoint
                    );
                }
                catch (OperationCanceledException)
                {
                    // Expected during shutdown
                }
                catch (ObjectDisposedException)
                {
                    // Client was disposed during send - safe to ignore
                }
                catch (Exception ex)
                {
                    // The lock is taken again only on this failure path, after the snapshot lock
                    // was released, to check whether the socket is still registered.
                    await _clientLock.WaitAsync();
                    try
                    {
                        // A socket that a refresh removed during the send is not reported, so an
                        // adapter that has gone away raises no firewall message.
                        if (clientInfo.Client?.Client?.LocalEndPoint is IPEndPoint localEndPoint
                            && _activeClients.ContainsKey(localEndPoint.Address))
                        {
                            var netEx = new Exception($"Unable to send discovery on {localEndPoint.Address} - {ex.Message}. " +
                                $"Please ensure your firewall is not blocking outbound UDP traffic for port {BROADCAST_PORT}."
                            );
                            ExceptionOccured?.Invoke(this, new ErrorEventArgs(netEx));
                        }
                    }
                    finally
                    {
                        _clientLock.Release();
                    }
                }
            })
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Called only from StartAsync. It holds the lock synchronously while binding each address.
    /// Addresses that fail are reported through ExceptionOccured and skipped, and the call throws
    /// only when no adapter address exists or none could be bound.
    /// </summary>
    private void InitializeUdpClients()
    {
        var activeInterfaces = GetActiveIPv4Interfaces();

        if (activeInterfaces.Count == 0)
        {
            throw new InvalidOperationException(
                "No active network cards found. Check network connectivity, ensure that this program is not firewalled."
            );
        }

        _clientLock.Wait();
        try
        {
            foreach (var ipAddress in activeInterfaces)
            {
                AddUdpClientInternal(ipAddress);
            }

            // Ensure at least one client is bound
            if (_activeClients.Count == 0)
            {
                // If three addresses are found and all three fail to bind, three ExceptionOccured
                // events are raised and then this exception is thrown.
                throw new InvalidOperationException(
                    "Failed to bind to any active network interfaces."
                );
            }
        }
        finally
        {
            _clientLock.Release();
        }
    }

    /// <summary>
    /// The caller must hold _clientLock. Binds one broadcast-enabled socket to the address and
    /// starts its listener, leaving an address that is already present alone. On failure the socket
    /// is disposed, nothing is stored, and the error is logged and raised rather than thrown, so a
    /// later refresh tries that address again.
    /// </summary>
    private void AddUdpClientInternal(IPAddress ipAddress)
    {
        if (_activeClients.ContainsKey(ipAddress))
        {
            return;
        }

        UdpClient? client = null;
        try
        {
            client = new UdpClient(new IPEndPoint(ipAddress, LISTENING_PORT))
            {
                EnableBroadcast = true,
                MulticastLoopback = false
            };
            client.Client.ReceiveTimeout = 5000; // 5 seconds timeout for receive
            client.Client.SendTimeout = 5000; // 5 seconds timeout for send

            // Create a cancellation token source for this specific client's listener
            var cts = CancellationTokenSource.CreateLinkedTokenSource(
                _cancellationTokenSource!.Token
            );

            // Each socket gets its own source, so RemoveUdpClientInternalAsync can stop one
            // listener without touching the others, while cancelling the service source still
            // stops all of them.
            var clientInfo = new ClientInfo
            {
                Client = client,
                ListenerCts = cts,
                ListenerTask = Task.Run(async () =>
                {
                    await ListenForResponsesAsync(client, cts.Token)
                        .ConfigureAwait(false);
                }, cts.Token)
            };

            // Stored only after the socket and listener exist, so a failure above leaves no entry
            // behind.
            _activeClients[ipAddress] = clientInfo;
            Logger.Debug($"Added UDP client for network adapter: {ipAddress}");
        }
        catch (Exception ex)
        {
            // Null when the UdpClient constructor itself threw.
            client?.Dispose();
            var netEx = new Exception($"Failed to create UDP client for {ipAddress} - {ex.Message}. " +
                "Please ensure your firewall is not blocking inbound UDP traffic."
            );
            Logger.Error($"Failed to bind to IP address {ipAddress}: {ex.Message}");
            ExceptionOccured?.Invoke(this, new ErrorEventArgs(netEx));
        }
    }

    /// <summary>
    /// Never throws: enumeration errors are logged and whatever was collected is returned, which
    /// may be empty. It keeps only IPv4, non-loopback, non-link-local addresses of adapters that
    /// are up and are neither loopback nor tunnel adapters.
    /// </summary>
    private static List<IPAddress> GetActiveIPv4Interfaces()
    {
        var activeIPv4Addresses = new List<IPAddress>();

        try
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            if (networkInterfaces.Length == 0)
            {
                return activeIPv4Addresses;
            }

            foreach (var adapter in networkInterfaces)
            {
                // Check if interface is operational (up and running)
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                // Skip loopback interfaces (127.0.0.1)
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                // Check if interface supports IPv4
                if (!adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    continue;
                }

                // Skip tunnel/teredo interfaces
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                // Skip adapters described as virtual, except VMware, VirtualBox and Hyper-V ones
                if (adapter.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                    !adapter.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) &&
                    !adapter.Description.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) &&
                    !adapter.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                {
                    // A description containing "Virtual" alone is skipped, while one that also
                    // contains "Hyper-V" is kept.
                    continue;
                }

                // Get IPv4 addresses from this interface
                try
                {
                    var ipProperties = adapter.GetIPProperties();
                    var ipv4Addresses = ipProperties.UnicastAddresses
                        .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork &&
                                     !IPAddress.IsLoopback(ua.Address)) // Additional check for loopback IP addresses
                        .Select(ua => ua.Address);

                    foreach (var ipAddress in ipv4Addresses)
                    {
                        // Additional check: skip if it's a link-local address (169.254.x.x - APIPA)
                        var ipString = ipAddress.ToString();
                        if (ipString.StartsWith("169.254."))
                        {
                            // APIPA address - might be from a virtual adapter
                            continue;
                        }

                        activeIPv4Addresses.Add(ipAddress);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here skips only this adapter, and the remaining adapters are still
                    // checked.
                    Logger.Warn("Error getting IP properties for adapter " + adapter.Name + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to enumerate network interfaces: " + ex.Message);
        }

        return activeIPv4Addresses;
    }

    /// <summary>
    /// Both handlers start a refresh in the background and return at once. Several changes close
    /// together can start several refreshes; their changes to the map are serialised by the lock,
    /// and each one compares the adapters it sees with the map.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        Logger.Info("Network address change detected, refreshing UDP clients...");
        _ = Task.Run(async () =>
        {
            await RefreshUdpClientsAsync()
                    .ConfigureAwait(false);
        });
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Logger.Info($"Network availability changed (Available: {e.IsAvailable}), refreshing UDP clients...");
        _ = Task.Run(async () =>
        {
            await RefreshUdpClientsAsync()
                    .ConfigureAwait(false);
        });
    }

    private async Task RefreshUdpClientsAsync()
    {
        if (!IsRunning)
        {
            return;
        }

        try
        {
            var currentActiveInterfaces = GetActiveIPv4Interfaces();
            var currentAddresses = new HashSet<IPAddress>(currentActiveInterfaces);

            // The lock stays held across each removal, and each removal may wait up to 2 seconds
            // for its listener.
            await _clientLock.WaitAsync();
            try
            {
                // Remove clients for interfaces that no longer exist
                var removedAddresses = _activeClients.Keys
                    .Where(ip => !currentAddresses.Contains(ip))
                    .ToList();

                foreach (var ipAddress in removedAddresses)
                {
                    await RemoveUdpClientInternalAsync(ipAddress);
                }

                // Add clients for new interfaces
                var newAddresses = currentAddresses
                    .Where(ip => !_activeClients.ContainsKey(ip))
                    .ToList();

                foreach (var ipAddress in newAddresses)
                {
                    AddUdpClientInternal(ipAddress);
                }

                if (removedAddresses.Count > 0)
                {
                    Logger.Debug("Removed UDP clients of disconnected network adapters: " + string.Join(", ", removedAddresses));
                }

                if (newAddresses.Count > 0)
                {
                    Logger.Debug("Added UDP clients of new network adapters: " + string.Join(", ", newAddresses));
                }
            }
            finally
            {
                _clientLock.Release();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error refreshing UDP clients: " + ex.Message);
        }
    }

    /// <summary>
    /// The caller must hold _clientLock. Cancels the listener, waits at most 2 seconds for it, then
    /// closes the socket and removes the entry. An unknown address does nothing, and if any step
    /// throws, the error is logged and the entry stays in the map.
    /// </summary>
    private async Task RemoveUdpClientInternalAsync(IPAddress ipAddress)
    {
        if (!_activeClients.TryGetValue(ipAddress, out var clientInfo))
        {
            return;
        }

        try
        {
            // Cancel the listener task
            await clientInfo.ListenerCts.CancelAsync();

            // Wait for the listener task to complete (with a timeout)
            try
            {
                await clientInfo.ListenerTask.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                // Task didn't complete in time, continue with cleanup
            }
            catch
            {
                // Ignore other exceptions during task wait
            }

            // Close and dispose the client
            clientInfo.Client.Close();
            clientInfo.Client.Dispose();
            clientInfo.ListenerCts.Dispose();

            _activeClients.Remove(ipAddress);
            Logger.Info($"Removed UDP client for disconnected network adapter: {ipAddress}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Error removing UDP client for {ipAddress}: {ex.Message}");
        }
    }

    /// <summary>
    /// One loop runs per socket until its token is cancelled. Each datagram is handled by
    /// ProcessResponse on this loop, so a slow DeviceDiscovered handler delays the next receive on
    /// that socket. Socket errors while still running are skipped, and any other exception is
    /// logged, raised and ends only this listener.
    /// </summary>
    private async Task ListenForResponsesAsync(
        UdpClient client,
        CancellationToken cancellationToken
    )
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await client
                    .ReceiveAsync(cancellationToken)
                    .ConfigureAwait(false);

                ProcessResponse(
                    result.RemoteEndPoint.Address,
                    result.Buffer
                );
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException ex)
            {
                // Past this check, cancellation was already requested, so the socket error is
                // reported and the listener ends.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Continue on socket errors (timeout, etc.)
                    Debug.WriteLine(
                        $"Socket exception while listening for responses on {client.Client.LocalEndPoint}: {ex.Message}. Continuing to listen..."
                    );
                    continue;
                }

                //repackage the exception with a more meaningful message for the event consumer
                var netEx = new Exception($"Unable to receive data from {client.Client.LocalEndPoint}. " +
                    "Please ensure your firewall is not blocking inbound UDP traffic."
                );
                ExceptionOccured!.Invoke(this, new ErrorEventArgs(netEx));
                break;
            }
            catch (Exception ex)
            {
                //a single bad message should not kill the loop, but other exceptions may still indicate more serious issues
                Logger.Error("UDP recieve exception - " + ex.Message);
                ExceptionOccured!.Invoke(this, new ErrorEventArgs(ex));
                break;
            }
        }
    }

    /// <summary>
    /// Decodes the datagram as ASCII and keeps it only if it contains the MAC prefix and "RC-4" or
    /// "RC4", parses successfully and yields a non-empty MAC. Exceptions thrown by DeviceDiscovered
    /// handlers are caught and logged here as well, because the event is raised inside this try.
    /// </summary>
    private void ProcessResponse(IPAddress remoteAddress, byte[] data)
    {
        try
        {
            var response = Encoding.ASCII.GetString(data);
            if (!response.Contains(MAC_PREFIX))
            {
                return;
            }

            if (!response.Contains("RC-4") && !response.Contains("RC4"))
            {
                return;
            }

            var device = ParseDeviceResponse(remoteAddress, response);
            if (device == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(device.MACAddress))
            {
                return;
            }
            OnDeviceDiscovered(new DiscoveredDeviceEventArgs { Device = device });
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to parse UDP response: " + Encoding.ASCII.GetString(data) + " - " + ex.Message);
            // Ignore invalid messages
        }
    }

    /// <summary>
    /// Needs at least four lines separated by CRLF or LF, holding port, display name and MAC, and
    /// reads only the first three. "8080\r\nLobby\r\n18-E8-0F-01-02-03\r\nX" gives port 8080, name
    /// Lobby and MAC 18:E8:0F:01:02:03. A first line that is not a number falls back to port 80,
    /// and Family is always "RC4A" whatever the reply says.
    /// </summary>
    private DiscoveredDevice? ParseDeviceResponse(
        IPAddress ipAddress,
        string response
    )
    {
        try
        {
            var normalizedResponse = response.Replace("\r\n", "\n");
            var lines = normalizedResponse.Split('\n');
            // "80\nLobby\n18-E8-0F-01-02-03" splits into three lines and is dropped, but the same
            // text with a trailing newline splits into four (the last one empty) and is accepted.
            if (lines.Length < 4)
            {
                return null;
            }

            if (!int.TryParse(lines[0].Trim(), out var port))
            {
                port = 80;
            }
            var displayName = lines[1].Trim();
            var mac = lines[2].Trim();

            return new DiscoveredDevice
            {
                DisplayName = displayName,
                Family = "RC4A",
                Port = port,
                MACAddress = mac.Replace("-", ":"),
                IPAddress = ipAddress.ToString(),
                Status = DeviceStatus.Discovered,
                LastSeen = DateTime.Now
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Under the lock, cancels every listener, waits for all of them in parallel for up to 2
    /// seconds each, then closes and disposes every socket and empties the map. Failures on one
    /// client are ignored so they cannot block cleanup of the rest.
    /// </summary>
    private async Task CleanupUdpClientsAsync()
    {
        await _clientLock.WaitAsync();
        try
        {
            // Cancel all listener tasks
            var listenerTasks = new List<Task>();
            foreach (var clientInfo in _activeClients.Values)
            {
                try
                {
                    await clientInfo.ListenerCts.CancelAsync();
                    listenerTasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            await clientInfo.ListenerTask.WaitAsync(TimeSpan.FromSeconds(2));
                        }
                        catch
                        {
                            // Ignore timeout/cancellation errors
                        }
                    }));
                }
                catch
                {
                    // Ignore errors during cancellation
                }
            }

            // Wait for all listener tasks to complete (with individual timeouts)
            if (listenerTasks.Count > 0)
            {
                await Task.WhenAll(listenerTasks);
            }

            // Close and dispose all clients
            foreach (var clientInfo in _activeClients.Values)
            {
                try
                {
                    clientInfo.Client?.Close();
                    clientInfo.Client?.Dispose();
                    clientInfo.ListenerCts?.Dispose();
                }
                catch
                {
                    // Ignore errors during cleanup
                }
            }

            _activeClients.Clear();
        }
        finally
        {
            _clientLock.Release();
        }
    }

    private void OnDeviceDiscovered(DiscoveredDeviceEventArgs e)
    {
        // Raised synchronously on the listener loop that received the reply.
        DeviceDiscovered?.Invoke(this, e);
    }

    private void ThrowIfDisposed()
    {
        // Set only by Dispose; this check stops StartAsync and broadcasting once the service is
        // disposed.
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(UDPDiscoveryService));
        }
    }

    /// <summary>
    /// Marks the service disposed and unhooks events synchronously. The stop runs in the background
    /// without being awaited, and any failure there is swallowed; the lock is disposed after it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a second Dispose returns at once and any later StartAsync throws.
        _disposed = true;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        // Fire and forget discovery is stopping
        _ = Task.Run(async () =>
        {
            try
            {
                await StopAsync();
            }
            catch (Exception)
            {
                // Ignore errors during disposal
            }
            // Disposed only after StopAsync has finished or failed, because its cleanup waits on
            // this lock.
            _clientLock.Dispose();
        });

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Holds one bound socket together with its listener's source and task, and
    /// AddUdpClientInternal sets all three together.
    /// </summary>
    private class ClientInfo
    {
        public UdpClient Client { get; set; } = null!;
        public CancellationTokenSource ListenerCts { get; set; } = null!;
        public Task ListenerTask { get; set; } = null!;
    }
}
