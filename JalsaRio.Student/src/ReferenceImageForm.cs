/*
 * Shows received images in one reusable, top-most, non-modal viewer with zoom and pan. Files that
 * fail to load as images fall back to a corner notice. ShowReference copies the file into an
 * in-memory bitmap and passes it to the live viewer, or creates one if none is open; the notice
 * class also keeps one live instance and restarts its 8-second timer for each file. In fit mode
 * the scale comes from the canvas size and pan is ignored, while manual mode uses _zoom and _pan.
 * Zoom steps and drags leave fit mode by first capturing the current fit scale, so the picture
 * does not jump.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>非模态的课堂参考图窗口：单例复用、缩放/平移、定位课堂资料文件。</summary>
public sealed class ReferenceImageForm : FluentForm
{
    /// <summary>
    /// The one live viewer; FormClosed clears it, and ShowReference checks IsDisposed before
    /// reusing it.
    /// </summary>
    private static ReferenceImageForm? _current;
    private Image? _image;
    private string _filePath = string.Empty;
    /// <summary>
    /// Only read when _fitMode is false.
    /// </summary>
    private float _zoom = 1f;
    private bool _fitMode = true;
    /// <summary>
    /// Pixel offset from the centred position; it applies only in manual mode.
    /// </summary>
    private PointF _pan = PointF.Empty;
    /// <summary>
    /// Last mouse position of a left-button drag, or null when no drag is in progress.
    /// </summary>
    private Point? _dragStart;

    private readonly FluentToolbar _tools = new(vertical: false);
    private readonly FluentLabel _zoomLabel = new("100%", TextRole.Caption)
    {
        Anchor = AnchorStyles.None,
        TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(2, 0, 6, 0),
    };
    private readonly ZoomCanvasPanel _canvas = new();

    public static void ShowReference(string filePath, string fileName)
    {
        try
        {
            // 共享读取源文件并立刻拷贝为独立位图，之后源文件可被自由替换。
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Image source = Image.FromStream(stream);
            // Copying the pixels into a new Bitmap frees the stream and source at the end of the
            // using, so the file on disk is not held open.
            Bitmap copy = new(source);
            // An open viewer gets the new image and is brought forward instead of opening a second
            // window.
            if (_current is { IsDisposed: false })
            {
                _current.LoadNewImage(copy, filePath, fileName);
                _current.BringToFront();
                return;
            }
            _current = new ReferenceImageForm();
            _current.LoadNewImage(copy, filePath, fileName);
            _current.Show();
        }
        catch
        {
            // Any failure, such as a missing file or data that is not an image, falls back to the
            // notice.
            FileReceivedToastForm.ShowToast(filePath, fileName);
        }
    }

    private ReferenceImageForm()
    {
        Text = "\u80b2\u624d\u8bfe\u5802\u53c2\u8003\u56fe";
        MinimumSize = new Size(440, 300);
        TopMost = true;
        StartPosition = FormStartPosition.Manual;

        void AddButton(string text, string name, Action action)
        {
            var button = new FluentButton(text, ButtonRole.Secondary)
            {
                AccessibleName = name,
            };
            button.Click += (_, _) => action();
            _tools.Controls.Add(button);
        }

        // The steps 0.8 and 1.25 are reciprocals, so pressing minus then plus returns to the same
        // zoom unless the clamp cut in.
        AddButton("－", "缩小", () => StepZoom(0.8f));
        _tools.Controls.Add(_zoomLabel);
        AddButton("＋", "放大", () => StepZoom(1.25f));
        AddButton("适应", "适应窗口", () =>
        {
            _fitMode = true;
            _pan = PointF.Empty;
            RefreshView();
        });
        AddButton("1:1", "原始大小", () =>
        {
            _fitMode = false;
            _zoom = 1f;
            _pan = PointF.Empty;
            RefreshView();
        });
        AddButton("打开位置", "打开文件位置", RevealFile);

        _canvas.Dock = DockStyle.Fill;
        _canvas.Paint += OnCanvasPaint;
        _canvas.MouseWheel += OnCanvasWheel;
        _canvas.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _dragStart = e.Location;
                _canvas.Cursor = Cursors.SizeAll;
            }
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (_dragStart is not Point start || e.Button != MouseButtons.Left)
            {
                return;
            }
            // The current fit scale is captured first, so the image does not jump when pan starts
            // to apply.
            if (_fitMode)
            {
                _zoom = EffectiveScale();
                _fitMode = false;
            }
            // Only the movement since the last event is added, because _dragStart moves forward on
            // each event.
            _pan.X += e.X - start.X;
            _pan.Y += e.Y - start.Y;
            _dragStart = e.Location;
            RefreshView();
        };
        _canvas.MouseUp += (_, _) =>
        {
            _dragStart = null;
            _canvas.Cursor = Cursors.Default;
        };
        // The toolbar sits inside the canvas and floats over the image near its bottom edge.
        _canvas.Controls.Add(_tools);
        _canvas.Resize += (_, _) => PositionTools();
        _tools.SizeChanged += (_, _) => PositionTools();

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(12, 12, 12, 4),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_canvas, 0, 0);
        layout.Controls.Add(new FluentLabel("滚轮缩放 · 拖动平移 · 已保存至桌面「课堂资料」", TextRole.Caption)
        {
            Anchor = AnchorStyles.None,
        }, 0, 1);
        Controls.Add(layout);

        // The bitmap belongs to this form and is freed here. The static slot is cleared only if it
        // still points at this form.
        FormClosed += (_, _) =>
        {
            _image?.Dispose();
            _image = null;
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 首次显示时靠工作区右上角放置，宽度不超过工作区的 55%。
        Rectangle area = (Screen.PrimaryScreen?.WorkingArea) ?? Screen.FromControl(this).WorkingArea;
        int margin = FluentTheme.Px(this, 16);
        int width = Math.Min(area.Width, Math.Max(MinimumSize.Width,
            Math.Min(FluentTheme.Px(this, 760), (int)(area.Width * 0.55))));
        int height = Math.Min(area.Height, Math.Max(MinimumSize.Height,
            Math.Min(FluentTheme.Px(this, 560), (int)(area.Height * 0.6))));
        Bounds = new Rectangle(
            Math.Max(area.Left, area.Right - width - margin),
            Math.Min(area.Top + margin, area.Bottom - height),
            width,
            height);
        PositionTools();
    }

    private void PositionTools()
    {
        // The toolbar is centred horizontally and sits 10 scaled pixels above the bottom. Math.Max
        // pins it to 0 when the canvas is smaller than the toolbar.
        _tools.Location = new Point(
            Math.Max(0, (_canvas.ClientSize.Width - _tools.Width) / 2),
            Math.Max(0, _canvas.ClientSize.Height - _tools.Height - FluentTheme.Px(this, 10)));
        RefreshView();
    }

    /// <summary>
    /// The toolbar strip is left out, so a fitted image is not drawn under the buttons and does not
    /// move when zoom or drag leaves fit mode; the value never drops below 1.
    /// </summary>
    private int ImageAreaHeight =>
        Math.Max(1, _canvas.ClientSize.Height - _tools.Height - FluentTheme.Px(this, 16));

    internal override void RefreshAppearance()
    {
        base.RefreshAppearance();
        _tools.RefreshColors();
        _canvas.BackColor = FluentTheme.Surface;
        // Reserving the width of "9999%" keeps the label from resizing the toolbar as the zoom
        // text changes.
        _zoomLabel.MinimumSize = new Size(
            TextRenderer.MeasureText("9999%", _zoomLabel.Font).Width, 0);
        // The minimum window width follows the toolbar's preferred width, so every button stays
        // visible.
        MinimumSize = new Size(
            _tools.GetPreferredSize(Size.Empty).Width + FluentTheme.Px(this, 52),
            FluentTheme.Px(this, 300));
    }

    private void LoadNewImage(Bitmap bmp, string filePath, string fileName)
    {
        // The field is swapped before the old image is disposed, so it never refers to a disposed
        // image.
        Image? old = _image;
        _image = bmp;
        old?.Dispose();
        _filePath = filePath;
        // Each new image starts fitted and centred.
        _fitMode = true;
        _pan = PointF.Empty;
        Text = "课堂参考图 — " + fileName;
        RefreshView();
    }

    private float EffectiveScale()
    {
        if (_image is null || _image.Width <= 0 || _image.Height <= 0)
        {
            return 1f;
        }
        if (!_fitMode)
        {
            return _zoom;
        }
        int availW = Math.Max(1, _canvas.ClientSize.Width - FluentTheme.Px(this, 20));
        int availH = Math.Max(1, ImageAreaHeight - FluentTheme.Px(this, 20));
        // Example with a 800×600 canvas, a 40 px toolbar and Px returning its argument:
        // ImageAreaHeight = 544, so availW = 780 and availH = 524. A 1600×900 image gives
        // min(0.4875, 0.582) = 0.4875.
        return Math.Min((float)availW / _image.Width, (float)availH / _image.Height);
    }

    private void StepZoom(float factor)
    {
        if (_fitMode)
        {
            _zoom = EffectiveScale();
        }
        _fitMode = false;
        // Zoom is kept between 25% and 600%. For example, minus from a fit scale of 0.3 gives
        // 0.24, which is clamped to 0.25.
        _zoom = Math.Clamp(_zoom * factor, 0.25f, 6f);
        RefreshView();
    }

    private void OnCanvasWheel(object? sender, MouseEventArgs e)
    {
        if (_image is null || e.Delta == 0)
        {
            return;
        }
        // The wheel factors are not exact reciprocals: one step in then one out gives 1.18 × 0.85
        // ≈ 1.003.
        StepZoom(e.Delta > 0 ? 1.18f : 0.85f);
    }

    private void RefreshView()
    {
        // A scale of 0.4875 rounds to "49%".
        _zoomLabel.Text = $"{Math.Round(EffectiveScale() * 100):0}%";
        _canvas.Invalidate();
    }

    private void OnCanvasPaint(object? sender, PaintEventArgs e)
    {
        e.Graphics.Clear(FluentTheme.Surface);
        if (_image is null)
        {
            return;
        }
        float scale = EffectiveScale();
        float imageWidth = _image.Width * scale;
        float imageHeight = _image.Height * scale;
        // The image is centred in the canvas width and in ImageAreaHeight, and the pan offset is
        // added only outside fit mode.
        float left = (_canvas.ClientSize.Width - imageWidth) / 2 + (_fitMode ? 0 : _pan.X);
        float top = (ImageAreaHeight - imageHeight) / 2 + (_fitMode ? 0 : _pan.Y);

        // Above 2.2× nearest-neighbour keeps enlarged pixels sharp instead of blurring them.
        e.Graphics.InterpolationMode = scale > 2.2f
            ? InterpolationMode.NearestNeighbor
            : InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(_image, new RectangleF(left, top, imageWidth, imageHeight));
        using var pen = new Pen(FluentTheme.Border, FluentTheme.Px(this, 1));
        // The −1 keeps the right and bottom border edges inside the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, _canvas.ClientSize.Width - 1, _canvas.ClientSize.Height - 1);
    }

    private sealed class ZoomCanvasPanel : Panel
    {
        public ZoomCanvasPanel()
        {
            // DoubleBuffered is protected on Panel, so a subclass is needed to set it; it reduces
            // flicker while dragging repaints the canvas.
            DoubleBuffered = true;
        }
    }

    private void RevealFile()
    {
        if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
        {
            // The /select switch opens the containing folder with the file highlighted. Failures
            // are ignored.
            try { Process.Start("explorer.exe", $"/select,\"{_filePath}\"")?.Dispose(); }
            catch { }
        }
    }
}

/// <summary>屏幕右上角的收到课堂资料提醒。</summary>
public sealed class FileReceivedToastForm : FluentForm
{
    /// <summary>
    /// The one live notice; further files update it instead of stacking new windows.
    /// </summary>
    private static FileReceivedToastForm? _current;
    private string _filePath = string.Empty;
    private readonly FluentLabel _nameLabel = new("", TextRole.Body)
    {
        Dock = DockStyle.Top,
        MaximumSize = new Size(340, 0),
    };
    /// <summary>
    /// The notice closes itself after 8 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 8000 };

    public static void ShowToast(string filePath, string fileName)
    {
        if (_current is { IsDisposed: false })
        {
            _current.UpdateFile(filePath, fileName);
            return;
        }
        _current = new FileReceivedToastForm();
        _current.UpdateFile(filePath, fileName);
        _current.Show();
    }

    private FileReceivedToastForm()
    {
        Text = "\u6536\u5230\u8bfe\u5802\u8d44\u6599";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.Manual;

        var heading = new FluentLabel("\u6536\u5230\u8bfe\u5802\u8d44\u6599", TextRole.Heading);
        var open = new FluentButton("\u6253\u5f00\u6587\u4ef6", ButtonRole.Primary);
        open.Click += (_, _) =>
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    // UseShellExecute opens the file with its associated program.
                    Process.Start(new ProcessStartInfo(_filePath) { UseShellExecute = true });
                }
            }
            catch { }
            CloseToast();
        };
        var showLocation = new FluentButton("\u6253\u5f00\u4f4d\u7f6e", ButtonRole.Secondary);
        showLocation.Click += (_, _) =>
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    Process.Start("explorer.exe", $"/select,\"{_filePath}\"")?.Dispose();
                }
            }
            catch { }
            CloseToast();
        };
        var close = new FluentButton("\u5173\u95ed", ButtonRole.Secondary);
        close.Click += (_, _) => CloseToast();
        var content = new FluentCard
        {
            MinimumSize = new Size(350, 0),
            Margin = Padding.Empty,
        };
        content.Controls.Add(FluentTheme.Stack(heading, _nameLabel, FluentTheme.Row(open, showLocation, close)));
        Controls.Add(content);

        SizeChanged += (_, _) =>
        {
            // The rounded clip and the position depend on the current size, so both are recomputed
            // whenever the size changes.
            FluentTheme.ClipCorners(this, 8);
            PositionToast();
        };
        _timer.Tick += (_, _) => CloseToast();
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    /// <summary>
    /// The notice appears without taking focus from the window the student is using.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    private void UpdateFile(string path, string name)
    {
        _filePath = path;
        _nameLabel.Text = name;
        PositionToast();
        // Stop then Start restarts the full 8-second countdown for each new file.
        _timer.Stop();
        _timer.Start();
    }

    private void PositionToast()
    {
        var area = (Screen.PrimaryScreen?.WorkingArea) ?? Screen.FromControl(this).WorkingArea;
        Location = new Point(
            area.Right - Width - FluentTheme.Px(this, 20),
            area.Top + FluentTheme.Px(this, 20));
    }

    private void CloseToast()
    {
        // Buttons and the timer all close the notice through this method, and the timer is stopped
        // before the form closes.
        _timer.Stop();
        Close();
        Dispose();
    }
}
