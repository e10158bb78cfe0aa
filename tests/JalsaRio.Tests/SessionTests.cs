/*
 * Runs end-to-end tests of a student session that TestTeacher drives over a loopback TCP pair.
 * They cover the shared-key handshake, signed and sequenced teacher commands, presentation
 * packets, a classroom file transfer, the profile in the first status, and pairing, where an
 * untrusted teacher is trusted after a six-digit code check. StudentConnection events complete
 * TaskCompletionSources. Within bounds each wait to ten seconds, so a missing event fails the test
 * instead of hanging it. RequestPairingAsync sets up the common start of pairing and hands the
 * undisposed TestTeacher to its caller.
 */
using System.Text.Json;
using JalsaRio.Shared;
using JalsaRio.Student;

namespace JalsaRio.Tests;

public class SessionTests
{
    /// <summary>
    /// Waits up to ten seconds for the source and throws TimeoutException if it has not completed
    /// by then.
    /// </summary>
    private static async Task<T> Within<T>(TaskCompletionSource<T> source)
    {
        if (await Task.WhenAny(source.Task, Task.Delay(10000)) != source.Task) throw new TimeoutException();
        return source.Task.Result;
    }

    [Fact]
    public async Task TrustedTeacherSessionRunsSignedCommandsOnly()
    {
        using var teacher = new TestTeacher(trusted: true);
        var reminders = new List<string>();
        var cleared = new TaskCompletionSource<bool>();
        teacher.Student.ReminderReceived += reminders.Add;
        teacher.Student.HandCleared += () => cleared.TrySetResult(true);

        await teacher.HandshakeAsync();
        Assert.True(teacher.Student.TeacherVerified);

        // This command is auto-numbered 1. "replayed" reuses 1 and is dropped. The unsigned
        // command is dropped without using up 2, because the signed clear_hand with 2 is still
        // run.
        await teacher.CommandAsync("remind", payload: "交作业");
        await teacher.CommandAsync("remind", payload: "replayed", seq: 1);
        await teacher.CommandAsync("remind", payload: "unsigned", seq: 2, signed: false);
        await teacher.CommandAsync("clear_hand", seq: 2);
        // Waiting for the last command's event gives the earlier commands time to be handled
        // before the reminder list is checked.
        await Within(cleared);
        Assert.Equal(["交作业"], reminders);
    }

    [Fact]
    public async Task WrongSharedKeyEndsTheSession()
    {
        using var teacher = new TestTeacher(trusted: true);
        // The Welcome's Auth is made with a different key, so the student sends no status and the
        // handshake's read times out.
        await Assert.ThrowsAsync<TimeoutException>(() => teacher.HandshakeAsync("another-key"));
        // The student's session task faults with UnauthorizedAccessException and leaves the
        // student disconnected.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => teacher.Session);
        Assert.False(teacher.Student.IsConnected);
    }

