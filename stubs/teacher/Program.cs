/*
 * Stand-in for the teacher computer, so the student app can be run against something here. A
 * console program that speaks the protocol as StudentConnection and DiscoveryListener read it,
 * with JalsaRio.Shared's own types: it signs with its own ECDSA P-256 key, binds its welcome to
 * its own self-signed TLS certificate and sends what it is told on stdin (see Help below).
 *
 *   dotnet JalsaRio.TeacherStandIn.dll [--shared-key K] [--port 47900] [--discovery-port 47901] [--state DIR]
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using JalsaRio.Shared;

// Reads --shared-key, --port, --discovery-port and --state, falling back to AppConfig defaults for
// the first three and a folder in the user profile for the last. It loads or creates the teacher
// and release ECDSA keys and a self-signed TLS certificate in that folder, then prints the public
// keys and the certificate hash. A background loop accepts TCP clients, runs TLS and the Session
// handshake, and makes each session that completes the handshake the current one, so the latest
// student receives commands. Console lines split into at most three parts: discover, manifest and
// serve need no student, and other words go to the current session. A failing command prints its
// error and the loop continues, while quit or end of input exits.
const string Help = """
    commands: discover IP | pair | cmd NAME [PAYLOAD] | present FILE|testsrc [fullscreen|window] | stop
              send FILE [save|reference_image|update_delta MANIFEST] | manifest VERSION FILE [URL] | serve DIR PORT | quit
    """;
var defaults = new AppConfig();
string Option(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
var sharedKey = Option("--shared-key", defaults.SharedKey);
var port = int.Parse(Option("--port", defaults.TcpPort.ToString()));
var discoveryPort = int.Parse(Option("--discovery-port", defaults.DiscoveryPort.ToString()));
var state = Directory.CreateDirectory(Option("--state", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalsario-teacher"))).FullName;

ECDsa LoadKey(string file)
{
    var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var path = Path.Combine(state, file);
    if (File.Exists(path)) key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(path)), out _);
    else File.WriteAllText(path, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
    return key;
}
string PublicKeyOf(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
string SignWith(ECDsa key, string message) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256));

var teacherKey = LoadKey("teacher.key");
var releaseKey = LoadKey("release.key");
var teacherPublicKey = PublicKeyOf(teacherKey);
var certPath = Path.Combine(state, "tls.pfx");
if (!File.Exists(certPath))
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=JalsaRio", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    File.WriteAllBytes(certPath, created.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, null);
var certSha256 = FileTransferValidator.Sha256Hex(certificate.RawData);
Console.WriteLine($"teacher public key (TeacherPublicKeys): {teacherPublicKey}");
Console.WriteLine($"release public key (ReleasePublicKey): {PublicKeyOf(releaseKey)}");
Console.WriteLine($"shared key \"{sharedKey}\", TLS certificate SHA-256 {certSha256}");

Session? session = null;
var listener = new TcpListener(IPAddress.Any, port);
listener.Start();
Console.WriteLine($"listening on TCP {port}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            var remote = client.Client.RemoteEndPoint;
            try
            {
                var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(certificate);
                var next = new Session(ssl, sharedKey, teacherKey, teacherPublicKey, certSha256);
                await next.HandshakeAsync();
                session = next;
                Console.WriteLine($"student {next.MachineName} connected from {remote} (app {next.AppVersion})");
                await next.RunAsync();
            }
            catch (Exception ex) { Console.WriteLine($"session with {remote} ended: {ex.Message}"); }
            finally { client.Close(); }
        });
    }
});

CancellationTokenSource? presenting = null;
string? line;
while ((line = Console.ReadLine()) is not null)
{
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    try
    {
        switch (parts[0])
        {
            case "quit": return;
            case "discover": await DiscoverAsync(IPAddress.Parse(parts[1])); break;
            case "manifest": WriteManifest(parts[1], parts[2].Split(' ', 2)); break;
            case "serve": Serve(parts[1], int.Parse(parts[2])); break;
            default:
                if (session is null) { Console.WriteLine("no student connected"); break; }
                switch (parts[0])
                {
                    case "pair": await session.PairAsync(); break;
                    case "cmd":
                        var payload = parts.Length > 2 ? parts[2] : null;
                        await (parts[1] == CommandNames.Display ? session.CommandAsync(parts[1], payload, null) : session.CommandAsync(parts[1], null, payload));
                        break;
                    case "present":
                        presenting?.Cancel();
                        presenting = new CancellationTokenSource();
                        var rest = parts.Length > 2 ? parts[2] : "fullscreen";
                        _ = session.PresentAsync(parts[1], rest, presenting.Token);
                        break;
                    case "stop": presenting?.Cancel(); break;
                    case "send": await session.SendFileAsync(parts[1], parts.Length > 2 ? parts[2].Split(' ', 2) : []); break;
                    default: Console.WriteLine(Help); break;
                }
                break;
        }
    }
    catch (Exception ex) when (ex is not OutOfMemoryException) { Console.WriteLine("error: " + ex.Message); }
}

async Task DiscoverAsync(IPAddress student)
{
    using var udp = new UdpClient(AddressFamily.InterNetwork);
    var nonce = Security.CreateNonce();
    var request = new DiscoveryRequest { Magic = "JalsaRio-LAN-V1", Nonce = nonce, TcpPort = port, Auth = Security.Sign(sharedKey, Security.DiscoveryRequestMessage(nonce)) };
    await udp.SendAsync(DiscoveryJson.Serialize(request), new IPEndPoint(student, discoveryPort));
    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
    try
    {
        while (true)
        {
            var result = await udp.ReceiveAsync(wait.Token);
            var response = DiscoveryJson.Deserialize<DiscoveryResponse>(result.Buffer);
            var valid = response is not null && Security.Verify(sharedKey, Security.DiscoveryResponseMessage(nonce, response.MachineName), response.Auth);
            Console.WriteLine($"discovery response from {result.RemoteEndPoint}: {response?.MachineName} ({(valid ? "valid" : "INVALID")} signature)");
        }
    }
    catch (OperationCanceledException) { }
}

void WriteManifest(string version, string[] fileAndUrl)
{
    var file = Path.GetFullPath(fileAndUrl[0]);
    var bytes = File.ReadAllBytes(file);
    var manifest = new UpdateManifest
    {
        LatestVersion = version, PublishedAt = DateTime.UtcNow.ToString("yyyy-MM-dd"), Notes = "stand-in release " + version,
        WinStudentDeltaUrl = fileAndUrl.Length > 1 ? fileAndUrl[1] : string.Empty,
        WinStudentDeltaSha256 = FileTransferValidator.Sha256Hex(bytes), WinStudentDeltaSize = bytes.Length,
        BaseGeneration = UpdateChecker.CurrentBaseGeneration
    };
    manifest.Signature = SignWith(releaseKey, manifest.SignedPayload());
    manifest.SignatureV2 = SignWith(releaseKey, manifest.SignedPayloadV2());
    var path = Path.Combine(Path.GetDirectoryName(file)!, "manifest.json");
    File.WriteAllText(path, JsonSerializer.Serialize(manifest));
    Console.WriteLine($"wrote {path}");
}

void Serve(string dir, int servePort)
{
    var http = new HttpListener();
    http.Prefixes.Add($"http://127.0.0.1:{servePort}/");
    http.Start();
    var root = Path.GetFullPath(dir);
    Console.WriteLine($"serving {root} on http://127.0.0.1:{servePort}/");
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var context = await http.GetContextAsync();
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
            Console.WriteLine($"GET {context.Request.Url.AbsolutePath}");
            if (path.StartsWith(root) && File.Exists(path)) await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(path));
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    });
}
