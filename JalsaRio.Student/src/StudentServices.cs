/*
 * Small system services the tray app calls: keeping the computer awake, running a teacher's power
 * command, checking the emergency unlock password, normalizing a typed pairing code, and showing
 * a teacher's reminder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>Whether autostart is on, set machine-wide, or locked by policy.</summary>
public sealed record AutoStartState(bool Enabled, bool IsSystemWide, bool IsLocked);

internal static class SleepInhibitor
{
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001, EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Keeps system and display awake, or lets them sleep again; false when refused.</summary>
    public static bool Set(bool keepAwake) =>
        SetThreadExecutionState(keepAwake ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous) != 0;

    public static void Release()
    {
        try { SetThreadExecutionState(EsContinuous); } catch (Exception) { }
    }
}

internal static class PowerControl
{
    /// <summary>"shutdown" or "restart" through shutdown.exe, at once; anything else throws.</summary>
    public static void Execute(string command)
    {
        var flag = command switch
        {
            CommandNames.Shutdown => "/s",
            CommandNames.Restart => "/r",
            _ => throw new ArgumentException("未知的电源命令：" + command),
        };
        using var process = Process.Start(new ProcessStartInfo("shutdown.exe", flag + " /t 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}

internal static class UnlockPassword
{
    /// <summary>
    /// True when a password is configured and the entry equals it; the hashes are compared in
    /// constant time.
    /// </summary>
    public static bool Matches(string? entered, string? configured)
    {
        if (string.IsNullOrEmpty(configured)) return false;
        using var sha = SHA256.Create();
        return JalsaRio.Shared.Security.FixedTimeEquals(sha.ComputeHash(Encoding.UTF8.GetBytes(entered ?? string.Empty)),
            sha.ComputeHash(Encoding.UTF8.GetBytes(configured)));
    }
}

internal static class TeacherPairing
{
    /// <summary>Full-width digits become ASCII digits; spaces and dashes are dropped.</summary>
    public static string NormalizeCode(string? text)
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? string.Empty)
        {
            if (c >= '０' && c <= '９') builder.Append((char)('0' + (c - '０')));
            else if (!char.IsWhiteSpace(c) && c is not '-' and not '－' and not '—') builder.Append(c);
        }
        return builder.ToString();
    }
}

/// <summary>A top-most card with the teacher's reminder that closes itself after 15 seconds.</summary>
internal sealed class ReminderPopupForm : FluentForm
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15_000 };

    private ReminderPopupForm(string text)
    {
        Text = "老师提醒";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(24);
        var close = new FluentButton("知道了", ButtonRole.Primary);
        close.Click += (_, _) => Close();
        AcceptButton = close;
        Controls.Add(FluentTheme.Stack(
            new FluentLabel("老师提醒", TextRole.Caption),
            new FluentLabel(text, TextRole.Heading) { MaximumSize = new Size(480, 0) },
            FluentTheme.Row(close)));
        _timer.Tick += (_, _) => Close();
        Shown += (_, _) => _timer.Start();
        FormClosed += (_, _) => { _timer.Dispose(); Dispose(); };
    }

    public static void ShowReminder(string text) => new ReminderPopupForm(text).Show();
}
