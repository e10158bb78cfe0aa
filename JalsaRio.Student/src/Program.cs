/*
 * Starts the student app in one of two ways. With --apply-staged-update it only runs the staged
 * update step and returns that step's exit code. Otherwise it clears leftover replaced files and
 * uses a named mutex so that only one instance runs. It then hosts the main form in an
 * ApplicationContext until that form closes. A later launch with --show signals a named auto-reset
 * event, and the running instance's thread-pool wait turns that signal into a RequestDashboard
 * call.
 */
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>
/// Password prompt whose OK and Cancel buttons carry DialogResult values, so a ShowDialog call ends
/// with OK or Cancel and the caller then reads Password.
/// </summary>
internal sealed class UnlockDialog : FluentForm
{
    private readonly TextBox _passwordBox = new();

    public UnlockDialog()
    {
        Text = "\u6559\u5e08\u7d27\u6025\u89e3\u9501";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(24);

        _passwordBox.UseSystemPasswordChar = true;
        _passwordBox.Width = 300;

        var unlock = new FluentButton("解锁", ButtonRole.Primary) { DialogResult = DialogResult.OK };
        var cancel = new FluentButton("返回", ButtonRole.Secondary) { DialogResult = DialogResult.Cancel };
        AcceptButton = unlock;
        CancelButton = cancel;

        Controls.Add(FluentTheme.Stack(
            new FluentLabel("请输入教师解锁密码", TextRole.Body),
            _passwordBox,
            FluentTheme.Row(unlock, cancel)));
        // Focus is set on Shown because a control cannot take focus before its form is visible.
        Shown += (_, _) => _passwordBox.Focus();
    }

    public string Password => _passwordBox.Text;
}

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--apply-staged-update", StringComparer.OrdinalIgnoreCase))
        {
            // This returns before the mutex is created, so an update run never holds the
            // single-instance lock.
            return DeltaUpdateHelper.ApplyStagedSystemUpdate(AppContext.BaseDirectory, "Student", ClassroomReleaseKey.DefaultPublicKey, ProtocolInfo.AppVersion);
        }
        DeltaUpdateHelper.CleanupReplacedFiles(AppContext.BaseDirectory);
        ApplicationConfiguration.Initialize();
        using var singleInstance = new Mutex(false, "JalsaRio.Student.SingleInstance");
        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, "JalsaRio.Student.ShowWindow");
        bool showExisting = args.Contains("--show", StringComparer.OrdinalIgnoreCase);
        bool acquired;
        // Waiting up to 1200 ms gives an instance that is still shutting down time to release the
        // mutex. An abandoned mutex passes ownership to this thread, so it counts as acquired.
        try { acquired = singleInstance.WaitOne(TimeSpan.FromMilliseconds(1200)); }
        catch (AbandonedMutexException) { acquired = true; }
        // A second instance always exits with 0 and only wakes the running one when --show was
        // given.
        if (!acquired)
        {
            if (showExisting)
            {
                showRequest.Set();
            }
            return 0;
        }

        try
        {
            using var host = new StudentMainForm();
            using var context = new ApplicationContext();
            host.FormClosed += (_, _) => context.ExitThread();
            host.StartBackground();
            if (showExisting)
            {
                host.ShowDashboard();
            }

            // The callback runs on a thread-pool thread, not the UI thread. With executeOnlyOnce
            // false and an auto-reset event, each Set leads to one RequestDashboard call.
            RegisteredWaitHandle activation = ThreadPool.RegisterWaitForSingleObject(
                showRequest,
                (_, _) => host.RequestDashboard(),
                null,
                Timeout.Infinite,
                executeOnlyOnce: false);

            try
            {
                Application.Run(context);
            }
            finally
            {
                // Unregistering here stops further callbacks before the using blocks dispose the
                // host form.
                activation.Unregister(null);
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Any startup exception is shown to the user and turned into exit code 1.
            MessageBox.Show("学生端启动失败：" + ex.Message, "育才课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            if (acquired)
            {
                // ReleaseMutex throws if this thread does not own the mutex, so that exception is
                // swallowed.
                try { singleInstance.ReleaseMutex(); } catch { }
            }
        }
    }
}
