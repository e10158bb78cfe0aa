/*
 * net48 only: what .NET 8 WinForms generates or holds and Mono's WinForms lacks. Initialize
 * does what the generated ApplicationConfiguration does; DeviceDpi reads the screen DPI and
 * PlaceholderText is kept without being drawn.
 */
using System.Runtime.CompilerServices;

namespace JalsaRio.Student;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class WinFormsCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Control control)
    {
        public int DeviceDpi
        {
            get
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(graphics.DpiX);
            }
        }
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }
}

internal static class ControlCompat
{
    public static IAsyncResult BeginInvoke(this Control control, Action action) => control.BeginInvoke((Delegate)action);
}

public partial class FluentForm
{
    /// <summary>Mono's forms never change DPI while shown, so this event is never raised.</summary>
    public event EventHandler? DpiChanged { add { } remove { } }

    public int DeviceDpi => WinFormsCompat.get_DeviceDpi(this);
}

internal static class HashCompat
{
    public static void AppendData(this System.Security.Cryptography.IncrementalHash hash, ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
}
