/*
 * Runs one student session against the teacher computer. ConnectAsync starts a background task
 * that opens TCP, completes TLS while capturing the server certificate's SHA-256, and then runs a
 * challenge/hello/welcome handshake. That handshake authenticates with the shared key and checks a
 * teacher signing key bound to both nonces, the machine name and that fingerprint. A read loop
 * then dispatches packets: video goes to events, heartbeats are echoed, commands are checked
 * against trusted keys and an increasing sequence number, and file chunks feed a single
 * in-progress receive. Trust state is shared under _trustLock with callers such as
 * TrustSessionTeacher, and all writes go through _writeLock.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>
/// One student's connection to the teacher over a single TLS-encrypted TCP stream.
/// Each session also uses a TeacherKey signature because the same binary supports pairing.
/// Commands arrive on the same stream the screen frames do; a small semaphore keeps
/// concurrent writes from interleaving.
/// </summary>
public sealed class StudentConnection : IAsyncDisposable
{
    /// <summary>
    /// Config exactly as given to the constructor. The power and pairing gates read this one, while
    /// per-session key checks read _config.
    /// </summary>
    private readonly AppConfig _configured;
    /// <summary>
    /// Location of the trusted-teachers store, passed unchanged to TrustedTeachers for both loading
    /// and adding keys.
    /// </summary>
    private readonly string? _trustedTeachersPath;
    /// <summary>
    /// When true, RunSessionAsync skips the same-machine check, so a teacher running on this
    /// computer can still present.
    /// </summary>
    private readonly bool _allowLocalPresentationForTests;
    // Keep each field's meaning distinct: configured/session/verified. A requested trust must
    // persist before this flag represents a durable trusted key.
    private AppConfig _config;
    /// <summary>
    /// Canonical base64 of the teacher key whose welcome signature verified. It is null when none
    /// verified and is cleared when the session ends.
    /// </summary>
    private string? _sessionTeacherKey;
    /// <summary>
    /// True only when the session key matches one of _config's trusted keys or was trusted during
    /// this session. HandleCommand and the video gates depend on it.
    /// </summary>
    private bool _teacherVerified;
    private bool _publicKeysConfigured;
    /// <summary>
    /// Cancels the running session. It is replaced on each new connect and cancelled by
    /// DisconnectAsync.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    private TcpClient? _tcp;
    /// <summary>
    /// Non-null only between a successful welcome and the end of the session. IsConnected and the
    /// status senders use it as the current-session test.
    /// </summary>
    private Stream? _stream;
    private Task? _sessionTask;
    /// <summary>
    /// Applies to both handshake reads. In the main loop it applies only after the first heartbeat
    /// arrives.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Serializes ConnectAsync, so two quick calls cannot both start a session.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// The read loop (heartbeat echoes) and outside callers (status updates) write to the same TLS
    /// stream. This lock keeps their packets from interleaving.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Guards the session fields, the trust flags, _config and the pair-request state that the loop
    /// and UI-side callers both touch.
    /// </summary>
    private readonly object _trustLock = new();
    private int _teacherVersion = 1;
    private string _sessionNonce = string.Empty; // v3: teacher challenge
    private string _sessionStudentNonce = string.Empty; // v3: my hello nonce
    private string _sessionCertSha256 = string.Empty; // v3: teacher TLS server cert
    /// <summary>
    /// Peer address of the current session. HandlePairRequest uses it to accept pairing only from a
    /// LAN peer.
    /// </summary>
    private IPAddress? _sessionAddress;
    /// <summary>
    /// The pair request currently shown to the user. A repeat with the same PairId before
    /// _pairExpiresAt is ignored rather than restarting the prompt.
    /// </summary>
    private PairRequestMessage? _pairRequest;
    private DateTime _pairExpiresAt;
    private int _pairAttempts;
    private const int MaxPairAttempts = 5;
    private StudentProfile _profile;
    private StudentStatusMessage _lastStatus = new();

    public string TeacherAddress { get; private set; } = string.Empty;
    /// <summary>
    /// A null value is replaced by an empty profile. Each session copies the profile once at
    /// handshake time, so later changes affect only the next session.
    /// </summary>
    public StudentProfile Profile { get => _profile; set => _profile = value ?? new StudentProfile(); }

    /// <summary>
    /// The public constructor always disables the local-presentation allowance.
    /// </summary>
    public StudentConnection(
        AppConfig config,
        StudentProfile? profile = null,
        string? trustedTeachersPath = null)
        : this(config, allowLocalPresentationForTests: false, profile, trustedTeachersPath) { }

    internal StudentConnection(
        AppConfig config,
        bool allowLocalPresentationForTests,
        StudentProfile? profile = null,
        string? trustedTeachersPath = null)
    {
        _configured = _config = config;
        _allowLocalPresentationForTests = allowLocalPresentationForTests;
        _trustedTeachersPath = trustedTeachersPath;
        _profile = profile ?? new StudentProfile();
    }
    /// <summary>
    /// These events are raised from the session's background task. Nothing here marshals them onto
    /// a UI thread.
    /// </summary>
    public event Action<string>? Connected;
    public event Action<VideoStartInfo>? PresentationStarted;
    /// <summary>
    /// Awaited inside the read loop, so the next packet is not read until the handler's task
    /// completes.
    /// </summary>
    public event Func<byte[], Task>? FrameReceived;
    public event Action? PresentationStopped;
    public event Action<string>? DisplayModeChanged;
    public event Action<string>? PowerCommand;
    public event Action<string>? UrlReceived;
    public event Action<string>? ReminderReceived;
    public event Action? HandCleared;
    /// <summary>课堂文件已落盘：本地完整路径 / 文件名 / 是否参考图片。</summary>
    public event Action<string, string, bool>? FileReceived;
    /// <summary>
    /// 收到一份已签名的教师增量更新包，已落到本地临时文件。
    /// 参数依次为：发布签名的 UpdateManifest JSON、本地 .zip 路径、发布版本。
    /// </summary>
    public event Action<string, string, string>? UpdatePackageReceived;
    public event Action? Disconnected;
    public event Action<string>? StatusChanged;
    public event Action? TrustRequired;
    public event Action<PairRequestInfo>? PairRequested;

    /// <summary>
    /// True only after the welcome has been verified, not merely when TCP or TLS is up.
    /// </summary>
    public bool IsConnected { get { lock (_trustLock) return _stream is not null; } }
    public bool TeacherVerified { get { lock (_trustLock) return _teacherVerified; } }
    public string? SessionTeacherKey { get { lock (_trustLock) return _sessionTeacherKey; } }
    /// <summary>
    /// Power commands need at least one configured teacher key and the power switch enabled. Keys
    /// trusted by pairing alone do not count.
    /// </summary>
    private bool ManagedPowerAllowed => _configured.TeacherPublicKeys.Length > 0 && _configured.AllowPowerCommands;
    /// <summary>
    /// Pairing is possible only when the constructor config lists no teacher keys. Any configured
    /// key turns pairing off entirely.
    /// </summary>
    private bool PairingAllowed => _configured.AllowPairing && _configured.TeacherPublicKeys.Length == 0;
    /// <summary>
    /// Non-null when pairing is allowed and the session has a validly signed but not yet trusted
    /// key. It gives the key and address to offer for trust.
    /// </summary>
    internal (string Key, string Address)? PairingCandidate
    {
        get
        {
            lock (_trustLock)
                return PairingAllowed && !_teacherVerified && _sessionTeacherKey is not null
                    ? (_sessionTeacherKey, TeacherAddress) : null;
        }
    }

    /// <summary>
    /// Returns once the session task has been started, not once connected. If a previous session
    /// task is still running, the call does nothing. Otherwise the old token source and client are
    /// disposed before new ones are created for the next session.
    /// </summary>
    public async Task ConnectAsync(IPEndPoint teacher)
    {
        await _connectLock.WaitAsync();
        try
        {
            if (_sessionTask?.IsCompleted == false)
                return;
            _sessionCts?.Dispose();
            _sessionCts = new CancellationTokenSource();
            _tcp?.Dispose();
            _tcp = new TcpClient { NoDelay = true };
            _sessionTask = RunSessionAsync(_tcp, teacher, _sessionCts.Token);
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Drops the request silently in several cases: malformed JSON, a blank or over-64-character
    /// PairId, a blank Confirm, pairing not allowed, an already verified teacher, no signed session
    /// key, or a non-LAN peer. The expiry is clamped to 10–300 seconds, so a request asking for 5
    /// seconds gets 10 and one asking for 600 gets 300. The expiry is kept in UTC for comparison,
    /// but the PairRequestInfo carries local time for display. Events are raised after the lock is
    /// released.
    /// </summary>
    private void HandlePairRequest(Packet packet)
    {
        PairRequestMessage request;
        try { request = PacketIO.ReadJson<PairRequestMessage>(packet); } catch (JsonException) { return; }
        if (string.IsNullOrWhiteSpace(request.PairId) || request.PairId.Length > 64 ||
            string.IsNullOrWhiteSpace(request.Confirm)) return;
        PairRequestInfo info;
        lock (_trustLock)
        {
            if (!PairingAllowed || _teacherVerified || _sessionTeacherKey is null ||
                _sessionAddress is null || !NetworkTools.IsLanPeer(_sessionAddress)) return;
            if (_pairRequest?.PairId == request.PairId && DateTime.UtcNow < _pairExpiresAt) return;
            _pairRequest = request;
            _pairAttempts = 0;
            var seconds = Math.Clamp(request.ExpiresInSeconds, 10, 300);
            _pairExpiresAt = DateTime.UtcNow.AddSeconds(seconds);
            info = new PairRequestInfo(request.PairId,
                StudentProfile.CleanField(request.TeacherName, TrustedTeachers.MaxNameLength), TeacherAddress,
                _sessionTeacherKey, DateTime.Now.AddSeconds(seconds));
        }
        StatusChanged?.Invoke($"教师机 {info.Address} 请求配对，请输入投影上的验证码。");
        PairRequested?.Invoke(info);
    }

    /// <summary>
    /// Promotes the current session's signed key to trusted. Passing expectedKey makes the call
    /// fail if the session changed since the prompt showed that key. It returns false with no
    /// session, a different key, or pairing disallowed. It returns true without writing if the key
    /// is already verified.
    /// </summary>
    public async Task<bool> TrustSessionTeacher(string? expectedKey = null)
    {
        Stream? stream;
        lock (_trustLock)
        {
            if (!PairingAllowed || _stream is null || _sessionTeacherKey is null ||
                (expectedKey is not null && expectedKey != _sessionTeacherKey)) return false; // no session / wrong connection / config forbids
            if (_teacherVerified) return true;
            // The list returned from the store replaces the session's key list. HandleCommand
            // therefore accepts this key's signatures from the next command on.
            _config.TeacherPublicKeys = TrustedTeachers.Add(_sessionTeacherKey, _trustedTeachersPath, null);
            _teacherVerified = _publicKeysConfigured = true;
            stream = _stream;
        }
        // Sent outside the lock because it awaits. It tells the teacher the last status again
        // after trust changes.
        await WriteStatusAsync(stream, null);
        return true;
    }

    /// <summary>
    /// Answers the pair request on screen: the typed code must reproduce the request's Confirm.
    /// Five wrong codes lock the request; on the right code the session key is trusted under the
    /// typed name and a PairProof lets the teacher check that the student saw the same code.
    /// </summary>
    public async Task<PairOutcome> SubmitPairCodeAsync(string pairId, string code, string name)
    {
        Stream? stream;
        PairProofMessage proof;
        lock (_trustLock)
        {
            var request = _pairRequest;
            if (request is null || request.PairId != pairId || _stream is null || _sessionTeacherKey is null || !PairingAllowed)
                return new PairOutcome(PairStatus.Expired, 0);
            if (_pairAttempts >= MaxPairAttempts) return new PairOutcome(PairStatus.Locked, 0);
            if (DateTime.UtcNow >= _pairExpiresAt) return new PairOutcome(PairStatus.Expired, 0);
            if (!Security.Verify(code, Security.PairConfirmMessage(pairId, _sessionNonce, _sessionStudentNonce, _sessionCertSha256, _sessionTeacherKey), request.Confirm))
            {
                _pairAttempts++;
                return _pairAttempts >= MaxPairAttempts
                    ? new PairOutcome(PairStatus.Locked, 0)
                    : new PairOutcome(PairStatus.WrongCode, MaxPairAttempts - _pairAttempts);
            }
            _config.TeacherPublicKeys = TrustedTeachers.Add(_sessionTeacherKey, _trustedTeachersPath, name);
            _teacherVerified = _publicKeysConfigured = true;
            _pairRequest = null;
            proof = new PairProofMessage
            {
                PairId = pairId,
                Proof = Security.Sign(code, Security.PairProofMessage(pairId, _sessionNonce, _sessionStudentNonce, _sessionCertSha256, _sessionTeacherKey)),
                StudentName = _lastStatus.StudentName
            };
            stream = _stream;
        }
        await WriteJsonAsync(stream, PacketType.PairProof, proof, CancellationToken.None);
        await WriteStatusAsync(stream, null);
        return new PairOutcome(PairStatus.Success, MaxPairAttempts);
    }

    /// <summary>
    /// A no-op when no session is established.
    /// </summary>
    public Task SendStatusAsync(StudentStatusMessage status)
    {
        Stream? stream;
        lock (_trustLock) stream = _stream;
        return stream is null ? Task.CompletedTask : WriteStatusAsync(stream, status);
    }

    /// <summary>
    /// A null status sends the last recorded status again, so a resend after trust keeps the
    /// student's name and seat.
    /// </summary>
    private async Task WriteStatusAsync(Stream stream, StudentStatusMessage? status)
    {
        lock (_trustLock) status = _lastStatus = status ?? _lastStatus;
        await WriteJsonAsync(stream, PacketType.StudentStatus, status, CancellationToken.None);
    }

    /// <summary>
    /// Gives TCP connect and the TLS handshake 5 seconds each, both linked to the session token. A
    /// cancellation caused by the session token ends quietly. Any other cancellation means a
    /// timeout and is reported as one. Other exceptions become a status message. Disconnected fires
    /// on every exit, including failed connects.
    /// </summary>
    private async Task RunSessionAsync(TcpClient tcp, IPEndPoint teacher, CancellationToken token)
    {
        try
        {
            StatusChanged?.Invoke($"正在安全连接教师机 {teacher.Address}…");
            string? peerCertSha256 = null;
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                await tcp.ConnectAsync(teacher.Address, teacher.Port, connectTimeout.Token);
            }
            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            using (var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                await ssl.AuthenticateAsClientAsync(
                    TransportTls.CreateClientOptions(sha => peerCertSha256 = sha),
                    handshakeTimeout.Token);
            }
            // The TLS options callback stores the server certificate fingerprint. Without it the
            // hello cannot be bound to this TLS session, so the connection is refused.
            if (string.IsNullOrEmpty(peerCertSha256))
                throw new UnauthorizedAccessException("教师机未提供有效的 TLS 加密证书。");
            var remote = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
            var local = (tcp.Client.LocalEndPoint as IPEndPoint)?.Address;
            // A teacher on this same machine leads to a session that accepts commands but never
            // shows the presentation, unless the test allowance is set.
            var localTest = !_allowLocalPresentationForTests && NetworkTools.IsLocalPeer(remote, local);
            // finishWriting half-closes the socket so a rejection status can reach the teacher
            // before the connection drops.
            await RunConnectedSessionAsync(ssl, remote, token,
                () => tcp.Client.Shutdown(SocketShutdown.Send),
                peerCertSha256, localTest);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (OperationCanceledException) { StatusChanged?.Invoke("连接教师机超时，请检查 IP、端口和防火墙。"); }
        catch (Exception ex) { StatusChanged?.Invoke("连接提示：" + ex.Message); }
        finally { tcp.Close(); Disconnected?.Invoke(); }
    }

    /// <summary>
    /// Performs the handshake in a fixed order: read Challenge, send Hello, then read Welcome or
    /// Error; anything else is rejected. A single read-timeout source is reused and re-armed by
    /// each ReadAsync. The finally block clears the session fields so IsConnected and the trust
    /// flags reset on every exit, including exceptions.
    /// </summary>
    internal async Task RunConnectedSessionAsync(Stream stream, IPAddress address, CancellationToken token,
        Action? finishWriting = null, string? peerCertSha256 = null, bool blockPresentation = false)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // Reloading per session makes keys added to the store by earlier sessions count as
            // trusted here.
            lock (_trustLock)
                _config = TrustedTeachers.ForConnection(_configured, _trustedTeachersPath, out _publicKeysConfigured);
            // Handshake packets are capped at 64 KiB. The main loop allows up to 16 MiB per
            // packet.
            var challengePacket = await ReadAsync(stream, readTimeout, token, useTimeout: true, maxPayload: 64 * 1024);
            if (challengePacket.Type != PacketType.Challenge) throw new InvalidDataException("教师机握手顺序无效。");
            var challenge = PacketIO.ReadJson<ChallengeMessage>(challengePacket);
            var machineName = Environment.MachineName;
            var studentNonce = Security.CreateNonce();
            var profile = _profile;
            if (string.IsNullOrEmpty(peerCertSha256))
                throw new UnauthorizedAccessException("缺少服务端 TLS 证书指纹。");
            // The shared-key auth covers the teacher's nonce, this machine name and the TLS
            // fingerprint, so the hello cannot be reused on another TLS connection.
            await WriteJsonAsync(stream, PacketType.Hello, new HelloMessage
            {
                MachineName = machineName,
                Auth = Security.Sign(
                    _config.SharedKey,
                    Security.StudentHelloMessage(challenge.Nonce, machineName, peerCertSha256)),
                Version = ProtocolInfo.Version,
                Platform = "windows",
                AppVersion = ProtocolInfo.AppVersion,
                MacAddresses = NetworkTools.GetMacAddresses(),
                // Managed power is advertised only when teacher keys are configured and power commands are allowed.
                Capabilities = ManagedPowerAllowed
                    ? ["window", "status", "url", "remind", "hand", "file", "update", "managed-power"]
                    : ["window", "status", "url", "remind", "hand", "file", "update"],
                StudentNonce = studentNonce
            }, token);
            var welcomePacket = await ReadAsync(stream, readTimeout, token, useTimeout: true, maxPayload: 64 * 1024);
            if (welcomePacket.Type == PacketType.Error)
                throw new UnauthorizedAccessException(PacketIO.ReadJson<ErrorMessage>(welcomePacket).Message);
            if (welcomePacket.Type != PacketType.Welcome) throw new InvalidDataException("教师机未返回有效欢迎信息。");
            var welcome = PacketIO.ReadJson<WelcomeMessage>(welcomePacket);
            // The welcome must echo the challenge nonce and carry a valid shared-key proof over
            // it. Otherwise the shared keys differ or the reply is not for this challenge.
            if (welcome.Nonce != challenge.Nonce || !Security.Verify(_config.SharedKey,
                    Security.TeacherWelcomeMessage(challenge.Nonce), welcome.Auth))
                throw new UnauthorizedAccessException("教师机身份校验失败，请检查共享密钥。");
            // Missing or zero versions become 1 and are then rejected with every other version
            // below 3.
            _teacherVersion = Math.Max(1, welcome.Version);
            // 2.6 requires the teacher-key channel bound to the TLS fingerprint.
            if (_teacherVersion < 3)
                throw new UnauthorizedAccessException("教师端版本过旧，请升级至 JalsaRio 2.6+ 加密版本。");
            var sessionTeacherKey = VerifySessionTeacherKey(welcome, challenge.Nonce, studentNonce,
                machineName, peerCertSha256);
            // Keys are compared ordinally after trimming stored entries. The session key is
            // already in canonical base64.
            var teacherVerified = sessionTeacherKey is not null && _config.TeacherPublicKeys.Any(key =>
                string.Equals(key.Trim(), sessionTeacherKey, StringComparison.Ordinal));
            // With configured keys, a mismatch sends a KEY_MISMATCH status, half-closes the
            // connection, waits 60 ms and rejects. Without keys, the session is rejected if
            // pairing is off or if there is no valid signed key. Otherwise it continues
            // unverified, and video and commands stay refused until the key is trusted.
            if (!teacherVerified)
            {
                if (_configured.TeacherPublicKeys.Length > 0)
                {
                    try
                    {
                        await WriteJsonAsync(stream, PacketType.StudentStatus,
                            new StudentStatusMessage { TeacherVerified = false, PublicKeysConfigured = true,
                                AppVersion = ProtocolInfo.AppVersion, Note = StatusNotes.KeyMismatch }, token);
                        finishWriting?.Invoke();
                        // This short pause gives the mismatch status time to leave before the
                        // exception closes the connection. Send failures are ignored because
                        // rejection follows either way.
                        await Task.Delay(60, token);
                    }
                    catch { /* connection is being rejected anyway */ }
                    throw new UnauthorizedAccessException("教师机未通过公钥校验（本机只信任已配置的教师机）。");
                }
                if (!_configured.AllowPairing)
                    throw new UnauthorizedAccessException("本机未配置可信教师公钥且已禁用配对，已拒绝连接。");
                if (sessionTeacherKey is null)
                    throw new UnauthorizedAccessException("教师机缺少有效的数字签名或 TLS 证书绑定校验失败，已拒绝连接。");
                // Unknown teacher with pairing enabled: connect and transfer in restricted mode.
            }
            var unverifiedStatus = new StudentStatusMessage
            {
                AppVersion = ProtocolInfo.AppVersion,
                StudentName = NullIfEmpty(profile.StudentName),
                SeatNumber = NullIfEmpty(profile.SeatNumber)
            };
            // Publishes all session state in one lock so readers never see a new stream with a
            // stale key. Clearing _pairRequest drops any prompt left over from a previous session.
            lock (_trustLock)
            {
                _stream = stream;
                _sessionTeacherKey = sessionTeacherKey;
                _teacherVerified = teacherVerified;
                TeacherAddress = address.ToString();
                _lastStatus = unverifiedStatus;
                _sessionNonce = challenge.Nonce;
                _sessionStudentNonce = studentNonce;
                _sessionCertSha256 = peerCertSha256;
                _sessionAddress = address;
                _pairRequest = null;
            }
            StatusChanged?.Invoke($"已连接教师机 {address}");
            Connected?.Invoke(TeacherAddress);
            if (blockPresentation) StatusChanged?.Invoke("已连接本机教师端，本机学生端不接收同屏。");
            // Only newer teachers dispatch StudentStatus
            if (_teacherVersion >= 2) await SendStatusAsync(unverifiedStatus);
            // Before the first heartbeat, reads wait indefinitely. After it, each read must arrive
            // within 20 seconds, or the session ends with a heartbeat-timeout IOException.
            bool heartbeatActive = false;
            // Starts at 0 for each session. Only accepted commands raise it, via HandleCommand's
            // return value.
            long lastCommandSeq = 0;
            // At most one file transfer is in progress. The finally block disposes it, which
            // deletes its partial temp file.
            ActiveFileReceive? activeReceive = null;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var packet = await ReadAsync(stream, readTimeout, token, heartbeatActive, maxPayload: 16 * 1024 * 1024);
                    switch (packet.Type)
                    {
                        case PacketType.Start:
                            // A blocked local session ignores the presentation, but VideoStop
                            // below is also skipped so no stop event arrives without a start.
                            if (blockPresentation) break;
                            if (!TeacherVerified)
                            {
                                StatusChanged?.Invoke("收到同屏请求，但尚未信任此教师机。请老师在教师端点“发起配对”，再输入投影上的验证码。");
                                if (PairingCandidate is not null) TrustRequired?.Invoke();
                                break;
                            }
                            // An empty payload is treated as a 1920x1080 start. Otherwise the
                            // start info comes from the JSON payload.
                            var info = packet.Payload.Length == 0
                                ? new VideoStartInfo { Width = 1920, Height = 1080 } // legacy V1: assume 1080p
                                : PacketIO.ReadJson<VideoStartInfo>(packet);
                            PresentationStarted?.Invoke(info);
                            break;
                        case PacketType.Frame:
                            // Frames from an unverified teacher are dropped. The await makes a
                            // slow frame handler throttle reading.
                            if (!blockPresentation && TeacherVerified && FrameReceived is not null)
                                await FrameReceived(packet.Payload);
                            break;
                        case PacketType.Stop:
                            // Stopping needs no trust, so an unverified teacher can only end a
                            // presentation, never begin one.
                            if (!blockPresentation)
                                PresentationStopped?.Invoke();
                            break;
                        case PacketType.Ping:
                            heartbeatActive = true;
                            // Echo so the teacher sees bidirectional liveness
                            await WriteAsync(stream, PacketType.Ping, null, token);
                            break;
                        case PacketType.Command:
                            lastCommandSeq = HandleCommand(packet, challenge.Nonce, studentNonce,
                                sessionTeacherKey, lastCommandSeq, ref activeReceive, blockPresentation);
                            break;
                        case PacketType.FileChunk:
                            HandleFileChunk(packet.Payload, ref activeReceive);
                            break;
                        case PacketType.PairRequest:
                            HandlePairRequest(packet);
                            break;
                    }
                }
            }
            finally
            {
                activeReceive?.Dispose();
            }
        }
        finally
        {
            lock (_trustLock)
            {
                _stream = null;
                _sessionTeacherKey = null;
                _teacherVerified = false;
                _pairRequest = null;
            }
        }
    }

    /// <summary>
    /// Returns null when the key, fingerprint or signature is missing or invalid. The signature
    /// must cover both nonces, the machine name and the TLS fingerprint. The key is returned
    /// re-encoded from its decoded bytes, so the same key always compares equal as a string.
    /// </summary>
    private static string? VerifySessionTeacherKey(WelcomeMessage welcome, string nonce,
        string studentNonce, string machineName, string peerCertSha256)
    {
        if (string.IsNullOrEmpty(welcome.TeacherKey) || string.IsNullOrEmpty(peerCertSha256))
            return null;
        if (!TeacherKey.Verify(welcome.TeacherKey,
                TeacherKey.WelcomeMessage(nonce, studentNonce, machineName, peerCertSha256),
                welcome.TeacherSignature!))
            return null;
        return Convert.ToBase64String(Convert.FromBase64String(welcome.TeacherKey));
    }

    /// <summary>Handles a teacher command. Controls need a known public key; file pushes need trust.</summary>
    private long HandleCommand(Packet packet, string nonce, string studentNonce, string? sessionTeacherKey,
        long lastSeq, ref ActiveFileReceive? activeReceive, bool blockPresentation)
    {
        // Malformed JSON and stale sequence numbers are ignored. For example, with lastSeq 5,
        // commands with Seq 5 or 3 are dropped. A rejected command returns lastSeq unchanged, so a
        // later valid command may still use that number.
        CommandMessage command;
        try { command = PacketIO.ReadJson<CommandMessage>(packet); }
        catch (JsonException) { return lastSeq; }
        if (command.Seq <= lastSeq) return lastSeq;

        // The signed message binds both nonces, seq, name, mode and payload, so signatures cannot be replayed
        var signedMessage = TeacherKey.CommandMessage(nonce, studentNonce, command.Seq, command.Name,
            command.Mode, command.Payload);
        string[] trustedKeys;
        bool trusted;
        lock (_trustLock)
        {
            trustedKeys = _config.TeacherPublicKeys;
            trusted = _teacherVerified;
        }
        // A valid signature counts only in a verified session. A key that merely signed the
        // welcome, without being trusted, never authorizes commands.
        var teacherKeySigned = trusted && trustedKeys.Any(key =>
            TeacherKey.Verify(key.Trim(), signedMessage, command.Signature));
        if (command.Name == CommandNames.Display)
        {
            if (!teacherKeySigned) return lastSeq;
            if (!blockPresentation) DisplayModeChanged?.Invoke(DisplayModes.Normalize(command.Mode));
            return command.Seq;
        }
        // The config gate is checked before the signature, so a disabled machine reports that
        // power control is off even for signed commands.
        if (command.Name is CommandNames.Shutdown or CommandNames.Restart)
        {
            if (!ManagedPowerAllowed)
            {
                StatusChanged?.Invoke("本机已禁止远程关机/重启。");
                return lastSeq;
            }
            if (!teacherKeySigned)
            {
                StatusChanged?.Invoke("收到未经教师公钥签名的关机命令，已拒绝。");
                return lastSeq;
            }
            PowerCommand?.Invoke(command.Name);
            return command.Seq;
        }
        if (command.Name == CommandNames.OpenUrl)
        {
            if (!teacherKeySigned)
            {
                // While the key awaits pairing, the user is prompted to trust it. In any other
                // unverified case the push is reported as refused.
                if (PairingCandidate is not null)
                {
                    StatusChanged?.Invoke("收到推送网页，但尚未信任此教师机。请老师在教师端点“发起配对”，再输入投影上的验证码。");
                    TrustRequired?.Invoke();
                }
                else
                    StatusChanged?.Invoke("收到未经教师公钥签名的网址推送，已拒绝。");
                return lastSeq;
            }
            // The URL must pass the allowed-domain check from this session's config. It is
            // forwarded in its absolute form.
            if (!UrlValidator.TryValidate(command.Payload, _config.AllowedUrlDomains, out var uri, out var error)
                || uri is null)
            {
                StatusChanged?.Invoke("已拒绝推送网址：" + error);
                return lastSeq;
            }
            UrlReceived?.Invoke(uri.AbsoluteUri);
            return command.Seq;
        }
        if (command.Name == CommandNames.Remind)
        {
            if (!teacherKeySigned) { if (PairingCandidate is not null) TrustRequired?.Invoke(); return lastSeq; }
            // The reminder is cleaned and limited to 80 characters. If nothing remains, it is
            // ignored without consuming the sequence number.
            var reminder = StudentProfile.CleanField(command.Payload, 80);
            if (reminder.Length == 0) return lastSeq;
            ReminderReceived?.Invoke(reminder);
            return command.Seq;
        }
        if (command.Name == CommandNames.ClearHand)
        {
            if (!teacherKeySigned) return lastSeq;
            HandCleared?.Invoke();
            return command.Seq;
        }
        if (command.Name == CommandNames.FileOffer)
        {
            return TryStartFileReceive(command, teacherKeySigned, ref activeReceive)
                ? command.Seq : lastSeq;
        }
        // Unknown command names are ignored and do not advance the sequence.
        return lastSeq;
    }

    /// <summary>
    /// Optional root folder for saved classroom files.
    /// </summary>
    public string? ClassroomSaveRootOverride { get; set; }

    /// <summary>
    /// Starts a new receive only for a signed offer whose JSON payload parses. The mode defaults to
    /// "save", and "update_delta" means a self-update. An update also needs a manifest that
    /// verifies against the release key, reports a newer version, and lists a delta hash equal to
    /// the offer's hash. The final SHA-256 check of the received bytes then ties the package to the
    /// signed manifest.
    /// </summary>
    private bool TryStartFileReceive(CommandMessage command, bool teacherKeySigned, ref ActiveFileReceive? activeReceive)
    {
        if (string.IsNullOrWhiteSpace(command.Payload)) return false;
        FileOfferMessage? offer;
        try
        {
            offer = JsonSerializer.Deserialize<FileOfferMessage>(command.Payload);
        }
        catch (JsonException)
        {
            return false;
        }
        if (offer is null) return false;

        // "update_delta" is matched ordinally, so any other casing is handled as an ordinary
        // classroom file.
        var mode = command.Mode ?? FileTransferModes.Save;
        var selfUpdate = string.Equals(mode, FileTransferModes.UpdateDelta, StringComparison.Ordinal);
        if (!teacherKeySigned)
        {
            if (PairingCandidate is not null)
            {
                StatusChanged?.Invoke(selfUpdate
                    ? "收到教师推送的软件更新，但尚未信任这台教师机。完成验证码配对后请老师重新推送。"
                    : "收到课堂资料，但还没信任这台教师机，已拒收。完成验证码配对后请老师重新发送。");
                TrustRequired?.Invoke();
            }
            else
                StatusChanged?.Invoke(TeacherVerified
                    ? "收到未经教师公钥签名的文件/更新下发请求，已拒绝。"
                    : "收到文件/更新推送，但还没信任这台教师机，已拒收。请联系老师核对教师公钥配置。");
            return false;
        }
        string? manifestJson = null;
        string? latestVersion = null;
        if (selfUpdate)
        {
            if (string.IsNullOrWhiteSpace(offer.ManifestJson))
            {
                StatusChanged?.Invoke("已忽略未附带发布签名的更新推送。");
                return false;
            }
            // Verify the release signature locally before accepting the package.
            try
            {
                var verified = UpdateChecker.VerifyAndCompare(
                    offer.ManifestJson, _config.ReleasePublicKey,
                    ProtocolInfo.AppVersion, "windows");
                if (!verified.HasUpdate || string.IsNullOrWhiteSpace(verified.Manifest.WinStudentDeltaSha256)
                    || !verified.Manifest.WinStudentDeltaSha256.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    StatusChanged?.Invoke("当前已是最新版本或增量包哈希不匹配。");
                    return false;
                }
                manifestJson = offer.ManifestJson;
                latestVersion = verified.LatestVersion;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("拒绝更新推送：" + ex.Message);
                return false;
            }
        }
        // The validator supplies the name used to save the file. Update offers are validated by
        // their own rules through the selfUpdate flag.
        if (!FileTransferValidator.TryValidateOffer(offer, selfUpdate, out var safeName, out var error))
        {
            StatusChanged?.Invoke("已拒绝接收文件：" + error);
            return false;
        }

        // A new accepted offer abandons any unfinished transfer and deletes that transfer's temp
        // file.
        activeReceive?.Dispose();
        activeReceive = null;
        try
        {
            activeReceive = new ActiveFileReceive(offer, safeName, mode, manifestJson, latestVersion);
            StatusChanged?.Invoke(selfUpdate
                ? "正在接收内网更新包 " + safeName + "…"
                : "正在接收课堂资料：" + safeName + "…");
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("创建文件缓存失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Chunks for another transfer id or that fail to decode are dropped silently. Each chunk must
    /// start exactly at the bytes received so far and must not exceed the total. With a total of
    /// 100 and 60 received, a 50-byte chunk at offset 60 reaches 110 and aborts the whole transfer,
    /// and so does any chunk at offset 40.
    /// </summary>
    private void HandleFileChunk(byte[] payload, ref ActiveFileReceive? activeReceive)
    {
        if (activeReceive is null) return;
        if (!FileChunkCodec.TryDecode(payload, out var transferId, out var offset, out var chunk)) return;
        if (!string.Equals(transferId, activeReceive.TransferId, StringComparison.Ordinal)) return;
        if (offset != activeReceive.ReceivedBytes || activeReceive.ReceivedBytes + chunk.Length > activeReceive.TotalSize)
        {
            activeReceive.Dispose();
            activeReceive = null;
            StatusChanged?.Invoke("文件分块顺序异常，已中止接收。");
            return;
        }
        activeReceive.Append(chunk.Span);
        if (activeReceive.ReceivedBytes < activeReceive.TotalSize) return;

        // Detaching before hashing means a failed hash check or save cannot leave a closed receive
        // attached to the loop.
        var completed = activeReceive;
        activeReceive = null;
        var actualHash = completed.FinishAndGetSha256();
        if (!actualHash.Equals(completed.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            completed.Dispose();
            StatusChanged?.Invoke("接收文件 SHA-256 校验不一致，已丢弃。");
            return;
        }
        try
        {
            if (string.Equals(completed.Mode, FileTransferModes.UpdateDelta, StringComparison.Ordinal)
                && completed.ManifestJson is not null && completed.LatestVersion is not null)
            {
                // Update packages go to a uniquely named temp .zip with the version in the name.
                // The verified manifest and path are then handed on.
                var path = Path.Combine(Path.GetTempPath(),
                    $"JalsaRio-Student-Delta-{completed.LatestVersion}-{Guid.NewGuid():N}.zip");
                File.Move(completed.TempPath, path, overwrite: true);
                StatusChanged?.Invoke("已接收签名更新包 " + completed.LatestVersion);
                UpdatePackageReceived?.Invoke(completed.ManifestJson, path, completed.LatestVersion);
            }
            else
            {
                // The file is moved into a newly allocated classroom path without overwriting. If
                // something already exists there, the move throws and the failure is reported
                // instead.
                var destination = FileTransferValidator.AllocateClassroomSavePath(
                    completed.CleanName, ClassroomSaveRootOverride);
                File.Move(completed.TempPath, destination, overwrite: false);
                // Flagged as a reference only when the offer asked for it and the name is an image
                // name.
                var isReference = string.Equals(completed.Mode, FileTransferModes.ReferenceImage, StringComparison.Ordinal)
                    && FileTransferValidator.IsImageFileName(completed.CleanName);
                StatusChanged?.Invoke("已接收课堂资料：" + Path.GetFileName(destination));
                FileReceived?.Invoke(destination, Path.GetFileName(destination), isReference);
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("保存课堂文件失败：" + ex.Message);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only frees the hash.
            // After a failed move it deletes the temp file.
            completed.Dispose();
        }
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Owns one temp file and a running SHA-256 covering exactly the bytes appended, so the hash
    /// matches what was written.
    /// </summary>
    private sealed class ActiveFileReceive : IDisposable
    {
        private FileStream? _stream;
        private readonly System.Security.Cryptography.IncrementalHash _hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        public string TransferId { get; }
        public string CleanName { get; }
        public long TotalSize { get; }
        public string ExpectedSha256 { get; }
        public string Mode { get; }
        public string? ManifestJson { get; }
        public string? LatestVersion { get; }
        public string TempPath { get; }
        public long ReceivedBytes { get; private set; }

        public ActiveFileReceive(FileOfferMessage offer, string cleanName, string mode, string? manifestJson, string? latestVersion)
        {
            TransferId = offer.TransferId;
            CleanName = cleanName;
            TotalSize = offer.Size;
            // Normalized to trimmed lowercase hex for comparison with the lowercase result of
            // FinishAndGetSha256.
            ExpectedSha256 = offer.Sha256.Trim().ToLowerInvariant();
            Mode = mode;
            ManifestJson = manifestJson;
            LatestVersion = latestVersion;
            // The random name together with CreateNew means the file is always newly created. The
            // constructor throws instead of reusing an existing path.
            TempPath = Path.Combine(Path.GetTempPath(), "jalsario-rx-" + Guid.NewGuid().ToString("N") + ".part");
            _stream = new FileStream(TempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
        }

        public void Append(ReadOnlySpan<byte> chunk)
        {
            _stream?.Write(chunk);
            _hash.AppendData(chunk);
            ReceivedBytes += chunk.Length;
        }

        /// <summary>
        /// Closes the file before returning the digest so it can be moved afterwards. The hash is
        /// reset, so this is meant to be called once.
        /// </summary>
        public string FinishAndGetSha256()
        {
            _stream?.Flush();
            _stream?.Dispose();
            _stream = null;
            return Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes the temp file if it still exists. Failures while deleting are ignored.
        /// </summary>
        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
            _hash.Dispose();
            try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Waits on the shared write lock so concurrent writers send whole packets one after another.
    /// </summary>
    private async Task WriteJsonAsync<T>(Stream stream, PacketType type, T value, CancellationToken token)
    {
        await _writeLock.WaitAsync(token);
        try { await PacketIO.WriteJsonAsync(stream, type, value, token); }
        finally { _writeLock.Release(); }
    }

    private async Task WriteAsync(Stream stream, PacketType type, byte[]? payload, CancellationToken token)
    {
        await _writeLock.WaitAsync(token);
        try { await PacketIO.WriteAsync(stream, type, payload, token); }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Re-arms the shared timeout source on every read. An infinite delay turns the timer off for
    /// reads before the first heartbeat. A cancellation that did not come from the session token
    /// can only be the timer, so it becomes a heartbeat-timeout IOException.
    /// </summary>
    private static async Task<Packet> ReadAsync(
        Stream stream, CancellationTokenSource timeout, CancellationToken token, bool useTimeout, int maxPayload)
    {
        timeout.CancelAfter(useTimeout ? ReadTimeout : Timeout.InfiniteTimeSpan);
        try { return await PacketIO.ReadAsync(stream, maxPayload, allowEmptyVideo: true, timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new IOException("教师机心跳超时。"); }
    }

    /// <summary>
    /// Cancels the session and closes the socket so a pending read ends. It then waits for the
    /// session task and ignores how that task ended.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_sessionCts is not null) await _sessionCts.CancelAsync();
        _tcp?.Close();
        if (_sessionTask is not null)
            try { await _sessionTask; } catch { /* cancellation/disconnect */ }
    }

    /// <summary>
    /// Set atomically so DisposeAsync runs its cleanup only once, even with concurrent calls.
    /// </summary>
    private int _disposed;
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        await DisconnectAsync();
        _tcp?.Dispose(); _sessionCts?.Dispose(); _connectLock.Dispose();
    }
}
