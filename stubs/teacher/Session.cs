/*
 * Stand-in teacher: one TLS session with a student, as the teacher computer runs it. Handshake
 * (Challenge, the student's Hello checked with the shared key, Welcome signed by the teacher key
 * and bound to the certificate), heartbeats, and what the console asks for.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalsaRio.Shared;

/// <summary>
/// HandshakeAsync must come first: it sends a Challenge with this session's nonce and reads one
/// Hello, checking its proof with the shared key over the nonce, machine name and certificate hash.
/// It then either sends an Error and throws, or stores the student's name, version and nonce and
/// sends a signed Welcome. Command signatures and pairing messages all bind both nonces and the
/// certificate hash. Writes share one semaphore, so heartbeats, console commands and a presentation
/// go out one at a time. RunAsync pings every 5 seconds and prints status, errors and pair proofs,
/// checking each proof against the latest PairAsync id and code, and ignores other packets.
/// </summary>
sealed class Session(SslStream stream, string sharedKey, ECDsa key, string publicKey, string certSha256)
{
    private readonly string _nonce = Security.CreateNonce();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private long _seq;
    private string? _pairId, _pairCode;
    public string MachineName { get; private set; } = string.Empty;
    public string AppVersion { get; private set; } = string.Empty;
    private string _studentNonce = string.Empty;

    private string Sign(string message) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256));

    private async Task WriteAsync(PacketType type, byte[]? payload)
    {
        await _writeLock.WaitAsync();
        try { await PacketIO.WriteAsync(stream, type, payload, CancellationToken.None); }
        finally { _writeLock.Release(); }
    }

    private Task WriteJsonAsync<T>(PacketType type, T value) => WriteAsync(type, JsonSerializer.SerializeToUtf8Bytes(value));

    public async Task HandshakeAsync()
    {
        await WriteJsonAsync(PacketType.Challenge, new ChallengeMessage { Nonce = _nonce });
        var packet = await PacketIO.ReadAsync(stream, 64 * 1024, false, CancellationToken.None);
        if (packet.Type != PacketType.Hello) throw new InvalidDataException("expected Hello, got " + packet.Type);
        var hello = PacketIO.ReadJson<HelloMessage>(packet);
        if (!Security.Verify(sharedKey, Security.StudentHelloMessage(_nonce, hello.MachineName, certSha256), hello.Auth))
        {
            await WriteJsonAsync(PacketType.Error, new ErrorMessage { Message = "共享密钥不一致" });
            throw new UnauthorizedAccessException("the student's hello proof does not match the shared key");
        }
        (MachineName, AppVersion, _studentNonce) = (hello.MachineName, hello.AppVersion, hello.StudentNonce);
        await WriteJsonAsync(PacketType.Welcome, new WelcomeMessage
        {
            Nonce = _nonce, Version = ProtocolInfo.Version, TeacherKey = publicKey,
            Auth = Security.Sign(sharedKey, Security.TeacherWelcomeMessage(_nonce)),
            TeacherSignature = Sign(TeacherKey.WelcomeMessage(_nonce, _studentNonce, MachineName, certSha256))
        });
    }

    /// <summary>Heartbeats every 5 seconds; prints what the student sends until it goes.</summary>
    public async Task RunAsync()
    {
        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () => { while (!stop.IsCancellationRequested) { await WriteAsync(PacketType.Ping, null); await Task.Delay(5000, stop.Token); } });
        try
        {
            while (true)
            {
                var packet = await PacketIO.ReadAsync(stream, 1024 * 1024, false, CancellationToken.None);
                switch (packet.Type)
                {
                    case PacketType.StudentStatus:
                        var s = PacketIO.ReadJson<StudentStatusMessage>(packet);
                        Console.WriteLine($"status: name={s.StudentName} seat={s.SeatNumber} hand={s.HandRaised} mode={s.Mode} locked={s.Locked} " +
                            $"fps={s.DecodedFps:0.#}/{s.DisplayedFps:0.#} verified={s.TeacherVerified} version={s.AppVersion} note={s.Note}");
                        break;
                    case PacketType.Error: Console.WriteLine("error from student: " + PacketIO.ReadJson<ErrorMessage>(packet).Message); break;
                    case PacketType.PairProof:
                        var proof = PacketIO.ReadJson<PairProofMessage>(packet);
                        var valid = proof.PairId == _pairId && _pairCode is not null && Security.Verify(_pairCode,
                            Security.PairProofMessage(proof.PairId, _nonce, _studentNonce, certSha256, publicKey), proof.Proof);
                        Console.WriteLine($"pair proof for {proof.PairId}: {(valid ? "valid" : "INVALID")}");
                        break;
                }
            }
        }
        finally { stop.Cancel(); }
    }

    public async Task PairAsync()
    {
        _pairId = Guid.NewGuid().ToString("N");
        _pairCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        await WriteJsonAsync(PacketType.PairRequest, new PairRequestMessage
        {
            PairId = _pairId, TeacherName = Environment.MachineName, ExpiresInSeconds = 120,
            Confirm = Security.Sign(_pairCode, Security.PairConfirmMessage(_pairId, _nonce, _studentNonce, certSha256, publicKey))
        });
        Console.WriteLine($"pairing code (show it to the student): {_pairCode}");
    }

    public async Task CommandAsync(string name, string? mode, string? payload)
    {
        var seq = Interlocked.Increment(ref _seq);
        await WriteJsonAsync(PacketType.Command, new CommandMessage
        {
            Seq = seq, Name = name, Mode = mode, Payload = payload,
            Signature = Sign(TeacherKey.CommandMessage(_nonce, _studentNonce, seq, name, mode, payload))
        });
        Console.WriteLine($"sent {name} (seq {seq})");
    }

    public async Task SendFileAsync(string file, string[] modeAndManifest)
    {
        var bytes = File.ReadAllBytes(file);
        var mode = modeAndManifest.Length > 0 ? modeAndManifest[0] : FileTransferModes.Save;
        var offer = new FileOfferMessage
        {
            TransferId = Guid.NewGuid().ToString("N"), FileName = Path.GetFileName(file), Size = bytes.Length,
            Sha256 = FileTransferValidator.Sha256Hex(bytes),
            ManifestJson = modeAndManifest.Length > 1 ? File.ReadAllText(modeAndManifest[1]) : null
        };
        await CommandAsync(CommandNames.FileOffer, mode, JsonSerializer.Serialize(offer));
        for (var offset = 0; offset < bytes.Length; offset += 64 * 1024)
            await WriteAsync(PacketType.FileChunk, FileChunkCodec.Encode(offer.TransferId, offset, bytes.AsSpan(offset, Math.Min(64 * 1024, bytes.Length - offset))));
        Console.WriteLine($"sent {bytes.Length} bytes of {offer.FileName}");
    }

    /// <summary>VideoStart, ffmpeg's H.264 TS cut into whole frames, VideoStop at the end or on stop.</summary>
    public async Task PresentAsync(string source, string displayMode, CancellationToken token)
    {
        var (width, height) = source == "testsrc" ? (1280, 720) : Probe(source);
        var ffmpeg = new ProcessStartInfo(Environment.GetEnvironmentVariable("JALSARIO_FFMPEG") ?? "ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in source == "testsrc" ? ["-re", "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=30"] : new[] { "-re", "-i", source })
            ffmpeg.ArgumentList.Add(arg);
        foreach (var arg in "-an -c:v libx264 -preset ultrafast -tune zerolatency -g 30 -pix_fmt yuv420p -f mpegts pipe:1".Split(' '))
            ffmpeg.ArgumentList.Add(arg);
        using var process = Process.Start(ffmpeg)!;
        _ = process.StandardError.ReadToEndAsync();
        await WriteJsonAsync(PacketType.Start, new VideoStartInfo { Width = width, Height = height, Fps = 30, DisplayMode = DisplayModes.Normalize(displayMode), SessionId = Guid.NewGuid().ToString("N") });
        Console.WriteLine($"presenting {source} {width}x{height} ({displayMode})");
        var chunker = new TsFrameChunker();
        var buffer = new byte[64 * 1024];
        var frames = 0;
        try
        {
            int read;
            while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, token)) > 0)
                foreach (var frame in chunker.Feed(buffer.AsSpan(0, read))) { await WriteAsync(PacketType.Frame, frame.Data); frames++; }
            if (chunker.Flush() is { } last) await WriteAsync(PacketType.Frame, last.Data);
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (!process.HasExited) process.Kill();
            await WriteAsync(PacketType.Stop, null);
            Console.WriteLine($"presentation stopped after {frames} frames");
        }
    }

    private static (int, int) Probe(string file)
    {
        var probe = new ProcessStartInfo("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "csv=p=0", file]) { RedirectStandardOutput = true };
        using var process = Process.Start(probe)!;
        var size = process.StandardOutput.ReadToEnd().Trim().Split(',');
        return (int.Parse(size[0]), int.Parse(size[1]));
    }
}
