/*
 * Shows a borderless, always-on-top card in the top-right corner of the primary screen's working
 * area that asks the student for the six-digit code and a name for one teacher host. The caller
 * supplies two callbacks: submit checks the code, and later handles deferral. The form only
 * gathers input, disables itself while a submission is awaited, and reacts to the returned
 * PairStatus. RefreshAppearance rebuilds the code font and calls PlaceCard, which sizes the window
 * to its content. ShowError also calls PlaceCard because the newly visible message changes the
 * height.
 */
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>No-taskbar confirmation for one teacher host's 6-digit pairing request.</summary>
internal sealed class TeacherPairingForm : FluentForm
{
    /// <summary>
    /// MaxLength leaves room for one character beyond six, but Accept enables only when
    /// NormalizeCode yields exactly six characters.
    /// </summary>
    private readonly TextBox _codeBox = new() { MaxLength = 7, TextAlign = HorizontalAlignment.Center, AccessibleName = "6 位验证码", PlaceholderText = "000000" };
    private readonly TextBox _nameBox = new() { MaxLength = TrustedTeachers.MaxNameLength, AccessibleName = "教师机名称", PlaceholderText = "例如 李老师 Mac" };
    private readonly FluentLabel _help;
    private readonly FluentLabel _error = new("", TextRole.Caption) { Visible = false };
    private readonly FluentCard _card = new() { Dock = DockStyle.Fill, AutoSize = false, Margin = Padding.Empty };
    private readonly TableLayoutPanel _body;
    private readonly FluentButton _accept = new("确认配对", ButtonRole.Primary);
    private readonly FluentButton _defer = new("以后再说");
    private Font? _codeFont;

    internal string PairId { get; }
    internal string TeacherPublicKey { get; }
    protected override bool UseBackdrop => false;

    internal TeacherPairingForm(PairRequestInfo request, Func<string, string, Task<PairOutcome>> submit, Action later)
    {
        PairId = request.PairId;
        TeacherPublicKey = request.TeacherKey;
        Text = "教师机请求配对";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        // The suggested name is the host's reported name after CleanName, or the key-derived
        // default when that cleans to empty.
        _nameBox.Text = TrustedTeachers.CleanName(request.TeacherName, TrustedTeachers.DefaultName(request.TeacherKey));
        _help = new FluentLabel($"请输入讲台投影上显示的 6 位验证码，{request.ExpiresAt:HH:mm} 前有效。" +
            "配对后这台教师机可向本机同屏演示、下发资料、打开课堂网页及执行下课关机。", TextRole.Caption);
        _codeBox.TextChanged += (_, _) => _accept.Enabled = TeacherPairing.NormalizeCode(_codeBox.Text).Length == 6;
        _accept.Enabled = false;
        _defer.Click += (_, _) => { later(); Close(); };
        _accept.Click += async (_, _) =>
        {
            string code = TeacherPairing.NormalizeCode(_codeBox.Text);
            if (code.Length != 6) return;
            // All inputs are disabled during the await so the same code cannot be submitted again
            // while the first result is pending.
            _accept.Enabled = _defer.Enabled = _codeBox.Enabled = _nameBox.Enabled = false;
            var outcome = await submit(code, _nameBox.Text);
            // Only WrongCode re-enables the inputs for another try; Locked and any other outcome
            // leave them disabled and show the reason.
            switch (outcome.Status)
            {
                case PairStatus.Success: Close(); break;
                case PairStatus.WrongCode: _accept.Enabled = _defer.Enabled = _codeBox.Enabled = _nameBox.Enabled = true; ShowError($"验证码不正确，还可尝试 {outcome.RemainingAttempts} 次"); break;
                case PairStatus.Locked: ShowError("连续输入错误已达 5 次，请在教师机重新发起配对"); break;
                default: ShowError("验证码已过期，请在教师机重新发起配对"); break;
            }
        };
        AcceptButton = _accept; CancelButton = _defer;
        _codeBox.Dock = _nameBox.Dock = DockStyle.Top;
        _body = FluentTheme.Stack(
            new FluentLabel("教师机请求配对", TextRole.Heading),
            new FluentLabel($"教师 IP  {request.Address}    识别码  {TeacherKey.PairingCodeOf(request.TeacherKey)}", TextRole.Caption),
            new FluentLabel("验证码", TextRole.Caption), _codeBox,
            new FluentLabel("给这台教师机起个名字", TextRole.Caption), _nameBox,
            _help, _error,
            FluentTheme.Row(_defer, _accept));
        _card.Controls.Add(_body);
        Controls.Add(_card);
        ActiveControl = _codeBox;
    }

    private void ShowError(string message) { _error.Text = message; _error.Visible = true; PlaceCard(); }
    internal override void RefreshAppearance()
    {
        base.RefreshAppearance();
        var old = _codeFont;
        // Pixel size follows theme scale and DPI: at Scale 1 and 96 DPI this is 22 × 96 / 72 ≈
        // 29.3 px. The previous font is disposed only after the box holds the new one.
        _codeBox.Font = _codeFont = new Font("Consolas", 22f * FluentTheme.Scale * DeviceDpi / 72f, FontStyle.Bold, GraphicsUnit.Pixel);
        old?.Dispose();
        _nameBox.Font = Font;
        _error.ForeColor = FluentTheme.Alert;
        PlaceCard();
    }
    private void PlaceCard()
    {
        var screen = Screen.PrimaryScreen?.WorkingArea ?? Screen.FromControl(this).WorkingArea;
        // Width is 400 scaled pixels unless the screen is too narrow, in which case it shrinks to
        // keep the margin on both sides. The card padding is then subtracted, with a floor of 1,
        // to get the width used for wrapping labels and sizing text boxes.
        int margin = FluentTheme.Px(this, 16), width = Math.Min(FluentTheme.Px(this, 400), screen.Width - 2 * margin);
        int innerWidth = Math.Max(1, width - _card.Padding.Horizontal);
        _error.MaximumSize = _help.MaximumSize = new Size(innerWidth, 0);
        _codeBox.Width = _nameBox.Width = innerWidth;
        // The preferred height is computed at the inner width so that wrapped help and error text
        // is counted before the client size is set.
        var preferred = _body.GetPreferredSize(new Size(innerWidth, 0));
        ClientSize = new Size(width, preferred.Height + _card.Padding.Vertical);
        Location = new Point(screen.Right - Width - margin, screen.Top + margin);
        FluentTheme.ClipCorners(this);
    }
    protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) { _codeFont?.Dispose(); } }
}
