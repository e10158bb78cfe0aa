/*
 * Stand-in for the Direct3D 11 video renderer, compiled into the net48 build only. Direct3D does
 * not exist under Mono, so TryCreate always fails and PresentationForm takes its GDI path; the
 * other members are never reached.
 */
namespace JalsaRio.Student;

internal sealed class D3D11VideoRenderer : IDisposable
{
    public enum RenderOutcome { Presented, Occluded, Failed }

    private D3D11VideoRenderer() { }

    public static bool TryCreate(IntPtr hwnd, int width, int height, int videoWidth, int videoHeight,
        out D3D11VideoRenderer? renderer)
    {
        renderer = null;
        return false;
    }

    public int FrameBytes => 0;
    public bool DeviceLost => true;
    public void SetSourceSize(int videoWidth, int videoHeight) => throw new NotSupportedException();
    public void Resize(int width, int height) => throw new NotSupportedException();
    public void Upload(byte[] nv12) => throw new NotSupportedException();
    public RenderOutcome Render(int dx, int dy, int dw, int dh) => RenderOutcome.Failed;
    public void Dispose() { }
}
