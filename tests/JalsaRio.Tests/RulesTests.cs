/*
 * Tests the student side's guard rules. LAN discovery answers only requests signed with the shared
 * key, and answers each nonce once. Update manifests and staged updates are checked against a
 * release key. Packet reads enforce a size limit and a full length. User input is normalised and
 * filtered. An H.264 decoder turns an MPEG-TS stream made by ffmpeg into scaled BGRA frames. Each
 * test builds its own inputs and restores or deletes the files it touches; the decoder test needs
 * an ffmpeg executable on the path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using JalsaRio.Shared;
using JalsaRio.Student;

namespace JalsaRio.Tests;

public class RulesTests
{
    [Fact]
    public async Task DiscoveryAnswersOnlyRequestsSignedWithTheSharedKey()
    {
        // The listener binds this fixed UDP port, while the test's own client uses an OS-chosen
        // loopback port, so replies come back to the client.
        const int port = 47911;
        var listener = new DiscoveryListener(new AppConfig { SharedKey = TestTeacher.SharedKey, DiscoveryPort = port });
        // TeacherFound may fire on another thread, so ports go into a blocking collection that
        // Next can wait on with a timeout.
        using var found = new System.Collections.Concurrent.BlockingCollection<int>();
        listener.TeacherFound += endpoint => found.Add(endpoint.Port);
        listener.Start();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Each request is signed with the given key over its nonce, and tcpPort is the teacher
        // port the listener reports through TeacherFound.
        async Task SendAsync(string key, string nonce, int tcpPort = 47900)
        {
            var datagram = DiscoveryJson.Serialize(new DiscoveryRequest
            { Magic = "JalsaRio-LAN-V1", Nonce = nonce, TcpPort = tcpPort, Auth = Security.Sign(key, Security.DiscoveryRequestMessage(nonce)) });
            await udp.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        // If this wrong-key request were accepted, TeacherFound would report 47900 twice and the
        // final assertion would fail.
        await SendAsync("wrong-key", "n1");
        await SendAsync(TestTeacher.SharedKey, "n2");
        // The first reply must be signed for nonce n2 and the machine name it carries, so the
        // wrong-key request got no valid answer first.
        var reply = await udp.ReceiveAsync();
        var response = DiscoveryJson.Deserialize<DiscoveryResponse>(reply.Buffer)!;
        Assert.True(Security.Verify(TestTeacher.SharedKey, Security.DiscoveryResponseMessage("n2", response.MachineName), response.Auth));
        // A request seen again, whatever port it now names, gets no second answer.
        await SendAsync(TestTeacher.SharedKey, "n2", 47999);
        await SendAsync(TestTeacher.SharedKey, "n3", 47902);
        // Each call waits up to 10 seconds and yields 0 on timeout, so a missing event fails the
        // assertion instead of hanging.
        int Next() => found.TryTake(out var tcpPort, 10000) ? tcpPort : 0;
        // 47900 comes from n2 and 47902 from n3; the replayed n2 naming 47999 produced no event
        // between them.
        Assert.Equal((47900, 47902), (Next(), Next()));
        await listener.DisposeAsync();
    }

    [Fact]
    public void UpdateManifestMustCarryTheReleaseSignature()
    {
        using var release = new TestTeacher(trusted: false);
        // Only the signature matters here, so a dummy 64-character hash and a size of 10 are
        // enough.
        var manifest = new UpdateManifest { LatestVersion = "9.0.0", Notes = "n", WinStudentDeltaSha256 = new string('a', 64), WinStudentDeltaSize = 10 };
        manifest.Signature = release.Sign(manifest.SignedPayload());
        manifest.SignatureV2 = release.Sign(manifest.SignedPayloadV2());
        var json = JsonSerializer.Serialize(manifest);
        // The manifest's 9.0.0 is newer than the current 2.8.6, so a correctly signed manifest
        // reports an update.
        Assert.True(UpdateChecker.VerifyAndCompare(json, release.PublicKey, "2.8.6", "windows").HasUpdate);

        // The size is changed after signing, so the signed payload no longer matches and
        // verification throws instead of returning a result.
        manifest.WinStudentDeltaSize = 11;
        Assert.Throws<UnauthorizedAccessException>(() => UpdateChecker.VerifyAndCompare(JsonSerializer.Serialize(manifest), release.PublicKey, "2.8.6", "windows"));
        // A string that is not a key makes Verify return false rather than throw.
        Assert.False(TeacherKey.Verify("not a key", "m", manifest.Signature));
    }

    [Fact]
    public void StagedUpdateNeedsTheReleaseKey()
    {
        using var release = new TestTeacher(trusted: false);
        using var other = new TestTeacher(trusted: false);
        var staging = DeltaUpdateHelper.StagingDirectory;
        string manifestPath = Path.Combine(staging, "manifest.json"), deltaPath = Path.Combine(staging, "delta.zip");
        // If the staging parent is missing, it is the directory to remove afterwards. If only
        // staging is missing, it is staging. If both exist, it is null, so nothing already present
        // is deleted.
        var created = Directory.Exists(Path.GetDirectoryName(staging)) ? Directory.Exists(staging) ? null : staging : Path.GetDirectoryName(staging);
        // Staged files that already exist are read into memory here and written back in the
        // finally block.
        var kept = new[] { manifestPath, deltaPath }.Where(File.Exists).ToDictionary(p => p, File.ReadAllBytes);
        var install = Path.Combine(Path.GetTempPath(), "jr-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        try
        {
            foreach (var path in kept.Keys) File.Delete(path);
            // With nothing staged, the expected result code is 2.
            Assert.Equal(2, DeltaUpdateHelper.ApplyStagedSystemUpdate(install, "Student", release.PublicKey, "2.8.6"));

            byte[] delta = [1, 2, 3];
            // The hash, size and base generation all match the delta, so the signing key is the
            // one thing that is not the release key.
            var manifest = new UpdateManifest { LatestVersion = "9.0.0", Notes = "n", BaseGeneration = UpdateChecker.CurrentBaseGeneration, WinStudentDeltaSha256 = FileTransferValidator.Sha256Hex(delta), WinStudentDeltaSize = delta.Length };
            manifest.Signature = other.Sign(manifest.SignedPayload());
            manifest.SignatureV2 = other.Sign(manifest.SignedPayloadV2());
            Directory.CreateDirectory(staging);
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest));
            File.WriteAllBytes(deltaPath, delta);
            // A manifest signed by a foreign key gives result code 9, and both staged files are
            // deleted.
            Assert.Equal(9, DeltaUpdateHelper.ApplyStagedSystemUpdate(install, "Student", release.PublicKey, "2.8.6"));
            Assert.False(File.Exists(manifestPath) || File.Exists(deltaPath));
        }
        finally
        {
            foreach (var pair in kept) File.WriteAllBytes(pair.Key, pair.Value);
            if (created is not null && Directory.Exists(created)) Directory.Delete(created, true);
            Directory.Delete(install, true);
        }
    }

    [Fact]
    public async Task PacketsOverTheLimitOrCutShortAreRefused()
    {
        var stream = new MemoryStream();
        await PacketIO.WriteAsync(stream, PacketType.Frame, new byte[100], CancellationToken.None);
        stream.Position = 0;
        // A 100-byte payload read with a limit of 99 is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => PacketIO.ReadAsync(stream, 99, false, CancellationToken.None));
        // The first 50 bytes are read with a generous limit of 1000, so only the truncation can
        // make the read fail.
        var cut = new MemoryStream(stream.ToArray(), 0, 50);
        await Assert.ThrowsAsync<EndOfStreamException>(() => PacketIO.ReadAsync(cut, 1000, false, CancellationToken.None));
    }

    [Fact]
    public void InputRulesOfTheStudentApp()
    {
        // Full-width digits are converted and the hyphen and space dropped, so "１２3-45 6" becomes
        // "123456".
        Assert.Equal("123456", TeacherPairing.NormalizeCode("１２3-45 6"));
        // An empty password never matches, not even an empty expected value.
        Assert.False(UnlockPassword.Matches("", ""));
        Assert.True(UnlockPassword.Matches("8866", "8866"));
        Assert.False(UnlockPassword.Matches("8867", "8866"));
        // A whitespace-only seat is cleaned away, so the display name falls back to "PC-01".
        Assert.Equal("PC-01", StudentProfile.FormatDisplayName("PC-01", StudentProfile.CleanField(" \t", 20), ""));
        // An allowed domain also admits its subdomains, but not a different name that merely ends
        // in the same letters.
        Assert.True(UrlValidator.TryValidate("https://www.example.com/a", ["example.com"], out _, out _));
        Assert.False(UrlValidator.TryValidate("https://badexample.com/", ["example.com"], out _, out _));
        Assert.False(UrlValidator.TryValidate("file:///etc/passwd", [], out _, out _));
        // The "..\\" parts are stripped and the offer is still accepted under the bare name
        // "x.txt".
        Assert.True(FileTransferValidator.TryValidateOffer(new FileOfferMessage { TransferId = "t", FileName = "..\\..\\x.txt", Size = 1, Sha256 = new string('a', 64) }, false, out var safeName, out _));
        Assert.Equal("x.txt", safeName);
        // The same kind of plain offer is refused when the second argument is true.
        Assert.False(FileTransferValidator.TryValidateOffer(new FileOfferMessage { TransferId = "t", FileName = "x.txt", Size = 1, Sha256 = new string('a', 64) }, true, out _, out _));
    }

    [Fact]
    public async Task DecoderTurnsTheTeachersStreamIntoFrames()
    {
        // Makes 300 frames of a 320x240 test pattern at 30 fps as zero-latency H.264 with a
        // keyframe every 30 frames, written as MPEG-TS to standard output.
        var ffmpeg = new System.Diagnostics.ProcessStartInfo("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=320x240:rate=30 -frames:v 300 -c:v libx264 -preset ultrafast -tune zerolatency -g 30 -pix_fmt yuv420p -f mpegts pipe:1") { RedirectStandardOutput = true, UseShellExecute = false };
        using var encoder = System.Diagnostics.Process.Start(ffmpeg)!;
        var ts = new MemoryStream();
        // The whole encoder output is buffered before decoding starts.
        await encoder.StandardOutput.BaseStream.CopyToAsync(ts);
        // The decoder scales to 160x120 BGRA, so each frame is 160 * 120 * 4 = 76,800 bytes.
        await using var decoder = new H264Decoder(new VideoStartInfo { Width = 320, Height = 240 }, 160, 120, false, H264Decoder.OutputFormat.Bgra);
        var frame = new TaskCompletionSource<byte[]>();
        decoder.FrameDecoded += data => frame.TrySetResult(data);
        decoder.Start();
        await decoder.WriteChunkAsync(ts.ToArray(), CancellationToken.None);
        // The test fails if no frame is decoded within 15 seconds.
        Assert.Same(frame.Task, await Task.WhenAny(frame.Task, Task.Delay(15000)));
        Assert.Equal(160 * 120 * 4, frame.Task.Result.Length);
    }
}
