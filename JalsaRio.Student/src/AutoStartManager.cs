/*
 * Keeps the current user's Run entry for the student executable in step with machine-wide
 * settings. SyncStudentStartup reads the installer's choice and stamp from HKLM and resets a stale
 * per-user override kept in StudentProfile. It then defers to a machine-level Run entry when one
 * points at an existing file, and otherwise writes or deletes the HKCU value. SetUserPreference
 * records a user toggle in the profile and then runs the same sync, so both entry points end by
 * reading the registry back. Registry errors are swallowed throughout, which leaves the earlier
 * state in place.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using JalsaRio.Shared;

namespace JalsaRio.Student;

[SupportedOSPlatform("windows")]
public static class AutoStartManager
{
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "JalsaRioStudent";

    /// <summary>
    /// 同步当前用户的开机自启项。安装器写入的选择（HKLM\Software\JalsaRio\Student）
    /// 指纹变化时清空用户级覆盖；系统级 Run 项存在时删除用户级 Run 项；
    /// LockAutoStart 打开时一律启用；否则用户级覆盖（profile.AutoStartEnabled）优先，
    /// 其次为安装器选择与 config.AutoStart。
    /// </summary>
    public static AutoStartState SyncStudentStartup(AppConfig config, StudentProfile profile, string? exePath = null)
    {
        // An explicit path wins; otherwise the running process's own path is the one registered.
        var executable = string.IsNullOrWhiteSpace(exePath) ? Environment.ProcessPath : exePath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            // Without a path nothing is written or deleted, and the result reports no entry at
            // either level.
            return new AutoStartState(false, false, config.LockAutoStart);
        }

        var (installerLocked, installerStamp) = ReadInstallerChoice();
        // 安装器换了一次选择 → 所有残留的 profile.AutoStartEnabled 用户级覆盖已不再
        // 匹配，使其强制失效，避免"安装器说不要、但 ProgramData 的覆盖仍在"的语义歧义
        if (!string.IsNullOrEmpty(installerStamp) && profile.LastInstallerStamp != installerStamp)
        {
            profile.AutoStartEnabled = null;
            profile.LastInstallerStamp = installerStamp;
            profile.Save();
        }

        // A machine-wide entry takes over completely: the per-user value is removed so the program
        // is not started twice at logon.
        if (IsSystemRunConfigured())
        {
            TrySetCurrentUserRun(null);
            return new AutoStartState(true, true, true);
        }

        // LockAutoStart 打开时一律启动；否则用户级覆盖优先，没有覆盖时按安装器选择与 config.AutoStart
        bool desired = !installerLocked && config.AutoStart;
        if (!config.LockAutoStart)
        {
            desired = profile.AutoStartEnabled ?? desired;
        }
        else
        {
            desired = true;
        }

        // Quoting keeps a path that contains spaces as a single command in the Run key; null
        // deletes the value.
        TrySetCurrentUserRun(desired ? $"\"{executable}\"" : null);
        // The state is read back from the registry, so a swallowed write failure shows up as the
        // real value.
        return new AutoStartState(IsCurrentUserRunConfigured(), false, config.LockAutoStart);
    }

    /// <summary>
    /// 读取安装器写入的选择（InstallerAutoStart 为 0 表示不自启）与「这次安装的指纹」。
    /// 指纹变化说明安装器重新选择过，必须让旧的用户级覆盖失效。
    /// </summary>
    private static (bool Locked, string? Stamp) ReadInstallerChoice()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"Software\JalsaRio\Student", writable: false);
            if (key is null)
            {
                return (false, null);
            }

            // Only a DWORD equal to 0 counts; a missing value, a string or any other number leaves
            // it unlocked.
            var locked = key.GetValue("InstallerAutoStart") is int raw && raw == 0;
            var stamp = key.GetValue("InstallerStamp") as string;
            return (locked, stamp);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// 用户主动切换开机自启（桌面端滑块）。LockAutoStart 打开或系统级 Run 项存在时
    /// 不保存偏好，只重新同步。
    /// </summary>
    public static AutoStartState SetUserPreference(AppConfig config, StudentProfile profile, bool enabled, string? exePath = null)
    {
        // In both cases the toggle is dropped unsaved, so the profile never keeps an override that
        // could not apply.
        if (config.LockAutoStart || IsSystemRunConfigured())
        {
            return SyncStudentStartup(config, profile, exePath);
        }

        profile.AutoStartEnabled = enabled;
        profile.Save();
        return SyncStudentStartup(config, profile, exePath);
    }

    public static bool IsSystemRunConfigured()
    {
        try
        {
            using var runKey = Registry.LocalMachine.OpenSubKey(RunKeyPath);
            var v = runKey?.GetValue(ValueName) as string;
            // The stored command counts only when, after trimming whitespace and quotes, it names
            // a file on disk; a stale entry is treated as absent.
            if (string.IsNullOrWhiteSpace(v)) return false;
            var path = v.Trim().Trim('"');
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsCurrentUserRunConfigured()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return !string.IsNullOrWhiteSpace(runKey?.GetValue(ValueName) as string);
        }
        catch
        {
            return false;
        }
    }

    private static void TrySetCurrentUserRun(string? command)
    {
        try
        {
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (runKey is null) return;
            if (string.IsNullOrEmpty(command))
            {
                // throwOnMissingValue false makes deleting an already absent value a no-op.
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            else
            {
                runKey.SetValue(ValueName, command, RegistryValueKind.String);
            }
        }
        catch
        {
        }
    }
}
