/*
 * Applies signed delta packages, zips of replacement files for the teacher or student app, over an
 * existing installation. StageAndTriggerDeltaUpdate runs inside the app. It checks the manifest
 * again, requires the second signature and the role's delta hash, and confirms the base generation
 * and runtime layout. If the install folder is writable, it unpacks to a temp folder and starts a
 * hidden PowerShell that copies the files over once this process exits. For a student install in a
 * read-only folder, it writes manifest.json and delta.zip into StagingDirectory and starts the
 * scheduled task. ApplyStagedSystemUpdate reads that staged pair, repeats every check, and swaps
 * files through ReplaceFilesInPlace, which can roll back. Only file names passing
 * IsAllowedDeltaEntry are ever written.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace JalsaRio.Shared;

public static class DeltaUpdateHelper
{
    /// <summary>
    /// This name is used both to start the task and, in the relauncher script, to poll until it
    /// stops running.
    /// </summary>
    public const string ScheduledTaskName = "JalsaRioStudentSignedUpdate";
    public const string BaseGenFileName = "base-generation.txt";
    /// <summary>
    /// Old files are renamed with this marker plus an 8 hex character suffix, and
    /// CleanupReplacedFiles later finds them by the same marker.
    /// </summary>
    private const string ReplacedSuffix = ".replaced-";
    /// <summary>
    /// Exact file names a delta may contain, compared case-insensitively; Vortice and SharpGen
    /// assemblies are allowed by the pattern checks below.
    /// </summary>
    private static readonly HashSet<string> AllowedDeltaEntries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "JalsaRio.Student.exe",
            "JalsaRio.Student.dll",
            "JalsaRio.Student.deps.json",
            "JalsaRio.Student.runtimeconfig.json",
            "JalsaRio.Teacher.exe",
            "JalsaRio.Teacher.dll",
            "JalsaRio.Teacher.deps.json",
            "JalsaRio.Teacher.runtimeconfig.json",
            "JalsaRio.Shared.dll",
            BaseGenFileName
        };

    /// <summary>
    /// Checks only a bare file name, since callers reject entries that contain any path. For
    /// example, "Vortice.Direct3D11.dll" passes while "Vortice.txt" and "other.dll" do not.
    /// </summary>
    internal static bool IsAllowedDeltaEntry(string name)
    {
        if (AllowedDeltaEntries.Contains(name))
            return true;
        // Vortice.* managed assemblies.
        if (name.StartsWith("Vortice.", StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            return true;
        // SharpGen.Runtime.dll and its optional COM companion.
        if (name.Equals("SharpGen.Runtime.dll", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("SharpGen.Runtime.COM.dll", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Machine-wide folder written by the in-app student fallback and read by
    /// ApplyStagedSystemUpdate; both must agree on the file names inside it.
    /// </summary>
    public static string StagingDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JalsaRio", "UpdateStaging");

    /// <summary>
    /// Determines if this installation can safely apply a delta (patch) update in-place.
    /// Returns false when the local runtime is an old single-file layout (no coreclr.dll)
    /// or when the manifest's base-generation does not match the client's expectation.
    /// </summary>
    public static bool CanApplyDeltaInPlace(string installDir, string? requiredBaseGen)
    {
        // A null, blank or different generation string rejects the delta; the comparison is exact
        // and case-sensitive.
        if (string.IsNullOrWhiteSpace(requiredBaseGen) ||
            !string.Equals(requiredBaseGen, UpdateChecker.CurrentBaseGeneration, StringComparison.Ordinal))
            return false;
        // Both files must be present in the install folder itself.
        return File.Exists(Path.Combine(installDir, "coreclr.dll")) &&
               File.Exists(Path.Combine(installDir, "JalsaRio.Shared.dll"));
    }

    /// <summary>
    /// Creates and deletes an empty file with a random name; any failure in either step reports the
    /// folder as not writable.
    /// </summary>
    public static bool IsDirectoryWritable(string dirPath)
    {
        try
        {
            var probe = Path.Combine(dirPath, $".write-probe-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Applies any pending staged delta update.
    /// Exit codes: 0 applied, 2 staging missing or a reparse point, 3 no newer version or no delta signature,
    ///            4 role SHA missing, 5 SHA mismatch, 6 base-generation unsupported (full pkg needed),
    ///            9 unexpected exception.
    /// </summary>
    public static int ApplyStagedSystemUpdate(string installDir, string role, string releasePublicKey, string currentVersion)
    {
        try
        {
            // Runs first, so leftovers from an interrupted earlier swap are restored or removed
            // before a new swap adds more files.
            CleanupReplacedFiles(installDir);
            // Reject symlink/junction staging to prevent symlink attacks writing to arbitrary files
            if (IsReparsePoint(StagingDirectory)) return 2;
            var manifestPath = Path.Combine(StagingDirectory, "manifest.json");
            var deltaPath = Path.Combine(StagingDirectory, "delta.zip");
            // A missing staging folder has already produced 2 through IsReparsePoint, because
            // reading its attributes throws.
            if (!File.Exists(manifestPath) || !File.Exists(deltaPath)) return 2;
            if (IsReparsePoint(manifestPath) || IsReparsePoint(deltaPath)) return 2;

            var manifestJson = File.ReadAllText(manifestPath, Encoding.UTF8);
            var deltaBytes = File.ReadAllBytes(deltaPath);
            // The staged files are removed before any verification, so a rejected or failing
            // update is not applied again on a later run; delete errors are ignored.
            try { File.Delete(manifestPath); File.Delete(deltaPath); } catch { }

            var verified = UpdateChecker.VerifyAndCompare(manifestJson, releasePublicKey, currentVersion, "windows");
            // Both a non-newer version and a missing second signature give 3, so the code does not
            // tell these cases apart.
            if (!verified.HasUpdate) return 3;
            if (string.IsNullOrEmpty(verified.Manifest.SignatureV2)) return 3;

            // Any role other than "Teacher" uses the student hash.
            var expectedSha = string.Equals(role, "Teacher", StringComparison.OrdinalIgnoreCase)
                ? verified.Manifest.WinTeacherDeltaSha256
                : verified.Manifest.WinStudentDeltaSha256;
            if (string.IsNullOrWhiteSpace(expectedSha)) return 4;
            if (!FileTransferValidator.Sha256Hex(deltaBytes).Equals(expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
                return 5;

            if (!CanApplyDeltaInPlace(installDir, verified.Manifest.BaseGeneration))
                return 6;

            // For example, role "Student" waits on processes named "JalsaRio.Student".
            var processName = "JalsaRio." + role;
            // Wait up to 8s for the running JalsaRio process to exit naturally.
            var sw = Stopwatch.StartNew();
            // Waits at most 8 seconds, polling every 200 ms, and ignores its own process id; the
            // swap goes ahead even if the app is still running, since the rename approach handles
            // files in use.
            while (sw.ElapsedMilliseconds < 8000 &&
                   Process.GetProcessesByName(processName).Any(p => p.Id != Environment.ProcessId))
            {
                Thread.Sleep(200);
            }

            // Exceptions from the swap, which are thrown after rollback, fall into the catch below
            // and become 9.
            ReplaceFilesInPlace(deltaBytes, installDir);
            return 0;
        }
        catch { return 9; }
    }

    /// <summary>
    /// Any error reading attributes, including a missing path, counts as a reparse point, so
    /// callers treat it as a rejection.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Verify the delta and trigger the update. Writable install dir: unpack and launch a detached PowerShell swapper.
    /// Otherwise (student only): stage files in ProgramData and run the scheduled task.
    /// </summary>
    public static bool StageAndTriggerDeltaUpdate(string manifestJson, byte[] deltaBytes, string role,
        string releasePublicKey, string currentVersion, out string message)
    {
        // The base folder ends with a separator, which is trimmed so it can be joined into paths
        // and quoted in the PowerShell script.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Falls back to the role's exe in the install folder when the process path is unknown.
        var exePath = Environment.ProcessPath ?? Path.Combine(installDir, "JalsaRio." + role + ".exe");

        var verified = UpdateChecker.VerifyAndCompare(manifestJson, releasePublicKey, currentVersion, "windows");
        if (!verified.HasUpdate) { message = "当前已是最新版本。"; return false; }
        if (string.IsNullOrEmpty(verified.Manifest.SignatureV2)) { message = "更新清单缺少增量签名。"; return false; }

        var expectedSha = string.Equals(role, "Teacher", StringComparison.OrdinalIgnoreCase)
            ? verified.Manifest.WinTeacherDeltaSha256
            : verified.Manifest.WinStudentDeltaSha256;
        // A blank expected hash and a mismatched hash give the same message.
        if (string.IsNullOrWhiteSpace(expectedSha) ||
            !FileTransferValidator.Sha256Hex(deltaBytes).Equals(expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
        { message = "增量包 SHA-256 与签名清单不一致，已拒绝安装。"; return false; }

        // Patch requires matching base generation + new runtime layout.
        if (!CanApplyDeltaInPlace(installDir, verified.Manifest.BaseGeneration))
        { message = "当前运行环境为旧版单文件结构或底座运行时已升级，请从官网下载一次完整安装包升级。"; return false; }

        // The probe decides the route: a writable folder is updated directly, and otherwise only a
        // student install can use the scheduled-task route.
        if (IsDirectoryWritable(installDir))
        {
            // Writable install dir, direct in-place swap via detached PowerShell.
            var unpackDir = Path.Combine(Path.GetTempPath(), $"cc-user-upd-{Guid.NewGuid():N}");
            Directory.CreateDirectory(unpackDir);
            ExtractVerifiedDeltaBytes(deltaBytes, unpackDir);
            // Returns right away; the script waits up to 8 seconds for this process id to be gone,
            // then copies regardless.
            LaunchDetachedSwapAndRestart(Environment.ProcessId, unpackDir, installDir, exePath);
            message = "正在应用 " + verified.LatestVersion + " 增量更新并重启…";
            return true;
        }

        // Student non-admin fallback via ProgramData staging + scheduled task
        if (string.Equals(role, "Student", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(StagingDirectory);
                // These file names must match the ones ApplyStagedSystemUpdate reads.
                File.WriteAllText(Path.Combine(StagingDirectory, "manifest.json"), manifestJson, Encoding.UTF8);
                File.WriteAllBytes(Path.Combine(StagingDirectory, "delta.zip"), deltaBytes);
                // Exit code 0 from schtasks /Run means the task was started, not that the update
                // finished.
                var psi = new ProcessStartInfo("schtasks.exe");
                psi.ArgumentList.Add("/Run");
                psi.ArgumentList.Add("/TN");
                psi.ArgumentList.Add(ScheduledTaskName);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                using var proc = Process.Start(psi);
                // If schtasks has not exited within 3 seconds, reading ExitCode throws, and the
                // catch turns that into the failure message.
                proc?.WaitForExit(3000);
                if (proc?.ExitCode == 0)
                {
                    // Relaunch the app from the user session once the scheduled task has finished.
                    LaunchUserSessionDelayedRestart(Environment.ProcessId, exePath);
                    message = "正在后台完成 " + verified.LatestVersion + " 签名增量更新…";
                    return true;
                }
            }
            catch { }
        }

        message = "安装目录需要管理员权限更新，请在官网下载安装包覆盖更新。";
        return false;
    }

    /// <summary>
    /// Replace files that may be locked by running processes: rename each target to .replaced-&lt;suffix&gt;,
    /// then move new files into place. On exception, rollback all renames.
    /// </summary>
    public static void ReplaceFilesInPlace(byte[] zipBytes, string installDir)
    {
        // Pass 1: extract all allowed entries to temporary .new- paths.
        var extracted = new List<(string Target, string NewTemp)>();
        // Records every original renamed aside, so rollback can restore exactly those files.
        var renamed = new List<(string Target, string Replaced)>();
        // All temp and renamed files from one call share these first 8 hex characters of a GUID.
        var suffixNewTmp = Guid.NewGuid().ToString("N")[..8];
        // Every entry is extracted before any existing file is touched, so a bad or failing entry
        // aborts without changing installed files.
        try
        {
            using (var ms = new MemoryStream(zipBytes, writable: false))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Any entry containing a separator or "..", even one that would not be
                    // allowed, aborts the whole update. For example, both "sub/x.dll" and
                    // "a..b.dll" throw.
                    if (entry.FullName.Contains('/') || entry.FullName.Contains('\\') || entry.FullName.Contains(".."))
                        throw new InvalidDataException($"增量包内含非法路径：{entry.FullName}");
                    // Unlisted files are skipped silently rather than rejected.
                    if (!IsAllowedDeltaEntry(entry.Name)) continue;

                    var targetPath = Path.Combine(installDir, entry.Name);
                    // For example, JalsaRio.Shared.dll is extracted next to the target as
                    // "JalsaRio.Shared.dll.new-" plus the 8 hex suffix.
                    var tempPath = targetPath + ".new-" + suffixNewTmp;
                    entry.ExtractToFile(tempPath, overwrite: true);
                    extracted.Add((targetPath, tempPath));
                }
            }

            // Pass 2: rename existing targets to .replaced-<suffix>.
            foreach (var (target, _) in extracted)
            {
                // A file that is new to the install has nothing to rename and is simply moved into
                // place in pass 3.
                if (!File.Exists(target)) continue;
                var replacedPath = target + ReplacedSuffix + suffixNewTmp;
                File.Move(target, replacedPath);
                renamed.Add((target, replacedPath));
            }

            // Pass 3: move .new- files to their final target names.
            foreach (var (target, tempPath) in extracted)
            {
                // Overwrite covers a target that reappeared after the rename.
                File.Move(tempPath, target, overwrite: true);
            }
        }
        catch
        {
            // Rollback: restore replaced files and remove any partially installed .new- files.
            foreach (var (target, replaced) in renamed)
            {
                try
                {
                    // A new file already moved into the target name is deleted first, so the
                    // original can take that name back.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(replaced, target);
                }
                catch { }
            }
            // Temp files that were already moved are gone by now, and deleting a missing file does
            // not throw.
            foreach (var (_, newTemp) in extracted)
            {
                try { File.Delete(newTemp); } catch { }
            }
            // Rethrows after rollback, so callers still see the failure.
            throw;
        }
    }

    /// <summary>
    /// Remove .replaced-* files, restoring one to its original name when that file is missing.
    /// Then remove .new-* temporary files left behind from a failed in-place operation.
    /// If a cleanup fails (e.g. still locked), leave it for the next boot; never throws.
    /// </summary>
    public static void CleanupReplacedFiles(string installDir)
    {
        try
        {
            // Searches only the top level of the install folder.
            foreach (var file in Directory.EnumerateFiles(installDir, "*.replaced-*"))
            {
                try
                {
                    // Restore the original name if the original file is missing.
                    var idx = file.LastIndexOf(ReplacedSuffix, StringComparison.OrdinalIgnoreCase);
                    if (idx > 0)
                    {
                        var original = file.Substring(0, idx);
                        if (!File.Exists(original))
                        {
                            File.Move(file, original);
                            continue;
                        }
                    }
                    File.Delete(file);
                }
                catch { }
            }
            // Unfinished extractions are deleted, and a locked file stays until a later run.
            foreach (var file in Directory.EnumerateFiles(installDir, "*.new-*"))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Extract a verified delta bytes payload to a directory.
    /// </summary>
    public static void ExtractVerifiedDeltaBytes(byte[] zipBytes, string targetDir)
    {
        // Applies the same path and allow-list rules as pass 1 of ReplaceFilesInPlace, but writes
        // final names directly and leaves any partly extracted files if it throws.
        using var ms = new MemoryStream(zipBytes, writable: false);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (entry.FullName.Contains('/') || entry.FullName.Contains('\\') || entry.FullName.Contains(".."))
                throw new InvalidDataException($"增量包内含非法路径：{entry.FullName}");
            if (!IsAllowedDeltaEntry(entry.Name)) continue;
            var target = Path.Combine(targetDir, entry.Name);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// Starts a hidden PowerShell that outlives this process. It polls up to 40 times at 200 ms for
    /// the process id to exit, copies the unpacked files over the install folder, deletes the temp
    /// folder, and starts the exe.
    /// </summary>
    private static void LaunchDetachedSwapAndRestart(int waitPid, string unpackDir, string installDir, string exePath)
    {
        // PowerShell helper: wait for current process, copy files, remove unpack dir, restart app.
        var script =
            $"for ($i=0; $i -lt 40; $i++) {{ if (-not (Get-Process -Id {waitPid} -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 200 }}; " +
            $"Copy-Item -Path '{EscapePs(unpackDir)}\\*' -Destination '{EscapePs(installDir)}' -Force; " +
            $"Remove-Item -LiteralPath '{EscapePs(unpackDir)}' -Recurse -Force -ErrorAction SilentlyContinue; " +
            $"Start-Process -FilePath '{EscapePs(exePath)}'";
        var psi = new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", script },
            CreateNoWindow = true,
            UseShellExecute = false
        };
        // The process is neither awaited nor checked, so a failed copy is not reported back.
        Process.Start(psi);
    }

    /// <summary>
    /// Delayed relauncher used after the scheduled task was started: waits for the current
    /// process to exit, pauses briefly, waits until the scheduled task is no longer running,
    /// then starts the app again if it exists.
    /// </summary>
    private static void LaunchUserSessionDelayedRestart(int waitPid, string exePath)
    {
        // Waits up to 15 seconds for this process to exit, then 2 seconds more. It then polls the
        // task status up to 50 times at 500 ms, stopping once neither of the two running-status
        // words appears, and relaunches only if the exe exists.
        var script =
            $"for ($i=0; $i -lt 60; $i++) {{ if (-not (Get-Process -Id {waitPid} -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 250 }}; " +
            $"Start-Sleep -Seconds 2; " +
            $"for ($j=0; $j -lt 50; $j++) {{ $q = schtasks.exe /Query /TN '{ScheduledTaskName}' /FO CSV /NH 2>$null; if (-not ($q -match 'Running|正在运行')) {{ break }}; Start-Sleep -Milliseconds 500 }}; " +
            $"if (Test-Path -LiteralPath '{EscapePs(exePath)}') {{ Start-Process -FilePath '{EscapePs(exePath)}' }}";
        var psi = new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", script },
            CreateNoWindow = true,
            UseShellExecute = false
        };
        Process.Start(psi);
    }

    /// <summary>
    /// Doubles single quotes for use inside PowerShell single-quoted strings; for example, C:\Kid's
    /// Apps becomes C:\Kid''s Apps.
    /// </summary>
    private static string EscapePs(string s) => s.Replace("'", "''");
}