    [Fact]
    public async Task PresentationAndClassroomFileReachTheStudent()
    {
        using var teacher = new TestTeacher(trusted: true);
        var root = Path.Combine(Path.GetTempPath(), "jr-save-" + Guid.NewGuid().ToString("N"));
        // Saved classroom files go under a fresh temporary root, which is deleted at the end.
        teacher.Student.ClassroomSaveRootOverride = root;
        var started = new TaskCompletionSource<VideoStartInfo>();
        var frame = new TaskCompletionSource<byte[]>();
        var stopped = new TaskCompletionSource<bool>();
        var saved = new TaskCompletionSource<string>();
        teacher.Student.PresentationStarted += info => started.TrySetResult(info);
        teacher.Student.FrameReceived += data => { frame.TrySetResult(data); return Task.CompletedTask; };
        teacher.Student.PresentationStopped += () => stopped.TrySetResult(true);
        teacher.Student.FileReceived += (path, _, _) => saved.TrySetResult(path);
        await teacher.HandshakeAsync();

        // A Start packet raises PresentationStarted with the width that was sent.
        await PacketIO.WriteJsonAsync(teacher.Stream, PacketType.Start, new VideoStartInfo { Width = 640, Height = 360 }, CancellationToken.None);
        Assert.Equal(640, (await Within(started)).Width);
        // Frame payload bytes reach FrameReceived unchanged.
        await PacketIO.WriteAsync(teacher.Stream, PacketType.Frame, [0x47, 1, 2], CancellationToken.None);
        Assert.Equal([0x47, 1, 2], await Within(frame));
        await PacketIO.WriteAsync(teacher.Stream, PacketType.Stop, null, CancellationToken.None);
        await Within(stopped);

        var content = "课堂笔记"u8.ToArray();
        var offer = new FileOfferMessage { TransferId = "t1", FileName = "notes.txt", Size = content.Length, Sha256 = FileTransferValidator.Sha256Hex(content) };
        // The offer travels as the JSON payload of a file_offer command in "save" mode, followed
        // by one chunk at offset 0 holding all the content.
        await teacher.CommandAsync("file_offer", "save", JsonSerializer.Serialize(offer));
        await PacketIO.WriteAsync(teacher.Stream, PacketType.FileChunk, FileChunkCodec.Encode("t1", 0, content), CancellationToken.None);
        var path = await Within(saved);
        Assert.Equal(content, File.ReadAllBytes(path));
        // The file is saved directly in the root, not in a subfolder.
        Assert.Equal(Path.GetFullPath(root), Path.GetDirectoryName(path));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task SavedSeatAndNameReachTheTeacher()
    {
        var path = Path.Combine(Path.GetTempPath(), "jr-profile-" + Guid.NewGuid().ToString("N") + ".json");
        // The profile is written to disk and read back, and the file is deleted before the
        // handshake, so the status comes from the loaded values.
        new StudentProfile { SeatNumber = "12", StudentName = "张三" }.Save(path);
        using var teacher = new TestTeacher(trusted: true);
        teacher.Student.Profile = StudentProfile.Load(path);
        File.Delete(path);
        var status = await teacher.HandshakeAsync();
        Assert.Equal(("12", "张三"), (status.SeatNumber, status.StudentName));
    }

    /// <summary>
    /// Sets up an untrusted teacher whose handshake succeeds but leaves it unverified. It then
    /// sends a PairRequest whose Confirm is keyed by the code over the pair id, both nonces, the
    /// cert hash and the teacher key. It returns once PairRequested fires, and the caller must
    /// dispose the returned teacher.
    /// </summary>
    private static async Task<(TestTeacher Teacher, PairRequestInfo Request, string Code)> RequestPairingAsync(int expiresInSeconds = 60)
    {
        var teacher = new TestTeacher(trusted: false);
        teacher.Student.Profile = new StudentProfile { SeatNumber = "12", StudentName = "张三" };
        var requested = new TaskCompletionSource<PairRequestInfo>();
        teacher.Student.PairRequested += info => requested.TrySetResult(info);
        await teacher.HandshakeAsync();
        Assert.False(teacher.Student.TeacherVerified);
        const string code = "482913";
        await PacketIO.WriteJsonAsync(teacher.Stream, PacketType.PairRequest, new PairRequestMessage
        {
            PairId = "p1", TeacherName = "讲台", ExpiresInSeconds = expiresInSeconds,
            Confirm = Security.Sign(code, Security.PairConfirmMessage("p1", teacher.Nonce, teacher.Hello.StudentNonce, TestTeacher.CertSha256, teacher.PublicKey))
        }, CancellationToken.None);
        return (teacher, await Within(requested), code);
    }

    [Fact]
    public async Task PairingChecksTheCodeAndTrustsTheTeacherUnderItsName()
    {
        var (teacher, request, code) = await RequestPairingAsync();
        using var _ = teacher;
        var reminded = new TaskCompletionSource<string>();
        var refused = new TaskCompletionSource<bool>();
        teacher.Student.ReminderReceived += text => reminded.TrySetResult(text);
        teacher.Student.TrustRequired += () => refused.TrySetResult(true);
        // Before pairing, a command from the unverified teacher raises TrustRequired, and no
        // reminder is delivered.
        await teacher.CommandAsync("remind", payload: "before");
        await Within(refused);

        var wrong = await teacher.Student.SubmitPairCodeAsync(request.PairId, "111111", "李老师");
        // A wrong code reports WrongCode with 4 attempts left.
        Assert.Equal(new PairOutcome(PairStatus.WrongCode, 4), wrong);
        Assert.Equal(PairStatus.Success, (await teacher.Student.SubmitPairCodeAsync(request.PairId, code, "李老师")).Status);

        // After success the student sends a PairProof keyed by the same code over the same fields,
        // then a fresh status.
        var proof = PacketIO.ReadJson<PairProofMessage>(await teacher.ReadAsync(PacketType.PairProof));
        Assert.True(Security.Verify(code, Security.PairProofMessage("p1", teacher.Nonce, teacher.Hello.StudentNonce, TestTeacher.CertSha256, teacher.PublicKey), proof.Proof));
        var status = PacketIO.ReadJson<StudentStatusMessage>(await teacher.ReadAsync(PacketType.StudentStatus));
        Assert.Equal(("12", "张三"), (status.SeatNumber, status.StudentName));
        Assert.True(teacher.Student.TeacherVerified);
        // The teacher's key is stored under the name given with the code, in this instance's own
        // trust file.
        Assert.Equal("李老师", TrustedTeachers.NameOf(teacher.PublicKey, teacher.TrustedPath));
        await teacher.CommandAsync("remind", payload: "after");
        Assert.Equal("after", await Within(reminded));
    }

    [Fact]
    public async Task TrustingTheSessionTeacherResendsTheLastStatus()
    {
        var (teacher, request, _) = await RequestPairingAsync();
        using (teacher)
        {
            // The session teacher's key is trusted without a code, and the student resends its
            // last status.
            Assert.True(await teacher.Student.TrustSessionTeacher(request.TeacherKey));
            var status = PacketIO.ReadJson<StudentStatusMessage>(await teacher.ReadAsync(PacketType.StudentStatus));
            Assert.Equal(("12", "张三"), (status.SeatNumber, status.StudentName));
            Assert.True(teacher.Student.TeacherVerified);
        }
    }

    [Fact]
    public void TrustedTeachersKeepTheirNamesUntilRemoved()
    {
        var path = Path.Combine(Path.GetTempPath(), "jr-trust-" + Guid.NewGuid().ToString("N") + ".json");
        TrustedTeachers.Add("AQID", path, "李老师");
        TrustedTeachers.Add("BAUG", path, "讲台");
        // Entries keep the order they were added in, each with its own name.
        Assert.Equal(["李老师", "讲台"], TrustedTeachers.LoadEntries(path).Select(e => e.Name));
        // Rename trims the surrounding space and newline, so " 三班\n" is stored as "三班".
        Assert.True(TrustedTeachers.Rename("AQID", " 三班\n", path));
        Assert.Equal("三班", TrustedTeachers.NameOf("AQID", path));
        Assert.True(TrustedTeachers.Remove("AQID", path));
        Assert.Equal(["BAUG"], TrustedTeachers.Load(path));
        File.Delete(path);
    }

    [Fact]
    public async Task PairingLocksAfterFiveWrongCodesAndExpires()
    {
        var (teacher, request, code) = await RequestPairingAsync();
        using (teacher)
        {
            // The remaining-attempt count goes 4, 3, 2, 1; the fifth wrong code locks pairing, and
            // the right code is then refused too.
            for (var left = 4; left > 0; left--)
                Assert.Equal(new PairOutcome(PairStatus.WrongCode, left), await teacher.Student.SubmitPairCodeAsync(request.PairId, "000000", ""));
            Assert.Equal(PairStatus.Locked, (await teacher.Student.SubmitPairCodeAsync(request.PairId, "000000", "")).Status);
            Assert.Equal(PairStatus.Locked, (await teacher.Student.SubmitPairCodeAsync(request.PairId, code, "")).Status);
        }
        var (late, lateRequest, lateCode) = await RequestPairingAsync(expiresInSeconds: 10);
        using (late)
        {
            // Waiting 10.5 seconds passes the 10-second expiry, so even the right code gets
            // Expired and the teacher stays unverified.
            await Task.Delay(10500);
            Assert.Equal(PairStatus.Expired, (await late.Student.SubmitPairCodeAsync(lateRequest.PairId, lateCode, "")).Status);
            Assert.False(late.Student.TeacherVerified);
        }
    }
}
