/*
 * The teacher side of one session for the tests: a loopback TCP pair whose student end runs
 * StudentConnection.RunConnectedSessionAsync, and an ECDSA P-256 key that signs like a teacher.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalsaRio.Shared;
using JalsaRio.Student;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace JalsaRio.Tests;

internal sealed class TestTeacher : IDisposable
{
    /// <summary>
    /// The shared key signs discovery and the Hello and Welcome messages, the cert hash is mixed
    /// into the signed handshake and pairing messages, and the LAN address is passed to the session
    /// as the peer address even though the socket is loopback.
    /// </summary>
    public const string SharedKey = "classroom-key", CertSha256 = "A1B2C3", LanAddress = "192.168.1.20";
    /// <summary>
    /// Each instance gets a fresh P-256 key pair, so keys trusted in one test never carry over to
    /// another.
    /// </summary>
    private readonly AsymmetricCipherKeyPair _key = NewKey();
    private readonly TcpClient _studentEnd = new(), _teacherEnd;
    /// <summary>
    /// The last auto-assigned command number; CommandAsync pre-increments it, so the first command
    /// is 1.
    /// </summary>
    private long _seq;
    public string PublicKey { get; }
    public Stream Stream { get; }
    public StudentConnection Student { get; }
    /// <summary>
    /// A trust file unique to this instance, passed to StudentConnection so that pairing writes
    /// nowhere else, and deleted in Dispose.
    /// </summary>
    public string TrustedPath { get; } = Path.Combine(Path.GetTempPath(), "jr-trust-" + Guid.NewGuid().ToString("N") + ".json");
    /// <summary>
    /// Starts as a completed task until HandshakeAsync replaces it with the student's running
    /// session, so tests can await its fault.
    /// </summary>
    public Task Session { get; private set; } = Task.CompletedTask;
    public string Nonce { get; } = Security.CreateNonce();
    /// <summary>
    /// Empty until HandshakeAsync, whose StudentNonce is part of every command and pairing
    /// signature, so those need the handshake first.
    /// </summary>
    public HelloMessage Hello { get; private set; } = new();

    public TestTeacher(bool trusted, Action<AppConfig>? configure = null)
    {
        // The public key is base64 of the DER SubjectPublicKeyInfo, the same string the Welcome
        // sends as TeacherKey.
        PublicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_key.Public).GetEncoded());
        // A trusted instance lists its own public key, and configure can change the config before
        // the student connection is built from it.
        var config = new AppConfig { SharedKey = SharedKey, TeacherPublicKeys = trusted ? [PublicKey] : [] };
        configure?.Invoke(config);
        Student = new StudentConnection(config, allowLocalPresentationForTests: true, null, TrustedPath);
        // Port 0 lets the OS choose a free port. The synchronous Connect completes against the
        // listen backlog, so the Accept that follows returns the teacher end, and the listener is
        // then stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _studentEnd.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        _teacherEnd = listener.AcceptTcpClient();
        listener.Stop();
        Stream = _teacherEnd.GetStream();
    }

    private static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    public string Sign(string message)
    {
        // PLAIN-ECDSA gives the raw r and s values rather than a DER sequence, returned as base64.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, _key.Private);
        var data = Encoding.UTF8.GetBytes(message);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>Challenge, Hello check and signed Welcome; returns the student's first status.</summary>
    public async Task<StudentStatusMessage> HandshakeAsync(string sharedKey = SharedKey)
    {
        // The session runs on the student socket with the given cert hash, while the test writes
        // and reads through the teacher end.
        Session = Student.RunConnectedSessionAsync(_studentEnd.GetStream(), IPAddress.Parse(LanAddress), CancellationToken.None, peerCertSha256: CertSha256);
        await PacketIO.WriteJsonAsync(Stream, PacketType.Challenge, new ChallengeMessage { Nonce = Nonce }, CancellationToken.None);
        Hello = PacketIO.ReadJson<HelloMessage>(await ReadAsync(PacketType.Hello));
        Assert.True(Security.Verify(SharedKey, Security.StudentHelloMessage(Nonce, Hello.MachineName, CertSha256), Hello.Auth));
        // Auth uses the sharedKey argument, so a wrong key can be tested. TeacherSignature proves
        // the ECDSA key over both nonces, the machine name and the cert hash.
        await PacketIO.WriteJsonAsync(Stream, PacketType.Welcome, new WelcomeMessage
        {
            Nonce = Nonce, Version = 3, TeacherKey = PublicKey,
            Auth = Security.Sign(sharedKey, Security.TeacherWelcomeMessage(Nonce)),
            TeacherSignature = Sign(TeacherKey.WelcomeMessage(Nonce, Hello.StudentNonce, Hello.MachineName, CertSha256))
        }, CancellationToken.None);
        return PacketIO.ReadJson<StudentStatusMessage>(await ReadAsync(PacketType.StudentStatus));
    }

    public Task CommandAsync(string name, string? mode = null, string? payload = null, long? seq = null, bool signed = true)
    {
        // An explicit seq does not move _seq. For example, after auto 1 and explicit 1 and 2, the
        // next auto command is 2.
        var number = seq ?? ++_seq;
        return PacketIO.WriteJsonAsync(Stream, PacketType.Command, new CommandMessage
        {
            Seq = number, Name = name, Mode = mode, Payload = payload,
            Signature = signed ? Sign(TeacherKey.CommandMessage(Nonce, Hello.StudentNonce, number, name, mode, payload)) : null
        }, CancellationToken.None);
    }

    public async Task<Packet> ReadAsync(PacketType type)
    {
        while (true)
        {
            // Allows packets up to 16 MiB, and skips packets of other types until the wanted one
            // arrives.
            var read = PacketIO.ReadAsync(Stream, 16 * 1024 * 1024, false, CancellationToken.None);
            // Each read gets 10 seconds, and the TimeoutException names the packet type that was
            // awaited.
            if (await Task.WhenAny(read, Task.Delay(10000)) != read) throw new TimeoutException(type.ToString());
            var packet = await read;
            if (packet.Type == type) return packet;
        }
    }

    /// <summary>
    /// Closes both sockets of the pair and deletes this instance's trust file.
    /// </summary>
    public void Dispose()
    {
        _teacherEnd.Close();
        _studentEnd.Close();
        File.Delete(TrustedPath);
    }
}
