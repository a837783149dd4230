/*
 * Decides whether this machine may run under a LAN-shared license, and coordinates that decision
 * between machines on the same network. One machine acts as admin: it keeps a per-license JSON
 * device registry on disk, answers UDP discovery datagrams, and accepts TCP "upsert-device"
 * requests. Other machines find the admin, register with it, and cache a lease file that can stand
 * in for the admin for a while. EvaluateAsync is the entry point. It serializes work through one
 * semaphore, caches the result briefly and leaves the display state in _lastOverview. A background
 * heartbeat repeats the evaluation, and the admin role starts or stops the listener sockets.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace QuateVel.Licensing;

public sealed class LicenseNetworkCoordinator
{
    /// <summary>
    /// UDP port the admin host binds in EnsureHostStartedAsync and clients target in
    /// DiscoverAdminEndpointAsync.
    /// </summary>
    private const int DiscoveryPort = 45147;
    /// <summary>
    /// TCP port of the admin's control channel, which carries one JSON request line and one JSON
    /// response line per connection.
    /// </summary>
    private const int ControlPort = 45148;
    /// <summary>
    /// Evaluated once at type initialization. An unset or unparsable environment value falls back
    /// to the limited broadcast address, so discovery reaches the local subnet unless a specific
    /// address is configured.
    /// </summary>
    private static readonly IPAddress DiscoveryAddress = IPAddress.TryParse(Environment.GetEnvironmentVariable("QUATEVEL_LAN_DISCOVERY_ADDRESS"), out var address) ? address : IPAddress.Broadcast;
    /// <summary>
    /// Maximum age of a cached lease's LastValidatedUtc for grace mode: a lease validated 11 hours
    /// ago qualifies, one validated 13 hours ago does not.
    /// </summary>
    private static readonly TimeSpan DeviceGracePeriod = TimeSpan.FromHours(12);
    /// <summary>
    /// Applied both as the socket receive timeout and as the cancellation timeout for the async
    /// receive, so a discovery attempt waits about half a second for a reply.
    /// </summary>
    private static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromMilliseconds(550);
    /// <summary>
    /// Bounds the TCP connect in SendRequestAsync, because the token is passed to ConnectAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Window in which EvaluateAsync reuses _lastStatus for the same license key instead of
    /// touching files and the network again.
    /// </summary>
    private static readonly TimeSpan RefreshCacheDuration = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Single-entry lock that keeps EvaluateAsync and RemoveDeviceAsync from overlapping while they
    /// read and replace the shared fields and files.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Placeholder until the first evaluation. GetOverviewAsync and the UI-facing paths return
    /// whatever overview was last stored here.
    /// </summary>
    private LicenseNetworkOverview _lastOverview = new()
    {
        StatusText = "Ağ lisans durumu henüz yüklenmedi."
    };
    /// <summary>
    /// Result of the latest evaluation. It drives the cache, the admin check in RemoveDeviceAsync,
    /// the machine id the UDP responder compares against, and the heartbeat input.
    /// </summary>
    private LicenseRuntimeInfo? _lastStatus;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first evaluation cannot satisfy the cache window.
    /// </summary>
    private DateTime _lastRefreshUtc;
    /// <summary>
    /// License key the running listeners serve. A different key makes EnsureHostStartedAsync tear
    /// the host down and restart it.
    /// </summary>
    private string? _hostLicenseKey;
    private TcpListener? _tcpListener;
    private UdpClient? _udpResponder;
    /// <summary>
    /// Cancelling this ends both listener loops. A non-null, uncancelled instance is what
    /// EnsureHostStartedAsync treats as the host already running.
    /// </summary>
    private CancellationTokenSource? _listenerCts;
    private Task? _tcpLoopTask;
    private Task? _udpLoopTask;
    /// <summary>
    /// Background re-evaluation loop. StartHeartbeatLoop replaces it once it has finished or the
    /// license key differs.
    /// </summary>
    private Task? _heartbeatTask;

    /// <summary>
    /// Returns the launch decision for baseStatus, enriched with network role data. Unlicensed or
    /// non-LAN statuses pass straight through. Otherwise the result comes from the cache or from
    /// EvaluateCoreAsync under the gate.
    /// </summary>
    public async Task<LicenseRuntimeInfo> EvaluateAsync(LicenseRuntimeInfo baseStatus, bool forceRefresh = false)
    {
        // This early path neither takes the gate nor stamps _lastRefreshUtc, so a later
        // LAN-enabled call with the same key can still hit the cache only if the previous full
        // evaluation was recent.
        if (!baseStatus.IsLicensed || !baseStatus.EnableLanLease)
        {
            _lastStatus = baseStatus;
            _lastOverview = new LicenseNetworkOverview
            {
                IsEnabled = false,
                StatusText = baseStatus.StatusText
            };
            return baseStatus;
        }

        await _gate.WaitAsync();
        try
        {
            // Example: a call 4 seconds after a full evaluation with the same key returns the
            // cached status. At 11 seconds, or with forceRefresh, EvaluateCoreAsync runs again.
            // The key comparison is ordinal, so keys differing only in case miss the cache.
            if (!forceRefresh
                && _lastStatus != null
                && string.Equals(_lastStatus.LicenseKey, baseStatus.LicenseKey, StringComparison.Ordinal)
                && DateTime.UtcNow - _lastRefreshUtc < RefreshCacheDuration)
            {
                return _lastStatus;
            }

            // The timestamp is taken after the core finishes, so the cache window counts from
            // completion rather than from the start of the evaluation.
            var result = await EvaluateCoreAsync(baseStatus);
            _lastStatus = result;
            _lastRefreshUtc = DateTime.UtcNow;
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forces a full evaluation so the overview reflects the current network. It then returns the
    /// overview that evaluation wrote, including the disabled overview from the early-return path.
    /// </summary>
    public async Task<LicenseNetworkOverview> GetOverviewAsync(LicenseRuntimeInfo status)
    {
        await EvaluateAsync(status, forceRefresh: true);
        return _lastOverview;
    }

    /// <summary>
    /// Deletes a non-admin device from the registry on the admin machine and persists it, returning
    /// a success flag with a user message. Preconditions are checked cheaply before the gate, and
    /// the role check happens under it.
    /// </summary>
    public async Task<(bool Success, string Message)> RemoveDeviceAsync(LicenseRuntimeInfo status, string targetMachineId)
    {
        if (!status.IsLicensed || !status.EnableLanLease)
        {
            return (false, "Lisanslı ağ yönetimi etkin değil.");
        }

        if (string.IsNullOrWhiteSpace(targetMachineId))
        {
            return (false, "Kaldırılacak cihaz seçilmedi.");
        }

        await _gate.WaitAsync();
        try
        {
            // Admin role is judged from the previous evaluation's _lastStatus rather than from the
            // passed status. A removal before any full evaluation is therefore refused.
            if (_lastStatus?.IsNetworkAdmin != true || string.IsNullOrWhiteSpace(status.LicenseKey))
            {
                return (false, "Cihaz kaldırma işlemi yalnızca yönetici bilgisayarda yapılabilir.");
            }

            var registry = await LoadRegistryAsync(status.LicenseKey!);
            if (registry is null)
            {
                return (false, "Bağlı cihaz kayıtları bulunamadı.");
            }

            // Machine ids are matched case-insensitively, consistent with every registry lookup
            // here.
            var target = registry.Devices.FirstOrDefault(device => string.Equals(device.MachineId, targetMachineId, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                return (false, "Cihaz kaydı bulunamadı.");
            }

            // The admin's own record anchors the registry, so it cannot be removed this way.
            if (target.IsAdmin)
            {
                return (false, "Yönetici bilgisayar kaydı kaldırılamaz.");
            }

            registry.Devices.Remove(target);
            registry.UpdatedAtUtc = DateTime.UtcNow;
            await SaveRegistryAsync(status.LicenseKey!, registry);

            // The overview is rebuilt from the saved registry so the UI shows the reduced device
            // list without a new evaluation.
            _lastOverview = BuildOverview(_lastStatus!, registry, NetworkFingerprintService.GetCurrentProfile(), "Cihaz kaydı kaldırıldı.");
            return (true, "Cihaz kaydı kaldırıldı.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Chooses the machine's role in a fixed order. First comes admin, when the registry names this
    /// machine. Next comes a client registered through the admin, then grace mode from a fresh
    /// cached lease, then first activation when neither file exists. Anything else blocks launch.
    /// Each branch writes _lastOverview and returns a copy of baseStatus via with.
    /// </summary>
    private async Task<LicenseRuntimeInfo> EvaluateCoreAsync(LicenseRuntimeInfo baseStatus)
    {
        // The LAN profile is read once and reused by every branch, so IP and fingerprint stay
        // consistent within one evaluation.
        var profile = NetworkFingerprintService.GetCurrentProfile();

        if (string.IsNullOrWhiteSpace(baseStatus.LicenseKey))
        {
            _lastOverview = new LicenseNetworkOverview
            {
                IsEnabled = true,
                StatusText = "Lisans anahtarı okunamadı."
            };
            return baseStatus with
            {
                CanLaunch = false,
                StatusText = "Lisans anahtarı okunamadı."
            };
        }

        // Either file may be absent, unreadable or for another key; both loaders return null in
        // those cases.
        var lease = await LoadLeaseAsync(baseStatus.LicenseKey!);
        var registry = await LoadRegistryAsync(baseStatus.LicenseKey!);
        var currentMachineId = baseStatus.MachineId;

        // Admin path. The refreshed registry is saved first, then this machine's own lease, then
        // the listeners start, so discovery replies and upserts see current data.
        if (registry is not null && string.Equals(registry.AdminMachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
        {
            registry = EnsureAdminRegistry(baseStatus, registry, profile);
            await SaveRegistryAsync(baseStatus.LicenseKey!, registry);
            await SaveLeaseAsync(baseStatus.LicenseKey!, BuildLease(baseStatus, registry, profile));
            await EnsureHostStartedAsync(baseStatus.LicenseKey!, registry);

            _lastOverview = BuildOverview(baseStatus, registry, profile, "Yönetici bilgisayar etkin.");
            StartHeartbeatLoop(baseStatus);

            return baseStatus with
            {
                IsNetworkAdmin = true,
                ActiveDeviceCount = registry.Devices.Count,
                AdminMachineId = registry.AdminMachineId,
                AdminComputerName = registry.AdminComputerName,
                AdminEndpoint = registry.AdminIpAddress,
                NetworkFingerprint = registry.NetworkFingerprint,
                StatusText = "Lisans etkin. Yönetici bilgisayar olarak çalışıyor."
            };
        }

        // Without a usable network profile the client path is skipped entirely and only the grace,
        // first-activation or blocked branches remain.
        if (profile.IsAvailable)
        {
            var response = await TryRegisterWithAdminAsync(baseStatus, profile, lease);
            if (response?.Success == true)
            {
                var adminRegistry = response.Registry ?? CreateFallbackRegistry(baseStatus, profile);
                var nextLease = BuildLease(baseStatus, adminRegistry, profile);
                // The lease records the address the admin reported, which
                // TryRegisterWithAdminAsync tries first next time, ahead of discovery.
                nextLease.AdminEndpoint = response.AdminIpAddress;
                nextLease.AdminComputerName = response.AdminComputerName;
                await SaveLeaseAsync(baseStatus.LicenseKey!, nextLease);
                // A machine confirmed as client releases any admin listeners it may have held,
                // freeing both ports.
                await StopHostAsync();

                _lastOverview = BuildOverview(baseStatus, adminRegistry, profile, response.Message ?? "Lisanslı ağ bağlantısı doğrulandı.");
                StartHeartbeatLoop(baseStatus);

                return baseStatus with
                {
                    IsNetworkAdmin = false,
                    ActiveDeviceCount = adminRegistry.Devices.Count,
                    AdminMachineId = adminRegistry.AdminMachineId,
                    AdminComputerName = adminRegistry.AdminComputerName,
                    AdminEndpoint = response.AdminIpAddress,
                    NetworkFingerprint = adminRegistry.NetworkFingerprint,
                    StatusText = response.Message ?? "Lisanslı ağ bağlantısı doğrulandı."
                };
            }

            // An explicit rejection, such as a fingerprint mismatch or a full device limit, blocks
            // launch at once. A null response means unreachable and falls through to grace mode.
            if (response is not null && !response.Success)
            {
                _lastOverview = new LicenseNetworkOverview
                {
                    IsEnabled = true,
                    StatusText = response.Message ?? "Lisanslı ağ doğrulaması başarısız oldu.",
                    LocalIpAddress = profile.IpAddress,
                    NetworkFingerprint = profile.NetworkFingerprint
                };

                return baseStatus with
                {
                    CanLaunch = false,
                    StatusText = response.Message ?? "Lisanslı ağ doğrulaması başarısız oldu."
                };
            }
        }

        // Grace requires that the lease belongs to this machine, is on the same network
        // fingerprint, and was validated within DeviceGracePeriod. The lease is not rewritten
        // here, so the grace window keeps counting from the last real validation.
        if (lease is not null
            && string.Equals(lease.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lease.NetworkFingerprint, profile.NetworkFingerprint, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - lease.LastValidatedUtc <= DeviceGracePeriod)
        {
            var graceStatus = "Yönetici bilgisayara ulaşılamadı. Kısa süreli ağ kopmasına karşı önbellekteki lisans bilgisi kullanılıyor.";
            _lastOverview = new LicenseNetworkOverview
            {
                IsEnabled = true,
                IsAdminMachine = false,
                StatusText = graceStatus,
                AdminMachineId = lease.AdminMachineId,
                AdminComputerName = lease.AdminComputerName,
                NetworkFingerprint = lease.NetworkFingerprint,
                LocalIpAddress = profile.IpAddress
            };

            // The heartbeat keeps retrying the admin so the machine leaves grace mode once the
            // admin is reachable again.
            StartHeartbeatLoop(baseStatus);
            return baseStatus with
            {
                IsGraceMode = true,
                AdminMachineId = lease.AdminMachineId,
                AdminComputerName = lease.AdminComputerName,
                AdminEndpoint = lease.AdminEndpoint,
                NetworkFingerprint = lease.NetworkFingerprint,
                StatusText = graceStatus
            };
        }

        // First activation happens only when neither a registry nor a lease exists. A registry
        // owned by another machine, or a stale lease, falls through to the blocked result instead.
        if (registry is null && lease is null)
        {
            var adminRegistry = CreateAdminRegistry(baseStatus, profile);
            await SaveRegistryAsync(baseStatus.LicenseKey!, adminRegistry);
            await SaveLeaseAsync(baseStatus.LicenseKey!, BuildLease(baseStatus, adminRegistry, profile));
            await EnsureHostStartedAsync(baseStatus.LicenseKey!, adminRegistry);

            _lastOverview = BuildOverview(baseStatus, adminRegistry, profile, "İlk etkinleştirme yapıldı. Bu bilgisayar yönetici bilgisayar olarak ayarlandı.");
            StartHeartbeatLoop(baseStatus);

            return baseStatus with
            {
                IsNetworkAdmin = true,
                ActiveDeviceCount = adminRegistry.Devices.Count,
                AdminMachineId = adminRegistry.AdminMachineId,
                AdminComputerName = adminRegistry.AdminComputerName,
                AdminEndpoint = adminRegistry.AdminIpAddress,
                NetworkFingerprint = adminRegistry.NetworkFingerprint,
                StatusText = "Lisans etkin. Bu bilgisayar yönetici bilgisayar olarak ayarlandı."
            };
        }

        // Reached when no admin answered and no branch above applied. Launch is refused with
        // guidance text.
        var statusText = "Yönetici bilgisayara ulaşılamadı. Aynı yerel ağda olduğunuzdan emin olun veya yönetici bilgisayardan cihaz kaydını kontrol edin.";
        _lastOverview = new LicenseNetworkOverview
        {
            IsEnabled = true,
            StatusText = statusText,
            LocalIpAddress = profile.IpAddress,
            NetworkFingerprint = profile.NetworkFingerprint
        };

        return baseStatus with
        {
            CanLaunch = false,
            StatusText = statusText
        };
    }

    /// <summary>
    /// Builds a registry that makes this machine the admin, with itself as the first and only
    /// device.
    /// </summary>
    private static LicenseNetworkRegistry CreateAdminRegistry(LicenseRuntimeInfo status, LanProfile profile)
    {
        var now = DateTime.UtcNow;
        return new LicenseNetworkRegistry
        {
            LicenseKey = status.LicenseKey ?? string.Empty,
            CompanyName = status.CompanyName,
            AdminMachineId = status.MachineId,
            AdminComputerName = profile.ComputerName,
            AdminIpAddress = profile.IpAddress,
            NetworkFingerprint = profile.NetworkFingerprint ?? string.Empty,
            MaxMachines = status.MaxMachines > 0 ? status.MaxMachines : 4,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            Devices =
            {
                new LicenseDeviceRecord
                {
                    MachineId = status.MachineId,
                    ComputerName = profile.ComputerName,
                    IpAddress = profile.IpAddress,
                    NetworkFingerprint = profile.NetworkFingerprint ?? string.Empty,
                    IsAdmin = true,
                    RegisteredAtUtc = now,
                    LastSeenUtc = now
                }
            }
        };
    }

    /// <summary>
    /// Refreshes the stored registry in place with this admin machine's current name, IP,
    /// fingerprint and licensed limit. It ensures exactly one admin record for this machine id and
    /// returns the same instance.
    /// </summary>
    private static LicenseNetworkRegistry EnsureAdminRegistry(LicenseRuntimeInfo status, LicenseNetworkRegistry registry, LanProfile profile)
    {
        registry.MaxMachines = status.MaxMachines > 0 ? status.MaxMachines : 4;
        registry.CompanyName = status.CompanyName;
        registry.AdminComputerName = profile.ComputerName;
        registry.AdminIpAddress = profile.IpAddress;

        // An empty current fingerprint keeps the stored one, so clients presenting the previously
        // recorded fingerprint are not rejected by the upsert check.
        if (!string.IsNullOrWhiteSpace(profile.NetworkFingerprint))
        {
            registry.NetworkFingerprint = profile.NetworkFingerprint;
        }

        var now = DateTime.UtcNow;
        var adminDevice = registry.Devices.FirstOrDefault(device => string.Equals(device.MachineId, status.MachineId, StringComparison.OrdinalIgnoreCase));
        if (adminDevice is null)
        {
            registry.Devices.Add(new LicenseDeviceRecord
            {
                MachineId = status.MachineId,
                ComputerName = profile.ComputerName,
                IpAddress = profile.IpAddress,
                NetworkFingerprint = profile.NetworkFingerprint ?? string.Empty,
                IsAdmin = true,
                RegisteredAtUtc = now,
                LastSeenUtc = now
            });
        }
        else
        {
            adminDevice.ComputerName = profile.ComputerName;
            adminDevice.IpAddress = profile.IpAddress;
            // A null profile fingerprint keeps the old value; an empty string would still
            // overwrite it.
            adminDevice.NetworkFingerprint = profile.NetworkFingerprint ?? adminDevice.NetworkFingerprint;
            adminDevice.LastSeenUtc = now;
            adminDevice.IsAdmin = true;
        }

        registry.UpdatedAtUtc = now;
        // Duplicate machine ids, compared case-insensitively, collapse to the most recently seen
        // record. Example: records for "pc-a" seen at 10:00 and "PC-A" seen at 11:00 leave only
        // the 11:00 record. The list is then ordered admin first, then by computer name.
        registry.Devices = registry.Devices
            .GroupBy(device => device.MachineId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.LastSeenUtc).First())
            .OrderByDescending(device => device.IsAdmin)
            .ThenBy(device => device.ComputerName)
            .ToList();

        return registry;
    }

    /// <summary>
    /// Both timestamps are set to now, and LastValidatedUtc is what the grace check later ages.
    /// </summary>
    private static LicenseDeviceLease BuildLease(LicenseRuntimeInfo status, LicenseNetworkRegistry registry, LanProfile profile)
    {
        return new LicenseDeviceLease
        {
            LicenseKey = status.LicenseKey ?? string.Empty,
            MachineId = status.MachineId,
            ComputerName = profile.ComputerName,
            AdminMachineId = registry.AdminMachineId,
            AdminComputerName = registry.AdminComputerName,
            AdminEndpoint = registry.AdminIpAddress,
            NetworkFingerprint = registry.NetworkFingerprint,
            GrantedAtUtc = DateTime.UtcNow,
            LastValidatedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Used only when a successful admin reply carries no registry. It has no devices, and
    /// MaxMachines is copied without the default-of-4 fallback.
    /// </summary>
    private static LicenseNetworkRegistry CreateFallbackRegistry(LicenseRuntimeInfo status, LanProfile profile)
    {
        return new LicenseNetworkRegistry
        {
            LicenseKey = status.LicenseKey ?? string.Empty,
            CompanyName = status.CompanyName,
            AdminMachineId = status.AdminMachineId ?? string.Empty,
            AdminComputerName = status.AdminComputerName ?? "Yönetici Bilgisayar",
            AdminIpAddress = status.AdminEndpoint,
            NetworkFingerprint = profile.NetworkFingerprint ?? string.Empty,
            MaxMachines = status.MaxMachines
        };
    }

    /// <summary>
    /// The admin flag comes from comparing machine ids, not from the caller's role. Devices are
    /// ordered admin first, then most recently seen, for display only; the stored registry order is
    /// unchanged.
    /// </summary>
    private LicenseNetworkOverview BuildOverview(LicenseRuntimeInfo status, LicenseNetworkRegistry registry, LanProfile profile, string statusText)
    {
        return new LicenseNetworkOverview
        {
            IsEnabled = true,
            IsAdminMachine = status.MachineId.Equals(registry.AdminMachineId, StringComparison.OrdinalIgnoreCase),
            StatusText = statusText,
            AdminMachineId = registry.AdminMachineId,
            AdminComputerName = registry.AdminComputerName,
            NetworkFingerprint = registry.NetworkFingerprint,
            LocalIpAddress = profile.IpAddress,
            ActiveDeviceCount = registry.Devices.Count,
            Devices = registry.Devices
                .OrderByDescending(device => device.IsAdmin)
                .ThenByDescending(device => device.LastSeenUtc)
                .ToList()
        };
    }

    /// <summary>
    /// Tries the cached lease's admin endpoint first, then a freshly discovered one if it differs
    /// case-insensitively. It returns the first non-null reply, even a failure reply, and returns
    /// null when no endpoint answers.
    /// </summary>
    private async Task<LicenseNetworkResponse?> TryRegisterWithAdminAsync(LicenseRuntimeInfo status, LanProfile profile, LicenseDeviceLease? lease)
    {
        if (string.IsNullOrWhiteSpace(status.LicenseKey))
        {
            return null;
        }

        var endpoints = new List<string>();
        if (!string.IsNullOrWhiteSpace(lease?.AdminEndpoint))
        {
            endpoints.Add(lease!.AdminEndpoint!);
        }

        // Discovery runs even when a cached endpoint exists, so one extra half-second wait can
        // occur before any TCP attempt.
        var discovered = await DiscoverAdminEndpointAsync(status.LicenseKey!, profile);
        if (!string.IsNullOrWhiteSpace(discovered) && !endpoints.Contains(discovered, StringComparer.OrdinalIgnoreCase))
        {
            endpoints.Add(discovered!);
        }

        foreach (var endpoint in endpoints.Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            var response = await SendRequestAsync(endpoint, new LicenseNetworkRequest
            {
                Type = "upsert-device",
                LicenseKey = status.LicenseKey,
                MachineId = status.MachineId,
                ComputerName = profile.ComputerName,
                IpAddress = profile.IpAddress,
                NetworkFingerprint = profile.NetworkFingerprint
            });

            if (response is not null)
            {
                return response;
            }
        }

        return null;
    }

    /// <summary>
    /// Sends one "discover-admin" datagram and takes the first reply as the admin address. Any
    /// send, timeout, parse or socket error ends in null.
    /// </summary>
    private async Task<string?> DiscoverAdminEndpointAsync(string licenseKey, LanProfile profile)
    {
        if (!profile.IsAvailable || string.IsNullOrWhiteSpace(profile.NetworkFingerprint))
        {
            return null;
        }

        try
        {
            using var client = new UdpClient(AddressFamily.InterNetwork)
            {
                EnableBroadcast = true
            };
            // The socket timeout duplicates the cancellation below, so the wait ends even if one
            // of the two mechanisms does not fire.
            client.Client.ReceiveTimeout = (int)DiscoveryTimeout.TotalMilliseconds;

            var request = JsonSerializer.SerializeToUtf8Bytes(new LicenseNetworkRequest
            {
                Type = "discover-admin",
                LicenseKey = licenseKey,
                NetworkFingerprint = profile.NetworkFingerprint
            }, LicenseJson.Options);

            await client.SendAsync(request, request.Length, new IPEndPoint(DiscoveryAddress, DiscoveryPort));

            using var cts = new CancellationTokenSource(DiscoveryTimeout);
            var result = await client.ReceiveAsync(cts.Token);
            var response = JsonSerializer.Deserialize<LicenseNetworkResponse>(result.Buffer, LicenseJson.Options);
            // A reply counts only if it reports success and carries an address. Other replies fall
            // through to null without waiting for further datagrams.
            if (response?.Success == true && !string.IsNullOrWhiteSpace(response.AdminIpAddress))
            {
                return response.AdminIpAddress;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// One request/response exchange: connect, write one JSON line, read one line back. The
    /// endpoint must be a literal IP because IPAddress.Parse is used, and any exception becomes
    /// null, which callers treat as unreachable.
    /// </summary>
    private async Task<LicenseNetworkResponse?> SendRequestAsync(string endpoint, LicenseNetworkRequest request)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(RequestTimeout);
            await client.ConnectAsync(IPAddress.Parse(endpoint), ControlPort, cts.Token);

            await using var stream = client.GetStream();
            // No byte-order mark is written, so the peer reads a bare JSON line. AutoFlush pushes
            // the request out before the read.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);

            await writer.WriteLineAsync(JsonSerializer.Serialize(request, LicenseJson.Options));
            var line = await reader.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            return JsonSerializer.Deserialize<LicenseNetworkResponse>(line, LicenseJson.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the periodic re-evaluation unless a loop is still running for the same key. Here
    /// _lastStatus still holds the previous evaluation, because EvaluateAsync updates it after the
    /// core returns.
    /// </summary>
    private void StartHeartbeatLoop(LicenseRuntimeInfo status)
    {
        if (_heartbeatTask is { IsCompleted: false } && string.Equals(_lastStatus?.LicenseKey, status.LicenseKey, StringComparison.Ordinal))
        {
            return;
        }

        _heartbeatTask = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // The delay comes first because the evaluation that started the loop has just
                    // run.
                    await Task.Delay(HeartbeatInterval);
                    // The loop exits only when the last status is missing, unlicensed or keyless;
                    // a status with LAN leasing turned off keeps it cycling.
                    if (_lastStatus is null || !_lastStatus.IsLicensed || string.IsNullOrWhiteSpace(_lastStatus.LicenseKey))
                    {
                        break;
                    }

                    // Re-enters through EvaluateAsync, so it waits on the same gate as foreground
                    // calls. Its exceptions are swallowed so the loop survives transient failures.
                    await EvaluateAsync(_lastStatus, forceRefresh: true);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Starts the TCP and UDP listeners for this license key unless they already run for it. Any
    /// previous host is stopped first so the ports can be rebound.
    /// </summary>
    private async Task EnsureHostStartedAsync(string licenseKey, LicenseNetworkRegistry registry)
    {
        if (_listenerCts is not null && !_listenerCts.IsCancellationRequested && string.Equals(_hostLicenseKey, licenseKey, StringComparison.Ordinal))
        {
            return;
        }

        await StopHostAsync();

        _hostLicenseKey = licenseKey;
        _listenerCts = new CancellationTokenSource();

        try
        {
            // Binds on every interface. A failure such as a port already in use is logged rather
            // than thrown, so the admin status is still returned.
            _tcpListener = new TcpListener(IPAddress.Any, ControlPort);
            _tcpListener.Start();
            _tcpLoopTask = Task.Run(() => RunTcpLoopAsync(_listenerCts.Token));

            _udpResponder = new UdpClient(DiscoveryPort);
            _udpLoopTask = Task.Run(() => RunUdpLoopAsync(_listenerCts.Token));
        }
        catch (Exception ex)
        {
            LicenseLogger.Write("Lisans ağ dinleyicisi başlatılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels the loops and closes both sockets to unblock pending receives and accepts. It gives
    /// each loop up to 300 ms to finish, then clears all host fields so EnsureHostStartedAsync sees
    /// no running host.
    /// </summary>
    private async Task StopHostAsync()
    {
        try
        {
            _listenerCts?.Cancel();
            _udpResponder?.Dispose();
            _tcpListener?.Stop();

            if (_udpLoopTask is not null)
            {
                await Task.WhenAny(_udpLoopTask, Task.Delay(300));
            }

            if (_tcpLoopTask is not null)
            {
                await Task.WhenAny(_tcpLoopTask, Task.Delay(300));
            }
        }
        catch
        {
        }
        finally
        {
            _udpResponder = null;
            _tcpListener = null;
            _listenerCts = null;
            _udpLoopTask = null;
            _tcpLoopTask = null;
            _hostLicenseKey = null;
        }
    }

    /// <summary>
    /// Answers discovery only for a registry this machine administers, matched against the last
    /// evaluation's machine id, with a matching network fingerprint. Other datagrams are dropped
    /// silently and the loop continues.
    /// </summary>
    private async Task RunUdpLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _udpResponder is not null)
        {
            try
            {
                var result = await _udpResponder.ReceiveAsync(cancellationToken);
                var request = JsonSerializer.Deserialize<LicenseNetworkRequest>(result.Buffer, LicenseJson.Options);
                if (request?.Type != "discover-admin" || string.IsNullOrWhiteSpace(request.LicenseKey))
                {
                    continue;
                }

                var registry = await LoadRegistryAsync(request.LicenseKey);
                if (registry is null || !string.Equals(registry.AdminMachineId, _lastStatus?.MachineId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(registry.NetworkFingerprint, request.NetworkFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var response = JsonSerializer.SerializeToUtf8Bytes(new LicenseNetworkResponse
                {
                    Success = true,
                    Message = "Yönetici bilgisayar bulundu.",
                    AdminMachineId = registry.AdminMachineId,
                    AdminComputerName = registry.AdminComputerName,
                    AdminIpAddress = registry.AdminIpAddress
                }, LicenseJson.Options);

                // The reply goes to the datagram's source endpoint, which the discovering client's
                // socket is still listening on.
                await _udpResponder.SendAsync(response, response.Length, result.RemoteEndPoint);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                LicenseLogger.Write("Lisans ağ keşfi yanıtı başarısız: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Accepts connections until cancelled and hands each to its own task, so one slow client does
    /// not hold up the accept loop.
    /// </summary>
    private async Task RunTcpLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _tcpListener is not null)
        {
            try
            {
                var client = await _tcpListener.AcceptTcpClientAsync(cancellationToken);
                _ = Task.Run(() => HandleTcpClientAsync(client, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                LicenseLogger.Write("Lisans ağ kontrol dinleyicisi hatası: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads a single request line, answers with a single response line, and closes the connection.
    /// An empty line ends the exchange without a reply, and errors are logged.
    /// </summary>
    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };

                var line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                var request = JsonSerializer.Deserialize<LicenseNetworkRequest>(line, LicenseJson.Options);
                var response = await HandleRequestAsync(request);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, LicenseJson.Options));
            }
            catch (Exception ex)
            {
                LicenseLogger.Write("Lisans ağ istemci işleme hatası: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Validates in a fixed order: a key is present, a registry exists for it, the type is
    /// "upsert-device", the fingerprint matches, and the device fields are present. It then adds or
    /// refreshes the device and saves the registry. The success reply carries the whole registry so
    /// the client can show the device list.
    /// </summary>
    private async Task<LicenseNetworkResponse> HandleRequestAsync(LicenseNetworkRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.LicenseKey))
        {
            return new LicenseNetworkResponse { Success = false, Message = "İstek doğrulanamadı." };
        }

        var registry = await LoadRegistryAsync(request.LicenseKey);
        if (registry is null)
        {
            return new LicenseNetworkResponse { Success = false, Message = "Yönetici bilgisayar kayıt verisi bulunamadı." };
        }

        if (request.Type != "upsert-device")
        {
            return new LicenseNetworkResponse { Success = false, Message = "Desteklenmeyen ağ isteği." };
        }

        if (string.IsNullOrWhiteSpace(request.NetworkFingerprint)
            || !string.Equals(registry.NetworkFingerprint, request.NetworkFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseNetworkResponse { Success = false, Message = "Bu lisans yalnızca aynı yerel ağ içinde kullanılabilir." };
        }

        if (string.IsNullOrWhiteSpace(request.MachineId) || string.IsNullOrWhiteSpace(request.ComputerName))
        {
            return new LicenseNetworkResponse { Success = false, Message = "Cihaz bilgileri eksik." };
        }

        var now = DateTime.UtcNow;
        var existing = registry.Devices.FirstOrDefault(device => string.Equals(device.MachineId, request.MachineId, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // The limit applies only to new machines. Example: with MaxMachines 4 and 4 records, a
            // fifth id is rejected while any of the four can still refresh.
            if (registry.Devices.Count >= registry.MaxMachines)
            {
                return new LicenseNetworkResponse
                {
                    Success = false,
                    Message = "Maksimum cihaz sınırına ulaşıldı."
                };
            }

            registry.Devices.Add(new LicenseDeviceRecord
            {
                MachineId = request.MachineId,
                ComputerName = request.ComputerName,
                IpAddress = request.IpAddress,
                NetworkFingerprint = request.NetworkFingerprint,
                IsAdmin = false,
                RegisteredAtUtc = now,
                LastSeenUtc = now
            });
        }
        else
        {
            existing.ComputerName = request.ComputerName;
            existing.IpAddress = request.IpAddress;
            existing.NetworkFingerprint = request.NetworkFingerprint;
            existing.LastSeenUtc = now;
        }

        registry.UpdatedAtUtc = now;
        // The registry is persisted before replying, so a client is told it was accepted only once
        // its record is written; a save exception is logged by the caller and no reply is sent.
        await SaveRegistryAsync(request.LicenseKey, registry);

        return new LicenseNetworkResponse
        {
            Success = true,
            Message = "Ağ lisansı doğrulandı.",
            AdminMachineId = registry.AdminMachineId,
            AdminComputerName = registry.AdminComputerName,
            AdminIpAddress = registry.AdminIpAddress,
            Registry = registry
        };
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or parsed, or belongs to a different
    /// key by ordinal comparison. Every caller treats null as no registry.
    /// </summary>
    private async Task<LicenseNetworkRegistry?> LoadRegistryAsync(string licenseKey)
    {
        var path = LicensePaths.NetworkRegistryPath(licenseKey);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var registry = await JsonSerializer.DeserializeAsync<LicenseNetworkRegistry>(stream, LicenseJson.Options);
            return registry is not null && string.Equals(registry.LicenseKey, licenseKey, StringComparison.Ordinal) ? registry : null;
        }
        catch (Exception ex)
        {
            LicenseLogger.Write("Ağ lisans kaydı okunamadı: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// File.Create truncates any existing file before writing. Exceptions propagate to the caller.
    /// </summary>
    private async Task SaveRegistryAsync(string licenseKey, LicenseNetworkRegistry registry)
    {
        var path = LicensePaths.NetworkRegistryPath(licenseKey);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, registry, LicenseJson.Options);
    }

    /// <summary>
    /// Mirrors LoadRegistryAsync for the per-machine lease file, with the same null cases.
    /// </summary>
    private async Task<LicenseDeviceLease?> LoadLeaseAsync(string licenseKey)
    {
        var path = LicensePaths.DeviceLeasePath(licenseKey);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var lease = await JsonSerializer.DeserializeAsync<LicenseDeviceLease>(stream, LicenseJson.Options);
            return lease is not null && string.Equals(lease.LicenseKey, licenseKey, StringComparison.Ordinal) ? lease : null;
        }
        catch (Exception ex)
        {
            LicenseLogger.Write("Cihaz lisans önbelleği okunamadı: " + ex.Message);
            return null;
        }
    }

    private async Task SaveLeaseAsync(string licenseKey, LicenseDeviceLease lease)
    {
        var path = LicensePaths.DeviceLeasePath(licenseKey);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, lease, LicenseJson.Options);
    }

    /// <summary>
    /// Wire shape for both UDP discovery and TCP upsert requests, serialized with
    /// LicenseJson.Options. Type selects "discover-admin" or "upsert-device".
    /// </summary>
    private sealed class LicenseNetworkRequest
    {
        public string? Type { get; set; }
        public string? LicenseKey { get; set; }
        public string? MachineId { get; set; }
        public string? ComputerName { get; set; }
        public string? IpAddress { get; set; }
        public string? NetworkFingerprint { get; set; }
    }

    /// <summary>
    /// Wire shape for replies. AdminIpAddress is what clients connect to, and Registry is filled
    /// only on successful upserts.
    /// </summary>
    private sealed class LicenseNetworkResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? AdminMachineId { get; set; }
        public string? AdminComputerName { get; set; }
        public string? AdminIpAddress { get; set; }
        public LicenseNetworkRegistry? Registry { get; set; }
    }
}
