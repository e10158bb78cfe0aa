/*
 * A hidden, never-shown form that owns the tray icon and drives the student side. Events from the
 * discovery listener and the connection reach the UI thread through RunOnUi, and they open,
 * restart or close a single presentation window, a pairing card and popups. Networking starts only
 * in StartBackground, which begins discovery, a 5-second reconnect timer and a 2-second
 * status-report timer. The presentation handlers share the presentation, session and ignore fields
 * and one delayed-unlock cancellation source, and an update that arrives during a presentation
 * waits until it stops. Exiting takes two steps: the first Close is cancelled while connections
 * are torn down asynchronously, then _closeReady is set and Close runs again.
 */
using JalsaRio.Shared;
using System.Net;
using System.Runtime.InteropServices;

namespace JalsaRio.Student;

public sealed class StudentMainForm : Form
{
    private readonly AppConfig _config;
    private StudentProfile _profile;
    private readonly DiscoveryListener _discovery;
    private readonly StudentConnection _connection;
    private readonly NotifyIcon _trayIcon = new();
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly ToolStripMenuItem _statusItem = new();
    private readonly ToolStripMenuItem _handItem = new();
    private readonly ToolStripMenuItem _profileItem = new();
    private readonly ToolStripMenuItem _filesFolderItem = new();
    private readonly ToolStripMenuItem _autoStartItem = new();
    private readonly ToolStripMenuItem _sleepItem = new();
    private readonly ToolStripMenuItem _updateItem = new();
    private readonly ToolStripMenuItem _connectItem = new();
    private readonly ToolStripMenuItem _exitItem = new();
    private readonly System.Windows.Forms.Timer _reconnectTimer = new();
    private readonly System.Windows.Forms.Timer _statusTimer = new();
    /// <summary>
    /// Pair ids the student dismissed. OfferPairing skips them until an explicit connect click
    /// clears the set or the teacher sends a new request with the same id.
    /// </summary>
    private readonly HashSet<string> _deferredPairIds = new(StringComparer.Ordinal);
    private readonly ToolStripMenuItem _teachersItem = new();
    private TeacherPairingForm? _pairingForm;
    /// <summary>
    /// Latest pairing request from the teacher. It stays set until trust succeeds, and OfferPairing
    /// re-checks its expiry and key match on every call.
    /// </summary>
    private PairRequestInfo? _pendingPair;
    private string? _currentSessionId;
    /// <summary>
    /// Together with _ignoringPresentation, this suppresses restarts of the one session the student
    /// escaped with emergency unlock. Only a start with the same non-empty id is ignored.
    /// </summary>
    private string? _ignoredSessionId;
    private PresentationForm? _presentation;
    private bool _ignoringPresentation;
    private bool _handRaised;
    /// <summary>
    /// Used by two delayed jobs: unlock after a disconnect, and the check after a reconnect. Each
    /// new source cancels the previous one first, so at most one of these jobs is pending.
    /// </summary>
    private CancellationTokenSource? _disconnectUnlockCts;
    private (string ManifestJson, string ZipPath, string Version)? _pendingUpdate;
    /// <summary>
    /// Set only after async teardown finishes. It lets the second Close through and blocks new
    /// connects, pairing cards and the dashboard.
    /// </summary>
    private bool _closeReady;
    private FluentForm? _dashboard;
    private FluentLabel? _dashboardStatus;
    private FluentLabel? _dashboardProfile;
    /// <summary>
    /// Safe to call from any thread, because the window is built on the UI thread.
    /// </summary>
    internal void RequestDashboard() => RunOnUi(ShowDashboard);

