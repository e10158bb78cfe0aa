/*
 * Lists the paired teacher hosts with name, identity code and time added, and lets the user rename
 * or remove the single selected host through the TrustedTeachers store. After each successful
 * change it sets Changed and reloads the whole list from the store, so the view reflects the file
 * rather than local edits. The row matching the current connection key is marked, and removing
 * that row warns that the live session will drop.
 */
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>Manage the paired teacher hosts this student machine keeps (rename, remove).</summary>
internal sealed class TrustedTeachersForm : Form
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details,
        FullRowSelect = true, MultiSelect = false, HideSelection = false,
    };
    private readonly Button _rename = new() { Text = "改名…", AutoSize = true };
    private readonly Button _remove = new() { Text = "删除", AutoSize = true };
    private readonly Button _close = new() { Text = "关闭", AutoSize = true, DialogResult = DialogResult.OK };
    /// <summary>
    /// Key of the currently connected teacher host, used only to tag its row and warn before
    /// removal; may be null.
    /// </summary>
    private readonly string? _currentKey;

    /// <summary>
    /// Set once any rename or removal succeeds, so the caller can act on it after the dialog
    /// closes.
    /// </summary>
    internal bool Changed { get; private set; }

    internal TrustedTeachersForm(bool adminLocked, string? currentKey)
    {
        _currentKey = currentKey;
        Text = "已信任的教师机";
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9.5f);
        MinimizeBox = MaximizeBox = false;
        ShowIcon = false;
        ClientSize = new Size(560, 320);
        _list.Columns.Add("名称", 200);
        _list.Columns.Add("识别码", 140);
        _list.Columns.Add("添加时间", 160);
        var hint = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 44, Padding = new Padding(8, 8, 8, 0),
            Text = adminLocked
                ? "本机由管理员在 config.json 中指定可信教师机，下面的配对名单不生效。"
                : "老师在教师端点“发起配对”并由你输入验证码后，教师机会加入这里。最多记住 8 台。",
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Padding(8),
        };
        // With right-to-left flow the first control added sits at the right edge, so Close ends up
        // rightmost, followed by Remove and then Rename.
        buttons.Controls.AddRange(new Control[] { _close, _remove, _rename });
        // The Fill list is added before the Top and Bottom docked controls, so it is laid out last
        // and takes only the remaining space.
        Controls.Add(_list);
        Controls.Add(hint);
        Controls.Add(buttons);
        CancelButton = AcceptButton = _close;

        _rename.Click += (_, _) => RenameSelected();
        _remove.Click += (_, _) => RemoveSelected();
        _list.DoubleClick += (_, _) => RenameSelected();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        Reload();
    }

    private void Reload()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        // Rows appear in the reverse of the order the store returns; each row's Tag holds the
        // entry that the rename and remove actions use.
        foreach (var entry in TrustedTeachers.LoadEntries().AsEnumerable().Reverse())
        {
            string name = entry.Key == _currentKey ? entry.Name + "（当前连接）" : entry.Name;
            var item = new ListViewItem(new[]
            {
                name, TeacherKey.PairingCodeOf(entry.Key),
                entry.AddedAt == DateTime.MinValue ? "—" : entry.AddedAt.ToString("yyyy-MM-dd HH:mm"),
            })
            { Tag = entry };
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        UpdateButtons();
    }

    /// <summary>
    /// Both actions need exactly one selected row; with MultiSelect off, that means any selection.
    /// </summary>
    private void UpdateButtons() => _rename.Enabled = _remove.Enabled = _list.SelectedItems.Count == 1;
    private TrustedTeacher? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as TrustedTeacher : null;

    private void RenameSelected()
    {
        var entry = Selected;
        if (entry is null) return;
        using var dialog = new Form
        {
            Text = "教师机改名", StartPosition = FormStartPosition.CenterParent, Font = Font,
            ShowIcon = false, MinimizeBox = false, MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(360, 110),
        };
        var box = new TextBox { Text = entry.Name, MaxLength = TrustedTeachers.MaxNameLength, Location = new Point(12, 14), Width = 336 };
        var ok = new Button { Text = "保存", DialogResult = DialogResult.OK, Location = new Point(192, 64), AutoSize = true };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(272, 64), AutoSize = true };
        dialog.Controls.AddRange(new Control[] { box, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A blank name, or one made only of control characters, keeps the old name because
        // CleanName falls back to it.
        if (TrustedTeachers.Rename(entry.Key, box.Text)) { Changed = true; Reload(); }
    }

    private void RemoveSelected()
    {
        var entry = Selected;
        if (entry is null) return;
        string note = entry.Key == _currentKey
            ? "\n\n这是当前连接的教师机，删除后会立即断开，需重新配对才能接收同屏。"
            : "";
        if (MessageBox.Show(this, $"确定不再信任“{entry.Name}”吗？{note}", "删除教师机",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        if (TrustedTeachers.Remove(entry.Key)) { Changed = true; Reload(); }
    }
}
