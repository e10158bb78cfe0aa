/*
 * Holds keyboard and mouse input inside the app while a fullscreen presentation is locked: a
 * message filter swallows key and mouse messages for every window but AllowedWindow. Ctrl+Alt+U
 * asks for the teacher's emergency unlock; while PasswordEntry is set the combination is ignored,
 * so typing the password does not ask again.
 */
namespace JalsaRio.Student;

internal sealed class InputBlocker : IMessageFilter, IDisposable
{
    private const int WmKeyDown = 0x0100, WmKeyLast = 0x0109, WmSysKeyDown = 0x0104;
    private const int WmMouseFirst = 0x0200, WmMouseLast = 0x020E;
    private readonly Action _onUnlockRequest;
    private bool _active;

    public InputBlocker(Action onUnlockRequest) => _onUnlockRequest = onUnlockRequest;

    /// <summary>The window (with its children) that still gets input, such as the password dialog.</summary>
    public Form? AllowedWindow { get; set; }
    public bool PasswordEntry { get; set; }

    public void Start()
    {
        if (_active) return;
        Application.AddMessageFilter(this);
        _active = true;
    }

    public void Stop()
    {
        if (!_active) return;
        Application.RemoveMessageFilter(this);
        _active = false;
    }

    public bool PreFilterMessage(ref Message m)
    {
        var key = m.Msg >= WmKeyDown && m.Msg <= WmKeyLast;
        if (!key && (m.Msg < WmMouseFirst || m.Msg > WmMouseLast)) return false;
        if (AllowedWindow is { IsDisposed: false } allowed && Control.FromHandle(m.HWnd) is { } target &&
            (target == allowed || allowed.Contains(target)))
            return false;
        if (!PasswordEntry && (m.Msg == WmKeyDown || m.Msg == WmSysKeyDown) &&
            (Keys)(int)m.WParam == Keys.U && Control.ModifierKeys == (Keys.Control | Keys.Alt))
            _onUnlockRequest();
        return true;
    }

    public void Dispose() => Stop();
}