    /// <summary>
    /// Reuses an open dashboard by restoring and activating it. Otherwise it builds a new window
    /// whose status and profile labels start as copies of the tray items. SetStatus and
    /// UpdateProfileMenu keep those labels current while the fields are non-null.
    /// </summary>
    internal void ShowDashboard()
    {
        if (_closeReady) return;
        if (_dashboard is { IsDisposed: false }) { _dashboard.WindowState = FormWindowState.Normal; _dashboard.Activate(); return; }
        var window = _dashboard = new FluentForm { Text = "星桥课堂同屏 · 学生端", Icon = _trayIcon.Icon, ClientSize = new Size(520, 350), MinimumSize = new Size(360, 300), StartPosition = FormStartPosition.CenterScreen, AutoScroll = true, Padding = new Padding(20) };
        _dashboardStatus = new FluentLabel(_statusItem.Text ?? "", TextRole.Body);
        _dashboardProfile = new FluentLabel(_profileItem.Text ?? "", TextRole.Body);
        var profile = new FluentButton("设置座位号与姓名", ButtonRole.Secondary); profile.Click += (_, _) => EditProfile();
        var address = new TextBox { Dock = DockStyle.Top, PlaceholderText = "教师机 IPv4 地址", Text = _config.TeacherIp };
        var connect = new FluentButton("连接教师机", ButtonRole.Primary);
        connect.Click += async (_, _) =>
        {
            // Only IPv4 is accepted. Hostnames and IPv6 get a message box and no attempt.
            if (!IPAddress.TryParse(address.Text.Trim(), out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) { MessageBox.Show(window, "请输入教师机的 IPv4 地址。同机测试可填 127.0.0.1。"); return; }
            // When already connected, the typed address is not used. ConnectDirectAsync(true)
            // clears deferred pairings and reopens pairing if the teacher is unverified.
            if (_connection.IsConnected) await ConnectDirectAsync(true);
            else { _deferredPairIds.Clear(); await ConnectSafelyAsync(new IPEndPoint(ip, _config.TcpPort), true); }
        };
        var caption = new FluentLabel("自动发现也可由教师端发起。手动连接时填写教师机地址。", TextRole.Caption);
        var stack = FluentTheme.Stack(new FluentLabel("课堂连接", TextRole.Heading), _dashboardStatus, _dashboardProfile, profile, caption, address, connect);
        window.Controls.Add(stack);
        // Width is the DPI-scaled 520 capped at the working area minus 24 scaled pixels. For
        // example, at 100% on a 400-pixel-wide area, width = min(520, 376) = 376, and the text
        // width is 376 minus the 40 of horizontal padding = 336. Height follows the stack's
        // preferred height at that width.
        void Fit()
        {
            if (window.IsDisposed || !window.IsHandleCreated) return;
            var area = Screen.FromControl(window).WorkingArea;
            var width = Math.Min(FluentTheme.Px(window, 520), area.Width - FluentTheme.Px(window, 24));
            var textWidth = Math.Max(1, width - window.Padding.Horizontal); caption.MaximumSize = new Size(textWidth, 0); address.Width = textWidth;
            var height = Math.Min(stack.GetPreferredSize(new Size(textWidth, 0)).Height + window.Padding.Vertical, area.Height - FluentTheme.Px(window, 24));
            window.ClientSize = new Size(width, height);
        }
        // Centering is redone after Fit because Fit changes the size after CenterScreen was
        // applied. DpiChanged defers Fit so it measures after WinForms has rescaled.
        window.Shown += (_, _) => { Fit(); var area = Screen.FromControl(window).WorkingArea; window.Location = new Point(area.X + (area.Width - window.Width) / 2, area.Y + (area.Height - window.Height) / 2); }; window.DpiChanged += (_, _) => window.BeginInvoke(new Action(Fit));
        // Status and profile text can wrap onto more lines, so every change re-fits the window.
        // The re-fit is queued and skipped once the window is gone.
        _dashboardStatus.TextChanged += (_, _) => { if (window.IsHandleCreated && !window.IsDisposed) window.BeginInvoke(new Action(Fit)); }; _dashboardProfile.TextChanged += (_, _) => { if (window.IsHandleCreated && !window.IsDisposed) window.BeginInvoke(new Action(Fit)); };
        // Clearing the fields stops SetStatus and UpdateProfileMenu from writing into a disposed
        // window.
        window.FormClosed += (_, _) => { _dashboard = null; _dashboardStatus = null; _dashboardProfile = null; };
        window.Show();
    }

    /// <summary>
    /// Only loads settings and wires events here, with no network activity. Handlers that touch the
    /// UI go through RunOnUi, because connection events can arrive on other threads.
    /// </summary>
    public StudentMainForm()
    {
        _config = AppConfig.Load("Student");
        _profile = StudentProfile.Load();
        _discovery = new DiscoveryListener(_config);
        _connection = new StudentConnection(_config, _profile);
        _discovery.TeacherFound += OnTeacherFound;
        _discovery.StatusChanged += SetStatus;
        _connection.StatusChanged += SetStatus;
        _connection.Connected += OnConnected;
        _connection.TrustRequired += () => RunOnUi(OfferPairing);
        // Removing the id from the deferred set lets a re-sent request show the card again even
        // after the student dismissed it.
        _connection.PairRequested += request => RunOnUi(() => { _pendingPair = request; _deferredPairIds.Remove(request.PairId); OfferPairing(); });
        _connection.PresentationStarted += OnPresentationStarted;
        _connection.FrameReceived += OnFrameReceived;
        _connection.PresentationStopped += OnPresentationStopped;
        // The status changes only while a presentation exists. A mode change without one is
        // dropped.
        _connection.DisplayModeChanged += mode => RunOnUi(() =>
        {
            _presentation?.SetMode(mode);
            if (_presentation is not null) SetStatus(StatusForMode(mode));
        });
        _connection.PowerCommand += OnPowerCommand;
        _connection.UrlReceived += OnUrlReceived;
        _connection.ReminderReceived += text => RunOnUi(() => ReminderPopupForm.ShowReminder(text));
        // isRef chooses the reference-image viewer; other files only get a toast.
        _connection.FileReceived += (path, name, isRef) => RunOnUi(() =>
        {
            if (isRef) ReferenceImageForm.ShowReference(path, name);
            else FileReceivedToastForm.ShowToast(path, name);
        });
        _connection.UpdatePackageReceived += (manifestJson, zipPath, ver) => RunOnUi(() => OnUpdatePackageReceived(manifestJson, zipPath, ver));
        // Reports at once instead of waiting up to 2 s for the status timer, so the teacher's view
        // of the raised hand updates quickly.
        _connection.HandCleared += () => RunOnUi(() =>
        {
            SetHandState(false);
            SetStatus("教师已回应你的举手");
            _ = ReportStatusAsync();
        });
        _connection.Disconnected += OnDisconnected;
        BuildHiddenHost();
        BuildTrayIcon();
        // Menu state comes from the returned state, which may show a system-wide or locked setting
        // rather than the user's preference.
        RefreshAutoStartMenu(AutoStartManager.SyncStudentStartup(_config, _profile));
        FormClosing += OnFormClosingAsync;
    }

    /// <summary>
    /// The form sits off-screen at 1x1 and is never placed in the taskbar. It exists to own a
    /// window handle for BeginInvoke. Both timers are WinForms timers, so their ticks run on the UI
    /// thread.
    /// </summary>
    private void BuildHiddenHost()
    {
        Text = "星桥课堂同屏 · 学生端";
        ShowInTaskbar = false;
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Size = new Size(1, 1);

        _reconnectTimer.Interval = 5000;
        // Each tick is a silent attempt. ConnectDirectAsync returns early when already connected,
        // closing, or when no teacher IP is configured.
        _reconnectTimer.Tick += async (_, _) => await ConnectDirectAsync(false);
        _statusTimer.Interval = 2000;
        _statusTimer.Tick += async (_, _) => await ReportStatusAsync();
    }

    private void BuildTrayIcon()
    {
        _trayMenu.Renderer = new TrayMenuRenderer();
        // The system theme is re-read each time the menu opens, so light and dark switches apply
        // without restarting.
        _trayMenu.Opening += (_, _) =>
        {
            FluentTheme.ReadSystemTheme();
            _trayMenu.Font = FluentTheme.UiFont(_trayMenu, TextRole.Body, "学生端");
            _trayMenu.BackColor = FluentTheme.Surface;
            _trayMenu.ForeColor = FluentTheme.Ink;
        };
        var header = new ToolStripMenuItem($"星桥课堂同屏 · 学生端 v{ProtocolInfo.AppVersion}") { Enabled = false };
        _statusItem.Text = "正在启动学生端…";
        _statusItem.Enabled = false;
        _handItem.Click += (_, _) => ToggleHand();
        _profileItem.Click += (_, _) => EditProfile();
        _filesFolderItem.Text = "打开“课堂资料”文件夹";
        _filesFolderItem.Click += (_, _) => OpenClassroomFolder();
        _autoStartItem.Click += (_, _) => ToggleAutoStart();
        _sleepItem.Click += (_, _) => ToggleSleepPrevention();
        // Shows the saved preference. StartBackground corrects it if the system refuses the
        // request.
        RefreshSleepMenu(_config.PreventSleep);
        _updateItem.Text = "检查并增量更新…";
        _updateItem.Click += async (_, _) => await CheckAndApplyOnlineUpdateAsync(interactive: true);
        _teachersItem.Text = "已信任的教师机…";
        _teachersItem.Click += (_, _) => ShowTrustedTeachers();
        _connectItem.Text = "立即连接教师机";
        _connectItem.Click += async (_, _) => await ConnectDirectAsync(true);
        _exitItem.Text = "退出学生端";
        _exitItem.Click += (_, _) => Close();
        UpdateHandMenu();
        UpdateProfileMenu();
        _trayMenu.Items.Add(header);
        _trayMenu.Items.Add(_statusItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_handItem);
        _trayMenu.Items.Add(_profileItem);
        _trayMenu.Items.Add(_filesFolderItem);
        _trayMenu.Items.Add(_teachersItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_autoStartItem);
        _trayMenu.Items.Add(_sleepItem);
        _trayMenu.Items.Add(_updateItem);
        _trayMenu.Items.Add(_connectItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_exitItem);

        // Throws when the embedded icon is missing, which makes the constructor fail.
        _trayIcon.Icon = CreateTrayIcon();
        _trayIcon.Text = "星桥课堂同屏学生端：正在启动";
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.DoubleClick += (_, _) => ShowDashboard();
        // Inserted at index 0 after all other items, so "open" appears above the disabled header.
        _trayMenu.Items.Insert(0, new ToolStripMenuItem("打开学生端", null, (_, _) => ShowDashboard()));
        _trayIcon.Visible = true;
    }

    /// <summary>
    /// A system-wide setting is checked before a policy lock. Either one disables the item, while
    /// Checked still reflects whether startup is enabled.
    /// </summary>
    private void RefreshAutoStartMenu(AutoStartState state)
    {
        _autoStartItem.Checked = state.Enabled;
        if (state.IsSystemWide)
        {
            _autoStartItem.Text = "开机自动启动（系统级已启用）";
            _autoStartItem.Enabled = false;
            return;
        }
        if (state.IsLocked)
        {
            _autoStartItem.Text = "开机自动启动（机房策略已锁定）";
            _autoStartItem.Enabled = false;
            return;
        }

        _autoStartItem.Text = "开机自动启动";
        _autoStartItem.Enabled = true;
    }

    private void ToggleAutoStart()
    {
        // Asks for the opposite of the current check mark. The returned state can differ from the
        // request, and the menu shows what was actually applied.
        var state = AutoStartManager.SetUserPreference(_config, _profile, !_autoStartItem.Checked);
        RefreshAutoStartMenu(state);
        SetStatus(state.Enabled ? "已开启开机自动启动" : "已关闭开机自动启动");
    }

    private void RefreshSleepMenu(bool enabled)
    {
        _sleepItem.Checked = enabled;
        _sleepItem.Text = enabled ? "阻止系统自动休眠（已开启）" : "阻止系统自动休眠（已关闭）";
    }

    private void ToggleSleepPrevention()
    {
        var next = !_sleepItem.Checked;
        // The config is changed only after the system accepts the request. A failed save is
        // ignored, so the setting applies for this run but may not persist.
        if (!SleepInhibitor.Set(next))
        {
            SetStatus("系统拒绝设置唤醒状态");
            return;
        }

        _config.PreventSleep = next;
        try { _config.Save(AppConfig.GetConfigPath("Student")); } catch { }
        RefreshSleepMenu(next);
        SetStatus(next ? "已开启阻止系统自动休眠" : "已关闭阻止系统自动休眠");
    }

    private static void OpenClassroomFolder()
    {
        // A folder on the current user's desktop, created if absent. A failure to open the shell
        // window is swallowed.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "课堂资料");
        Directory.CreateDirectory(folder);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// While presenting, the package is held and applied by OnPresentationStopped. A later package
    /// replaces the stored one.
    /// </summary>
    private void OnUpdatePackageReceived(string manifestJson, string zipPath, string latestVersion)
    {
        if (_presentation is not null)
        {
            _pendingUpdate = (manifestJson, zipPath, latestVersion);
            SetStatus("已就绪新版本 " + latestVersion + "，演示结束后自动完成更新");
            return;
        }
        ApplyReceivedZipAndExit(manifestJson, zipPath);
    }

    private void ApplyReceivedZipAndExit(string manifestJson, string zipPath)
    {
        try
        {
            // The package is read into memory and its file deleted before staging, so a failed
            // stage leaves no package file to retry from.
            var zipBytes = File.ReadAllBytes(zipPath);
            try { File.Delete(zipPath); } catch { }

            // Staging checks the manifest against ReleasePublicKey and the hard-coded current
            // version. Success starts a forced exit, not awaited here; failure only shows the
            // message.
            if (DeltaUpdateHelper.StageAndTriggerDeltaUpdate(manifestJson, zipBytes, "Student", _config.ReleasePublicKey, ProtocolInfo.AppVersion, out var msg))
            {
                SetStatus(msg);
                _ = ForceExitForUpdateAsync();
            }
            else
            {
                SetStatus(msg);
            }
        }
        catch (Exception ex)
        {
            SetStatus("应用更新失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the menu item disabled during the check, and the finally block re-enables it unless
    /// the form was disposed by a forced exit. In non-interactive mode an available delta is
    /// applied without asking, the full-installer path is skipped and errors stay silent.
    /// </summary>
    private async Task CheckAndApplyOnlineUpdateAsync(bool interactive)
    {
        _updateItem.Enabled = false;
        try
        {
            var res = await UpdateChecker.CheckAsync(_config.UpdateManifestUrl, _config.ReleasePublicKey, ProtocolInfo.AppVersion, "windows");
            if (!res.HasUpdate)
            {
                if (interactive)
                    MessageBox.Show($"当前学生端 v{ProtocolInfo.AppVersion} 已是最新版本。", "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A delta needs a URL, a hash, and an installed base generation that
            // CanApplyDeltaInPlace accepts. Otherwise only the full installer download is offered.
            if (!string.IsNullOrWhiteSpace(res.Manifest.WinStudentDeltaUrl) &&
                !string.IsNullOrWhiteSpace(res.Manifest.WinStudentDeltaSha256) &&
                DeltaUpdateHelper.CanApplyDeltaInPlace(AppContext.BaseDirectory, res.Manifest.BaseGeneration))
            {
                // Integer division, floored at 1. For example, 1500 bytes gives 1500/1024 = 1 KB,
                // and 300 bytes gives 0, which becomes 1.
                var sizeKb = Math.Max(1L, res.Manifest.WinStudentDeltaSize / 1024L);
                if (!interactive || MessageBox.Show($"发现新版本 {res.LatestVersion}（增量包仅约 {sizeKb} KB，已通过星桥官方发布签名验证）。\n\n{res.Notes}\n\n是否立即下载并增量升级？", "星桥课堂同屏 · 增量更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    SetStatus("正在下载增量更新包 " + res.LatestVersion + "…");
                    // The download is checked against the manifest's SHA-256 before staging.
                    var patchBytes = await UpdateChecker.DownloadVerifiedAsync(res.Manifest.WinStudentDeltaUrl, res.Manifest.WinStudentDeltaSha256);
                    if (DeltaUpdateHelper.StageAndTriggerDeltaUpdate(res.RawManifestJson, patchBytes, "Student", _config.ReleasePublicKey, ProtocolInfo.AppVersion, out var applyMsg))
                    {
                        SetStatus(applyMsg);
                        await ForceExitForUpdateAsync();
                    }
                    else if (interactive) MessageBox.Show(applyMsg, "增量更新提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else if (interactive && !string.IsNullOrEmpty(res.DownloadUrl))
            {
                if (MessageBox.Show($"发现新版本 {res.LatestVersion}：\n\n{res.Notes}\n\n是否打开星桥官网下载完整安装包？", "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(res.DownloadUrl) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            if (interactive)
                MessageBox.Show("检查更新失败：" + ex.Message, "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!IsDisposed) _updateItem.Enabled = true;
        }
    }

    /// <summary>
    /// Closes the presentation and sets _closeReady before Close, so OnFormClosingAsync returns at
    /// once. That skips its refusal to exit during a presentation. The early return makes repeated
    /// calls harmless.
    /// </summary>
    private async Task ForceExitForUpdateAsync()
    {
        if (_closeReady) return;
        _reconnectTimer.Stop();
        _statusTimer.Stop();
        CancelDisconnectUnlock();
        ClosePresentation();
        await _connection.DisposeAsync();
        await _discovery.DisposeAsync();
        _trayIcon.Visible = false;
        _closeReady = true;
        Close();
    }

    /// <summary>
    /// Also wired to the presentation window's hand button. The flag flips locally and reaches the
    /// teacher through the next status report, sent immediately here.
    /// </summary>
    private void ToggleHand()
    {
        if (!_connection.IsConnected)
        {
            MessageBox.Show("当前尚未连接教师机，请等待连接后再举手。", "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SetHandState(!_handRaised);
        SetStatus(_handRaised ? "✋ 已向教师端发送举手求助" : "已取消举手");
        _ = ReportStatusAsync();
    }

    /// <summary>
    /// Keeps the flag, the tray item and the open presentation overlay in step. The overlay is also
    /// seeded from the flag when it is created.
    /// </summary>
    private void SetHandState(bool raised)
    {
        _handRaised = raised;
        UpdateHandMenu();
        _presentation?.SetHandRaised(raised);
    }

    private void UpdateHandMenu()
    {
        _handItem.Text = _handRaised ? "✋ 已举手（点击取消）" : "✋ 举手求助";
    }

    private void UpdateProfileMenu()
    {
        // The placeholder is shown only when both name and seat are empty. One of them is enough
        // for the formatted display name.
        var display = StudentProfile.FormatDisplayName(Environment.MachineName, _profile.StudentName, _profile.SeatNumber);
        _profileItem.Text = string.IsNullOrEmpty(_profile.StudentName) && string.IsNullOrEmpty(_profile.SeatNumber)
            ? "设置座位号与姓名…"
            : "学生：" + display + "（点击修改）";
        if (_dashboardProfile is not null) _dashboardProfile.Text = _profileItem.Text;
    }

    /// <summary>
    /// A modal dialog. The profile object is changed in place, saved, handed to the connection
    /// again and reported. Cancel changes nothing.
    /// </summary>
    private void EditProfile()
    {
        using var dialog = new StudentProfileDialog(_profile);
        if (dialog.ShowDialog() != DialogResult.OK) return;

        _profile.SeatNumber = dialog.SeatNumber;
        _profile.StudentName = dialog.StudentName;
        _profile.Save();
        _connection.Profile = _profile;
        UpdateProfileMenu();
        _ = ReportStatusAsync();
    }

    private void OnUrlReceived(string url)
    {
        // Browser launch errors end up in the status line instead of escaping the event handler.
        RunOnUi(() =>
        {
            try
            {
                var browser = BrowserLauncher.Open(url);
                SetStatus("已在 " + browser + " 打开教师推送的网页");
            }
            catch (Exception ex)
            {
                SetStatus("打开教师推送网页失败：" + ex.Message);
            }
        });
    }

    private static Icon CreateTrayIcon()
    {
        using var stream = typeof(StudentMainForm).Assembly.GetManifestResourceStream("JalsaRio.Student.Assets.JalsaRio.ico") ?? throw new InvalidOperationException("找不到内嵌的课堂同屏托盘图标。");
        return new Icon(stream);
    }

    /// <summary>
    /// Reading Handle creates the window handle, so InvokeRequired and BeginInvoke in RunOnUi work
    /// even though the form is never shown. This must run before network events can fire.
    /// </summary>
    public void StartBackground()
    {
        _ = Handle;
        if (_config.PreventSleep && SleepInhibitor.Set(true)) RefreshSleepMenu(true);
        else if (_config.PreventSleep) RefreshSleepMenu(false);
        try
        {
            _discovery.Start();
            SetStatus("等待教师机连接");
            _reconnectTimer.Start();
            _statusTimer.Start();
            // Fire-and-forget first attempt, so startup does not wait the 5 s for the first timer
            // tick.
            _ = ConnectDirectAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("启动失败：" + ex.Message);
            MessageBox.Show("无法启动学生端网络服务：" + ex.Message, "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A newly discovered teacher at a different address replaces a connection that is not yet
    /// verified. A verified teacher is kept.
    /// </summary>
    private async void OnTeacherFound(IPEndPoint teacher)
    {
        if (_connection.IsConnected && !_connection.TeacherVerified &&
            !string.Equals(_connection.TeacherAddress, teacher.Address.ToString(), StringComparison.OrdinalIgnoreCase))
            await _connection.DisconnectAsync();
        await ConnectSafelyAsync(teacher, false);
    }

    /// <summary>
    /// showMessage marks a user-initiated request. Only then are deferred pairings cleared, an
    /// unverified connection sent back to pairing, and message boxes shown.
    /// </summary>
    private async Task ConnectDirectAsync(bool showMessage)
    {
        if (showMessage)
        {
            // An explicit “连接教师机” click means the student wants to be reachable again,
            // including for teacher devices it has previously deferred at this boundary.
            _deferredPairIds.Clear();
            if (_connection.IsConnected && !_connection.TeacherVerified)
            {
                RunOnUi(OfferPairing);
                return;
            }
        }
        if (_connection.IsConnected || _closeReady) return;
        // An unparseable or empty TeacherIp ends timer attempts silently. Discovery is then the
        // only way to connect.
        if (!IPAddress.TryParse(_config.TeacherIp, out var ip))
        {
            if (showMessage) MessageBox.Show("未配置固定教师机 IP。请先在教师端点击“查找学生”，或在 config.json 中设置 TeacherIp。", "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await ConnectSafelyAsync(new IPEndPoint(ip, _config.TcpPort), showMessage);
    }

    /// <summary>
    /// If a presentation survived the disconnect, the pending auto-unlock is replaced by a 3-second
    /// check. The presentation closes unless the teacher restarts it within that time, because
    /// OnPresentationStarted cancels the check.
    /// </summary>
    private void OnConnected(string address)
    {
        RunOnUi(() =>
        {
            _connectItem.Enabled = false;
            OfferPairing();
            if (_presentation is null) return;
            CancelDisconnectUnlock();
            _disconnectUnlockCts = new CancellationTokenSource();
            _ = VerifyPresentationStillActiveAsync(_disconnectUnlockCts.Token, address);
        });
    }

    /// <summary>
    /// Called on connect, disconnect, trust prompts and pair requests, so it also closes stale
    /// cards. A card is shown only for an unexpired request whose teacher key matches this
    /// session's unverified teacher and whose id was not deferred.
    /// </summary>
    private void OfferPairing()
    {
        var request = _pendingPair;
        var canPair = request is not null && DateTime.Now < request.ExpiresAt && _connection.IsConnected &&
            !_connection.TeacherVerified && _connection.SessionTeacherKey == request.TeacherKey &&
            !_deferredPairIds.Contains(request.PairId) && !_closeReady;
        if (_pairingForm is { IsDisposed: false } existing)
        {
            // A card already open for the same pair id is left alone. Any other open card is
            // closed before the decision below.
            if (canPair && existing.PairId == request!.PairId) return;
            existing.Close();
        }
        if (!canPair || request is null)
        {
            // This hint appears only when the connection reports a pairing candidate. Otherwise
            // the status is left unchanged.
            if (_connection.IsConnected && !_connection.TeacherVerified && _connection.PairingCandidate is not null)
                SetStatus("已连接教师机，等待老师在教师端点“发起配对”。");
            return;
        }

        // The submit callback clears the pending request only on Trusted. Other outcomes go back
        // to the card. The second callback records a dismissal in the deferred set.
        var card = new TeacherPairingForm(request, async (code, name) =>
        {
            var outcome = await _connection.SubmitPairCodeAsync(request.PairId, code, name);
            if (outcome.Status == PairStatus.Success)
            {
                _pendingPair = null;
                SetStatus("已信任教师机“" + (TrustedTeachers.NameOf(request.TeacherKey) ?? request.Address) + "”");
            }
            return outcome;
        }, () => _deferredPairIds.Add(request.PairId));
        // The reference check stops a late close of a replaced card from clearing the newer card's
        // field.
        card.FormClosed += (_, _) => { if (ReferenceEquals(_pairingForm, card)) _pairingForm = null; };
        _pairingForm = card;
        card.Show();
        card.Activate();
    }

    private void ShowTrustedTeachers()
    {
        // The first argument tells the dialog whether the config pins teacher keys.
        using var dialog = new TrustedTeachersForm(_config.TeacherPublicKeys.Length > 0, _connection.SessionTeacherKey);
        dialog.ShowDialog();
        var key = _connection.SessionTeacherKey;
        // If editing removed the current verified teacher's key from the trust list, the live
        // connection is dropped.
        if (dialog.Changed && key is not null && _connection.TeacherVerified && !TrustedTeachers.Load().Contains(key))
            _ = _connection.DisconnectAsync();
    }

    /// <summary>
    /// Cancellation through the shared token means a restart arrived or another job replaced this
    /// one. The check then ends quietly.
    /// </summary>
    private async Task VerifyPresentationStillActiveAsync(CancellationToken token, string address)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            RunOnUi(() =>
            {
                if (_presentation is null) return;
                ClosePresentation();
                SetStatus("已连接教师机 " + address + " · 演示已结束");
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Every connect path goes through here, so no exception escapes into timer ticks or async void
    /// handlers. Message boxes appear only for user-initiated attempts.
    /// </summary>
    private async Task ConnectSafelyAsync(IPEndPoint teacher, bool showMessage)
    {
        if (_closeReady) return;
        try { await _connection.ConnectAsync(teacher); }
        catch (Exception ex)
        {
            SetStatus("连接失败：" + ex.Message);
            if (showMessage) MessageBox.Show(ex.Message, "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnPresentationStarted(VideoStartInfo info)
    {
        RunOnUi(() =>
        {
            CancelDisconnectUnlock();
            // The id is recorded even when the start is ignored, so a second emergency unlock in
            // the same session keeps ignoring it.
            _currentSessionId = info.SessionId;
            if (_ignoringPresentation && !string.IsNullOrEmpty(info.SessionId) && info.SessionId == _ignoredSessionId)
                return;
            _ignoringPresentation = false;
            _ignoredSessionId = null;
            // An open window only restarts its stream. A restart failure is reported through a
            // continuation that runs only when the task faults.
            if (_presentation is not null)
            {
                _ = _presentation.RestartStreamAsync(info).ContinueWith(t => RunOnUi(() => SetStatus("视频解码器启动失败：" + t.Exception?.GetBaseException().Message)), TaskContinuationOptions.OnlyOnFaulted);
                SetStatus(StatusForMode(_presentation.Mode));
                return;
            }
            // The constructor can throw when the decoder fails to start. No window is kept then,
            // and frames are dropped because _presentation stays null.
            try { _presentation = new PresentationForm(info, _config); }
            catch (Exception ex)
            {
                SetStatus("视频解码器启动失败：" + ex.Message);
                MessageBox.Show("无法启动内嵌 H.264 软件解码器。\n\n" + ex.Message, "星桥课堂同屏", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _presentation.SetHandRaised(_handRaised);
            _presentation.RaiseHandToggled += ToggleHand;
            _presentation.EmergencyUnlocked += OnEmergencyUnlocked;
            var form = _presentation;
            // The reference check keeps a stale window's late Closed event from clearing a newer
            // presentation.
            form.Closed += (_, _) => RunOnUi(() =>
            {
                if (_presentation is not null && !ReferenceEquals(_presentation, form)) return;
                _presentation = null;
                _connectItem.Enabled = !_closeReady;
            });
            _connectItem.Enabled = false;
            SetStatus(StatusForMode(_presentation.Mode));
            _presentation.Show();
            _presentation.Activate();
        });
    }

    /// <summary>
    /// Frames are discarded while ignoring or with no window, and a completed task is returned so
    /// the caller can keep reading.
    /// </summary>
    private Task OnFrameReceived(byte[] frame) => _ignoringPresentation ? Task.CompletedTask : _presentation?.WriteVideoChunkAsync(frame) ?? Task.CompletedTask;

    /// <summary>
    /// Any mode other than "window", null included, is reported as locked input.
    /// </summary>
    private static string StatusForMode(string? mode) => mode == DisplayModes.Window ? "教师演示中 · 窗口模式" : "教师演示中 · 键鼠已锁定";

    /// <summary>
    /// Runs every 2 s from the timer and on demand. With no presentation both rates are 0. Rates
    /// are rounded to one decimal, so 29.96 is sent as 30.0. A blank name or seat is sent as null.
    /// </summary>
    private async Task ReportStatusAsync()
    {
        var form = _presentation;
        var (fps, display) = form is null ? (0.0, 0.0) : form.TakeFps();
        if (form is not null) SetStatus($"{StatusForMode(form.Mode)} · 解码 {fps:0} · 显示 {display:0} fps");
        await _connection.SendStatusAsync(new StudentStatusMessage
        {
            Mode = form?.Mode,
            Locked = form?.IsLocked == true,
            DecodedFps = Math.Round(fps, 1),
            DisplayedFps = Math.Round(display, 1),
            HandRaised = _handRaised,
            StudentName = string.IsNullOrWhiteSpace(_profile.StudentName) ? null : _profile.StudentName,
            SeatNumber = string.IsNullOrWhiteSpace(_profile.SeatNumber) ? null : _profile.SeatNumber,
            AppVersion = ProtocolInfo.AppVersion,
        });
    }

    /// <summary>
    /// Any command other than "restart" is labelled as shutdown. The presentation is closed and the
    /// sleep block released before the command runs.
    /// </summary>
    private void OnPowerCommand(string command) => RunOnUi(() =>
    {
        SetStatus(command == CommandNames.Restart ? "教师远程重启本机…" : "教师远程关闭本机…");
        ClosePresentation();
        SleepInhibitor.Release();
        try { PowerControl.Execute(command); }
        catch (Exception ex) { SetStatus("远程" + (command == CommandNames.Restart ? "重启" : "关机") + "失败：" + ex.Message); }
    });

    /// <summary>
    /// Clears the ignore state, so the next start is shown even with a reused session id. A held
    /// update is applied only after the window is closed.
    /// </summary>
    private void OnPresentationStopped() => RunOnUi(() =>
    {
        CancelDisconnectUnlock();
        _ignoringPresentation = false;
        _ignoredSessionId = null;
        _currentSessionId = null;
        ClosePresentation();
        SetStatus("演示已结束 · 等待教师下次连接");
        if (_pendingUpdate is (var m, var z, _))
        {
            _pendingUpdate = null;
            ApplyReceivedZipAndExit(m, z);
        }
    });

    /// <summary>
    /// With the connection gone, OfferPairing closes any open pairing card. When presenting, the
    /// screen stays up for DisconnectUnlockSeconds unless a reconnect cancels the unlock.
    /// </summary>
    private void OnDisconnected() => RunOnUi(() =>
    {
        OfferPairing();
        _connectItem.Enabled = !_closeReady;
        if (_presentation is null)
        {
            if (!_closeReady) SetStatus("等待教师机连接");
            return;
        }
        // Each failed reconnect attempt ends here too; it must not restart a running countdown.
        if (_disconnectUnlockCts is not null) return;
        _disconnectUnlockCts = new CancellationTokenSource();
        SetStatus($"连接中断 · {_config.DisconnectUnlockSeconds} 秒后自动解锁");
        _ = UnlockAfterDisconnectAsync(_disconnectUnlockCts.Token);
    });

    private async Task UnlockAfterDisconnectAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(_config.DisconnectUnlockSeconds), token);
            RunOnUi(() =>
            {
                ClosePresentation();
                SetStatus("连接已断开 · 已自动解除演示锁定");
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Records the current session as ignored before closing, so a stream restart of that session
    /// stays hidden until the teacher stops it or starts a different one.
    /// </summary>
    private void OnEmergencyUnlocked()
    {
        RunOnUi(() =>
        {
            CancelDisconnectUnlock();
            _ignoringPresentation = true;
            _ignoredSessionId = _currentSessionId;
            ClosePresentation();
            SetStatus("已执行紧急解锁 · 教师下次开始演示时恢复");
        });
    }

    /// <summary>
    /// The field is cleared before CloseFromTeacher, so the window's Closed handler finds null and
    /// does not act on a replaced form. Manual connect is re-enabled only when disconnected and not
    /// closing.
    /// </summary>
    private void ClosePresentation()
    {
        var presentation = _presentation;
        _presentation = null;
        presentation?.CloseFromTeacher();
        _connectItem.Enabled = !_connection.IsConnected && !_closeReady;
    }

    /// <summary>
    /// Cancelling makes the pending Task.Delay throw OperationCanceledException, which the delayed
    /// jobs catch and ignore.
    /// </summary>
    private void CancelDisconnectUnlock()
    {
        if (_disconnectUnlockCts is null) return;
        _disconnectUnlockCts.Cancel();
        _disconnectUnlockCts.Dispose();
        _disconnectUnlockCts = null;
    }

    private void SetStatus(string message)
    {
        RunOnUi(() =>
        {
            _statusItem.Text = message;
            if (_dashboardStatus is not null) _dashboardStatus.Text = message;
            var text = "星桥课堂同屏：" + message;
            // The tray tooltip is cut to its first 63 characters, the fixed prefix included.
            _trayIcon.Text = text.Length <= 63 ? text : text[..63];
        });
    }

    /// <summary>
    /// Calls made after disposal are dropped. From other threads the action is queued and the
    /// caller does not wait, and InvalidOperationException from a handle being destroyed is
    /// ignored. On the UI thread the action runs at once.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
        else action();
    }

    /// <summary>
    /// The first Close is always cancelled. Exit is refused during a presentation; otherwise
    /// teardown is awaited and Close is called again. The second Close passes because _closeReady
    /// is now set, and the disabled items block repeat clicks meanwhile.
    /// </summary>
    private async void OnFormClosingAsync(object? sender, FormClosingEventArgs e)
    {
        if (_closeReady) return;
        e.Cancel = true;
        if (_presentation is not null)
        {
            SetStatus("演示期间不能退出 · 请等待教师结束");
            return;
        }
        _connectItem.Enabled = false;
        _exitItem.Enabled = false;
        _reconnectTimer.Stop();
        _statusTimer.Stop();
        CancelDisconnectUnlock();
        SleepInhibitor.Release();
        await _connection.DisposeAsync();
        await _discovery.DisposeAsync();
        _trayIcon.Visible = false;
        _closeReady = true;
        Close();
    }

    /// <summary>
    /// Releases the sleep block again and disposes the owned windows, timers, icon and menu. Hiding
    /// the icon before disposing keeps it from lingering in the tray.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SleepInhibitor.Release();
            _dashboard?.Dispose();
            _pairingForm?.Dispose();
            _reconnectTimer.Dispose();
            _statusTimer.Dispose();
            _disconnectUnlockCts?.Dispose();
            _trayIcon.Visible = false;
            _trayIcon.Icon?.Dispose();
            _trayIcon.Dispose();
            _trayMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Disabled items, such as the header and the status line, are drawn in the muted color instead
    /// of the default grey.
    /// </summary>
    private sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
    {
        internal TrayMenuRenderer() : base(new TrayColors()) { }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? FluentTheme.Ink : FluentTheme.Muted;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, e.TextColor, e.TextFormat);
        }
        /// <summary>
        /// The colors are read from FluentTheme each time they are requested, so theme changes
        /// picked up when the menu opens also affect painting.
        /// </summary>
        private sealed class TrayColors : ProfessionalColorTable
        {
            public override System.Drawing.Color ToolStripDropDownBackground => FluentTheme.Surface;
            public override System.Drawing.Color ImageMarginGradientBegin => FluentTheme.Surface;
            public override System.Drawing.Color ImageMarginGradientMiddle => FluentTheme.Surface;
            public override System.Drawing.Color ImageMarginGradientEnd => FluentTheme.Surface;
            public override System.Drawing.Color MenuItemSelected => FluentTheme.Selected;
            public override System.Drawing.Color MenuItemBorder => FluentTheme.Accent;
            public override System.Drawing.Color MenuBorder => FluentTheme.Border;
            public override System.Drawing.Color SeparatorDark => FluentTheme.Border;
            public override System.Drawing.Color SeparatorLight => FluentTheme.Surface;
        }
    }
}
