/*
 * The student's own seat number, name and autostart override, kept as profile.json in the
 * machine's program data folder (ProgramData\JalsaRio\Student on Windows), and the dialog that
 * edits seat and name.
 */
using System.Text;
using System.Text.Json;

namespace JalsaRio.Student;

public sealed class StudentProfile
{
    public const int MaxSeatLength = 16, MaxNameLength = 24;

    public string StudentName { get; set; } = string.Empty;
    public string SeatNumber { get; set; } = string.Empty;
    /// <summary>The user's own autostart choice; null follows the installer and config.</summary>
    public bool? AutoStartEnabled { get; set; }
    public string? LastInstallerStamp { get; set; }

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "JalsaRio", "Student", "profile.json");

    /// <summary>A missing or unreadable file gives an empty profile.</summary>
    public static StudentProfile Load(string? path = null)
    {
        try
        {
            var profile = JsonSerializer.Deserialize<StudentProfile>(File.ReadAllText(path ?? DefaultPath)) ?? new StudentProfile();
            profile.StudentName = CleanField(profile.StudentName, MaxNameLength);
            profile.SeatNumber = CleanField(profile.SeatNumber, MaxSeatLength);
            return profile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new StudentProfile(); }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Drops control characters, folds runs of white space into one space, trims and cuts to max.</summary>
    public static string CleanField(string? text, int max)
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? string.Empty)
        {
            if (char.IsWhiteSpace(c)) { if (builder.Length > 0 && builder[builder.Length - 1] != ' ') builder.Append(' '); }
            else if (!char.IsControl(c)) builder.Append(c);
        }
        var value = builder.ToString().Trim();
        return value.Length > max ? value[..max].TrimEnd() : value;
    }

    /// <summary>"座位 12 · 张三", either part alone, or the machine name when both are blank.</summary>
    public static string FormatDisplayName(string machineName, string? studentName, string? seatNumber)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(seatNumber)) parts.Add("座位 " + seatNumber!.Trim());
        if (!string.IsNullOrWhiteSpace(studentName)) parts.Add(studentName!.Trim());
        return parts.Count == 0 ? machineName : string.Join(" · ", parts);
    }
}

internal sealed class StudentProfileDialog : FluentForm
{
    private readonly TextBox _seatBox = new() { Width = 280, MaxLength = StudentProfile.MaxSeatLength };
    private readonly TextBox _nameBox = new() { Width = 280, MaxLength = StudentProfile.MaxNameLength };

    public StudentProfileDialog(StudentProfile profile)
    {
        Text = "设置座位号与姓名";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(24);
        _seatBox.Text = profile.SeatNumber;
        _nameBox.Text = profile.StudentName;
        var ok = new FluentButton("保存", ButtonRole.Primary) { DialogResult = DialogResult.OK };
        var cancel = new FluentButton("取消", ButtonRole.Secondary) { DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(FluentTheme.Stack(
            new FluentLabel("座位号", TextRole.Caption), _seatBox,
            new FluentLabel("姓名", TextRole.Caption), _nameBox,
            FluentTheme.Row(ok, cancel)));
    }

    public string SeatNumber => StudentProfile.CleanField(_seatBox.Text, StudentProfile.MaxSeatLength);
    public string StudentName => StudentProfile.CleanField(_nameBox.Text, StudentProfile.MaxNameLength);
}
