/*
 * Shows a teacher's broadcast by feeding received video chunks into an H264Decoder and drawing its
 * frames by one of two paths. In the GPU path, NV12 frames go to a D3D11 swap-chain renderer
 * directly on the decode thread. In the GDI path, BGRA frames are copied into a DIB section that
 * OnPaint blits. A lost device or repeated render failures switch permanently to the GDI path by
 * restarting the stream with the same info. The UI thread computes layout and hands it to the
 * decode thread under one lock, while a second lock guards the DIB. In fullscreen the window
 * blocks input, hides the cursor and refocuses itself until a teacher closes it or the unlock
 * password is entered, and closing runs an async cleanup before the window really closes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using JalsaRio.Shared;

namespace JalsaRio.Student;

public sealed class PresentationForm : FluentForm
{
    private readonly string _unlockPassword;
    private readonly bool _hardwareDecode;
    private readonly InputBlocker _input;
    /// <summary>
    /// Current decoder; RestartStreamAsync replaces it with Volatile.Write, and frame callbacks
    /// compare against it to drop frames from replaced decoders.
    /// </summary>
    private H264Decoder _decoder;
    /// <summary>
    /// The handler subscribed to _decoder, kept so a restart can unsubscribe it from the old
    /// decoder.
    /// </summary>
    private Action<byte[]>? _frameHandler;
    /// <summary>
    /// Disposal tasks of decoders replaced by restarts; CleanupAsync waits on all of them before
    /// releasing the renderer and surface.
    /// </summary>
    private readonly List<Task> _retiringDecoders = new();
    /// <summary>
    /// Only read in window mode, where it switches DestinationRect from fit (whole image,
    /// letterboxed) to fill (cropped).
    /// </summary>
    private bool _cropToFill;
    /// <summary>
    /// Null means the GDI path; once set to null after a render failure it is never re-created, and
    /// it is volatile because the decode thread and UI thread both read it.
    /// </summary>
    private volatile D3D11VideoRenderer? _renderer;
    private readonly System.Windows.Forms.Timer _focusTimer = new() { Interval = 500 };
    private readonly FluentToolbar _windowBar = new(true);
    private readonly FluentButton _raiseHandButton = new("举手", ButtonRole.Primary);
    private readonly FluentButton _fitButton = new("铺满", ButtonRole.Overlay);
    private readonly FluentLabel _streamStatus = new("●  等待画面", TextRole.Caption)
    { Anchor = AnchorStyles.None, Margin = new Padding(4, 0, 12, 0) };
    /// <summary>
    /// Serializes per-frame rendering with renderer disposal, so a frame never draws into a
    /// disposed renderer.
    /// </summary>
    private readonly object _renderLock = new();
    /// <summary>
    /// Guards _destRect and _viewSize, which the UI thread writes and the decode thread reads as a
    /// pair.
    /// </summary>
    private readonly object _rectLock = new();
    private (int X, int Y, int W, int H) _destRect;
    private (int W, int H) _viewSize;
    /// <summary>
    /// Guards the DIB handles, _surfaceBytes and _hasFrame between the decode thread's copy and
    /// OnPaint's blit.
    /// </summary>
    private readonly object _surfaceLock = new();
    /// <summary>
    /// Info of the last successfully started stream; the GDI fallback restarts with it.
    /// </summary>
    private VideoStartInfo _info;
    /// <summary>
    /// Consecutive Failed render outcomes; any other outcome resets it to zero.
    /// </summary>
    private int _renderFailures;
    /// <summary>
    /// One-shot 0/1 flag set by Interlocked.Exchange and never cleared, so the GDI fallback is
    /// scheduled at most once per window.
    /// </summary>
    private int _fallbackScheduled;
    private int _firstFrameShown;
    /// <summary>
    /// Expected BGRA frame length, width × height × 4; frames of any other length are dropped.
    /// </summary>
    private int _surfaceBytes;
    private IntPtr _memoryDc;
    private IntPtr _dib;
    private IntPtr _dibBits;
    /// <summary>
    /// Bitmap that was selected into _memoryDc before the DIB; restored before the DC is deleted.
    /// </summary>
    private IntPtr _oldBitmap;
    private bool _hasFrame;
    /// <summary>
    /// 0/1 flag coalescing repaint requests so at most one BeginInvoke is queued at a time.
    /// </summary>
    private int _paintPending;
    private readonly Rectangle _screen;
    /// <summary>
    /// Set only by a teacher close or a correct password; until then every close attempt is
    /// cancelled and IsLocked holds in fullscreen.
    /// </summary>
    private bool _allowClose;
    private bool _unlockDialogOpen;
    private bool _cursorHidden;
    private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();
    private int _decodedCount;
    private int _displayedCount;
    /// <summary>
    /// _cleanupStarted and _cleanedUp drive the two-pass close in OnFormClosing.
    /// </summary>
    private bool _cleanupStarted;
    private bool _cleanedUp;

    public PresentationForm(VideoStartInfo info, AppConfig config)
    {
        _unlockPassword = config.UnlockPassword;
        _hardwareDecode = config.HardwareDecode;
        _info = info;
        // The blocker's unlock callback is posted to the UI thread, where EmergencyUnlock shows a
        // modal dialog.
        _input = new InputBlocker(() => BeginInvoke(EmergencyUnlock));
        _screen = Screen.PrimaryScreen?.Bounds ?? Screen.FromControl(this).Bounds;
        Text = "教师演示";
        BackColor = Color.Black;
        ForeColor = Color.White;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        // Clears OptimizedDoubleBuffer again after SetStyle, so OnPaint draws straight to the
        // window DC.
        DoubleBuffered = false;
        BuildWindowToolbar();
        Mode = DisplayModes.Normalize(info.DisplayMode);
        ApplyModeLayout();

        // Prefer GPU rendering into this window's swap chain; fall back to
        // the GDI path when D3D11 is unavailable or GDI is forced.
        try
        {
            // Reading Handle creates the window now, because the D3D11 renderer needs the HWND for
            // its swap chain.
            var handle = Handle;
            // The GPU and GDI paths pass different last arguments to FitInside, so their decoder
            // output sizes can differ for the same stream.
            var (w, h) = H264Decoder.FitInside(info.Width, info.Height,
                _screen.Width, _screen.Height, false);
            if (!config.ForceGdi
                && D3D11VideoRenderer.TryCreate(
                    handle, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), w, h,
                    out var renderer))
            {
                _renderer = renderer;
                _decoder = new H264Decoder(info, w, h, config.HardwareDecode,
                    H264Decoder.OutputFormat.Nv12);
            }
            else
            {
                // BGRA output matches the 32-bit DIB that CreateSurface builds at the same size.
                var (fw, fh) = H264Decoder.FitInside(info.Width, info.Height,
                    _screen.Width, _screen.Height, true);
                _decoder = new H264Decoder(info, fw, fh, config.HardwareDecode,
                    H264Decoder.OutputFormat.Bgra);
                CreateSurface(fw, fh);
            }
            // Seeds the layout snapshot before Start, so the first decoded frames already have a
            // target rectangle.
            var dest = DestinationRect();
            _destRect = (dest.X, dest.Y, dest.W, dest.H);
            _viewSize = (Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            // Subscribing before Start means no early frame can be raised with no handler
            // attached.
            _frameHandler = Subscribe(_decoder);
            _decoder.Start();
        }
        catch
        {
            // Undoes whatever was created, including the input blocker, then rethrows so the
            // caller sees the construction failure.
            _renderer?.Dispose();
            _renderer = null;
            _ = _decoder?.DisposeAsync();
            lock (_surfaceLock)
            {
                ReleaseSurfaceLocked();
            }
            _input.Dispose();
            throw;
        }

        // Input locking is first applied when the window is shown; before that the constructor
        // only lays it out.
        Shown += (_, _) =>
        {
            ApplyModeLayout();
            ApplyModeInput();
            SyncRendererSize();
        };
        FormClosing += OnFormClosing;
        // On a resize, the GPU path only refreshes the snapshot the next frame uses, while the GDI
        // path needs a repaint.
        Resize += (_, _) =>
        {
            if (_renderer != null)
            {
                SyncRendererSize();
            }
            else
            {
                Invalidate();
            }
        };
        _focusTimer.Tick += (_, _) => KeepFocus();
        _streamStatus.Text = "●  等待画面";
    }

    protected override bool UseBackdrop => false;

    public string Mode { get; private set; }
    /// <summary>
    /// Window mode is never locked, and a teacher close or correct password ends the lock for good.
    /// </summary>
    public bool IsLocked => Mode == DisplayModes.Fullscreen && !_allowClose;
    public event Action? EmergencyUnlocked;
    public event Action? RaiseHandToggled;

    // Hands the destination rect and view size to the render path as a
    // snapshot taken under the layout lock.
    private void SyncRendererSize()
    {
        if (_renderer == null || !IsHandleCreated)
        {
            return;
        }
        var dest = DestinationRect();
        var view = (Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        lock (_rectLock)
        {
            _destRect = (dest.X, dest.Y, dest.W, dest.H);
            _viewSize = view;
        }
    }

    // The handler carries the decoder it belongs to, so frames of a
    // replaced decoder can be recognized and dropped.
    private Action<byte[]> Subscribe(H264Decoder decoder)
    {
        Action<byte[]> handler = frame => OnDecodedFrame(decoder, frame);
        decoder.FrameDecoded += handler;
        return handler;
    }

    /// <summary>
    /// The fit toggle re-syncs the GPU snapshot and repaints, since both paths read _cropToFill
    /// through DestinationRect.
    /// </summary>
    private void BuildWindowToolbar()
    {
        _fitButton.Click += (_, _) =>
        {
            _cropToFill = !_cropToFill;
            _fitButton.Text = _cropToFill ? "铺满" : "完整";
            if (_renderer != null)
            {
                SyncRendererSize();
            }
            Invalidate();
        };
        _raiseHandButton.Click += (_, _) => RaiseHandToggled?.Invoke();
        _windowBar.Controls.AddRange(new Control[] { _streamStatus, _fitButton, _raiseHandButton });
        Controls.Add(_windowBar);
        _windowBar.SizeChanged += (_, _) => PositionToolbar();
        ClientSizeChanged += (_, _) => PositionToolbar();
    }

    /// <summary>
    /// Centers the toolbar horizontally and keeps it 12 scaled pixels above the bottom edge,
    /// clamped to 0 when the window is smaller than the bar.
    /// </summary>
    private void PositionToolbar()
    {
        _windowBar.Location = new Point(
            Math.Max(0, (ClientSize.Width - _windowBar.Width) / 2),
            Math.Max(0, ClientSize.Height - _windowBar.Height - FluentTheme.Px(this, 12)));
    }

    // The projection window stays black whatever the theme.
    internal override void RefreshAppearance()
    {
        base.RefreshAppearance();
        BackColor = Color.Black;
        _windowBar.RefreshColors();
        _streamStatus.ForeColor = Color.FromArgb(170, 221, 198);
        PositionToolbar();
    }

    public void SetHandRaised(bool raised)
    {
        _raiseHandButton.Text = raised ? "取消举手" : "举手";
        _raiseHandButton.Role = raised ? ButtonRole.Teacher : ButtonRole.Primary;
        _raiseHandButton.Invalidate();
    }

    /// <summary>
    /// Always writes to whichever decoder is current, so after a restart publishes its decoder, new
    /// chunks go to it.
    /// </summary>
    public Task WriteVideoChunkAsync(byte[] chunk)
    {
        return _decoder.WriteChunkAsync(chunk, CancellationToken.None);
    }

    /// <summary>
    /// Rates since the previous call; for example, 45 decoded frames over 1.5 s gives 30 fps, and
    /// the 0.001 s floor keeps an immediate second call from dividing by zero.
    /// </summary>
    public (double DecodeFps, double RenderFps) TakeFps()
    {
        var elapsed = Math.Max(0.001, _fpsWatch.Elapsed.TotalSeconds);
        _fpsWatch.Restart();
        return (
            Interlocked.Exchange(ref _decodedCount, 0) / elapsed,
            Interlocked.Exchange(ref _displayedCount, 0) / elapsed);
    }

    /// <summary>
    /// Ignored once closing is allowed, so a late mode change cannot restart input locking on a
    /// closing window.
    /// </summary>
    public void SetMode(string mode)
    {
        mode = DisplayModes.Normalize(mode);
        if (mode == Mode || _allowClose)
        {
            return;
        }
        Mode = mode;
        ApplyModeLayout();
        ApplyModeInput();
        if (_renderer != null)
        {
            SyncRendererSize();
        }
    }

    public Task RestartStreamAsync(VideoStartInfo info) => RestartStreamAsync(info, false);

    /// <summary>
    /// Builds a new decoder for the current path, publishes and starts it, and only then swaps the
    /// handler, replaces the DIB and retires the old decoder. A failed start restores the old
    /// decoder and leaves its surface untouched. With keepCurrentMode the mode stays as it is,
    /// which the GDI fallback relies on.
    /// </summary>
    private async Task RestartStreamAsync(VideoStartInfo info, bool keepCurrentMode)
    {
        if (_allowClose)
        {
            return;
        }
        var old = _decoder;
        var oldHandler = _frameHandler!;
        (int W, int H)? replacementSurface = null;

        H264Decoder decoder;
        if (_renderer != null)
        {
            var (fw, fh) = H264Decoder.FitInside(info.Width, info.Height, _screen.Width, _screen.Height, false);
            // Re-arms the toolbar's status text for the new stream.
            Interlocked.Exchange(ref _firstFrameShown, 0);
            _streamStatus.Text = "●  等待画面";
            decoder = new H264Decoder(info, fw, fh, _hardwareDecode, H264Decoder.OutputFormat.Nv12);
        }
        else
        {
            var (fw, fh) = H264Decoder.FitInside(info.Width, info.Height, _screen.Width, _screen.Height, true);
            lock (_surfaceLock)
            {
                // The DIB is rebuilt when there is none, when the size changes, or when the old
                // decoder was NV12, as after a GPU failure where no DIB was ever made.
                if (_dibBits == IntPtr.Zero || fw != old.OutputWidth || fh != old.OutputHeight
                    || old.PixelFormat != H264Decoder.OutputFormat.Bgra)
                {
                    replacementSurface = (fw, fh);
                }
            }
            decoder = new H264Decoder(info, fw, fh, _hardwareDecode, H264Decoder.OutputFormat.Bgra);
        }
        var handler = Subscribe(decoder);
        // Publish before Start; a decoder that fails to start is rolled
        // back to the previous, still running stream.
        Volatile.Write(ref _decoder, decoder);
        try
        {
            decoder.Start();
        }
        catch (Exception)
        {
            decoder.FrameDecoded -= handler;
            Volatile.Write(ref _decoder, old);
            await decoder.DisposeAsync();
            // Rethrow with the startup fault's own stack.
            throw;
        }
        // Frames already in flight from the old decoder are dropped by the ReferenceEquals checks
        // even before its handler is removed.
        _info = info;
        _frameHandler = handler;
        old.FrameDecoded -= oldHandler;
        if (replacementSurface.HasValue)
        {
            var (nw, nh) = replacementSurface.Value;
            // Until this swap, the new decoder's frames of a different size fail the _surfaceBytes
            // check and are dropped.
            lock (_surfaceLock)
            {
                ReleaseSurfaceLocked();
                CreateSurface(nw, nh);
                // Shows the waiting text until the first frame of the new stream lands in the new
                // surface.
                _hasFrame = false;
            }
        }
        if (!keepCurrentMode)
        {
            // A stream without a display mode opens in fullscreen.
            SetMode(info.DisplayMode ?? DisplayModes.Fullscreen);
        }
        SyncRendererSize();
        Invalidate();
        // Track the old decoder's disposal so cleanup can wait for it.
        var retiring = old.DisposeAsync().AsTask();
        _retiringDecoders.Add(retiring);
        try
        {
            await retiring;
        }
        finally
        {
            _retiringDecoders.Remove(retiring);
        }
    }

    // Runs once, on the UI thread; BeginInvoke on a closed window throws,
    // which is ignored.
    private void ScheduleGdiFallback()
    {
        if (Interlocked.Exchange(ref _fallbackScheduled, 1) == 1)
        {
            return;
        }
        try
        {
            BeginInvoke((Func<Task>)FallBackToGdiAsync);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// _renderer is already null here, so RestartStreamAsync takes the GDI branch and builds a BGRA
    /// decoder and DIB; if that fails, the error is swallowed and the old decoder stays current.
    /// </summary>
    private async Task FallBackToGdiAsync()
    {
        if (_allowClose)
        {
            return;
        }
        try
        {
            await RestartStreamAsync(_info, keepCurrentMode: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fullscreen covers the captured screen bounds with no border or toolbar. Window mode centers
    /// a 16:9 client area whose width is the smaller of Px(1280) and two thirds of the screen, so
    /// on a 1920-wide screen with Px(1280) ≥ 1280, the client area is 1280 × 720 plus the caption
    /// height.
    /// </summary>
    private void ApplyModeLayout()
    {
        Text = "教师演示";
        if (Mode == DisplayModes.Fullscreen)
        {
            _windowBar.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            Bounds = _screen;
        }
        else
        {
            _windowBar.Visible = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            ControlBox = false;
            MinimumSize = new Size(FluentTheme.Px(this, 420), FluentTheme.Px(this, 260));
            var width = Math.Min(FluentTheme.Px(this, 1280), _screen.Width * 2 / 3);
            var height = width * 9 / 16 + SystemInformation.CaptionHeight;
            Bounds = new Rectangle(_screen.X + (_screen.Width - width) / 2, _screen.Y + (_screen.Height - height) / 2, width, height);
        }
        TopMost = true;
        Invalidate();
    }

    /// <summary>
    /// If the input lock cannot start, the error is shown in the title and the window stays
    /// fullscreen without the lock.
    /// </summary>
    private void ApplyModeInput()
    {
        if (!IsHandleCreated || _allowClose)
        {
            return;
        }
        if (Mode == DisplayModes.Fullscreen)
        {
            try
            {
                _input.Start();
                // The focus timer calls KeepFocus every 500 ms while locked.
                _focusTimer.Start();
                HideCursor();
                KeepFocus();
            }
            catch (Exception error)
            {
                Text = $"无法启用输入锁定：{error.Message}";
            }
        }
        else
        {
            _focusTimer.Stop();
            _input.Stop();
            ShowCursor();
        }
    }

    /// <summary>
    /// Example: view 800×500, source 1000×500, ratios 0.8 and 1.0. Fit gives scale 0.8, so 800×400
    /// at (0,50). Fill gives scale 1.0, so 1000×500 at (−100,0), cropping 100 pixels on each side.
    /// In fullscreen the GDI path also caps scale at 1, while window mode overrides that cap.
    /// </summary>
    private (int X, int Y, int W, int H) DestinationRect()
    {
        var viewW = Math.Max(1, ClientSize.Width);
        var viewH = Math.Max(1, ClientSize.Height);
        var srcW = Math.Max(1, _decoder.OutputWidth);
        var srcH = Math.Max(1, _decoder.OutputHeight);

        // The GDI path never upscales outside window mode; window mode
        // fits or fills according to the toolbar toggle.
        var scale = Math.Min((double)viewW / srcW, (double)viewH / srcH);
        if (_renderer == null)
        {
            scale = Math.Min(1.0, scale);
        }
        if (Mode == DisplayModes.Window)
        {
            scale = _cropToFill
                ? Math.Max((double)viewW / srcW, (double)viewH / srcH)
                : Math.Min((double)viewW / srcW, (double)viewH / srcH);
        }
        var dstW = Math.Max(1, (int)(srcW * scale));
        var dstH = Math.Max(1, (int)(srcH * scale));
        return ((viewW - dstW) / 2, (viewH - dstH) / 2, dstW, dstH);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Runs on the decoder's thread for every decoded frame, so it touches UI state only through
    /// BeginInvoke.
    /// </summary>
    private void OnDecodedFrame(H264Decoder source, byte[] frame)
    {
        if (!ReferenceEquals(source, Volatile.Read(ref _decoder)))
        {
            return;
        }
        Interlocked.Increment(ref _decodedCount);
        if (source.PixelFormat == H264Decoder.OutputFormat.Nv12)
        {
            // Rendered on the decode thread from a snapshot of the
            // destination rect and view size.
            (int X, int Y, int W, int H) dest;
            (int W, int H) view;
            lock (_rectLock)
            {
                dest = _destRect;
                view = _viewSize;
            }
            // Starts as Failed, so an exception or a frame whose length does not match the
            // renderer also counts toward the failure limit.
            var outcome = D3D11VideoRenderer.RenderOutcome.Failed;
            lock (_renderLock)
            {
                var renderer = _renderer;
                if (renderer == null)
                {
                    return;
                }
                // Recheck inside the lock: the decoder may have been
                // replaced while this frame waited.
                if (!ReferenceEquals(source, Volatile.Read(ref _decoder)))
                {
                    return;
                }
                try
                {
                    renderer.SetSourceSize(source.OutputWidth, source.OutputHeight);
                    renderer.Resize(view.W, view.H);
                    if (frame.Length == renderer.FrameBytes)
                    {
                        renderer.Upload(frame);
                        outcome = renderer.Render(dest.X, dest.Y, dest.W, dest.H);
                    }
                }
                catch
                {
                }
                // A lost device or 60 consecutive failures drops the GPU path; disposal happens
                // under _renderLock so no other frame can reach the renderer.
                if (renderer.DeviceLost
                    || (outcome == D3D11VideoRenderer.RenderOutcome.Failed
                        && Interlocked.Increment(ref _renderFailures) >= 60))
                {
                    renderer.Dispose();
                    _renderer = null;
                    ScheduleGdiFallback();
                    return;
                }
            }
            if (outcome == D3D11VideoRenderer.RenderOutcome.Failed)
            {
                return;
            }
            // Any outcome that is not Failed resets the consecutive-failure count.
            Interlocked.Exchange(ref _renderFailures, 0);
            if (outcome != D3D11VideoRenderer.RenderOutcome.Presented)
            {
                return; // On-screen image unchanged, nothing to count.
            }
            Interlocked.Increment(ref _displayedCount);
            // Update the status text once per stream, not per frame.
            if (Interlocked.Exchange(ref _firstFrameShown, 1) == 0)
            {
                try
                {
                    BeginInvoke(() => _streamStatus.Text = "●  同屏中");
                }
                catch (InvalidOperationException)
                {
                }
            }
            return;
        }

        // The length check drops frames that do not fit the current DIB, such as frames from a new
        // decoder before its surface is swapped in.
        lock (_surfaceLock)
        {
            if (_dibBits == IntPtr.Zero || frame.Length != _surfaceBytes
                || !ReferenceEquals(source, Volatile.Read(ref _decoder)))
            {
                return;
            }
            Marshal.Copy(frame, 0, _dibBits, frame.Length);
            _hasFrame = true;
        }

        // Only the first frame since the last repaint queues an Invalidate; later ones just
        // overwrite the DIB, which the pending paint then shows.
        if (Interlocked.Exchange(ref _paintPending, 1) == 1)
        {
            return;
        }

        try
        {
            BeginInvoke(() =>
            {
                Interlocked.Exchange(ref _paintPending, 0);
                Invalidate();
            });
        }
        catch (InvalidOperationException)
        {
            // Closed window: clear the coalescing flag.
            Interlocked.Exchange(ref _paintPending, 0);
        }
    }

    /// <summary>
    /// Callers must hold _surfaceLock, or be in the constructor, and must have released any
    /// previous surface, because the handle fields are overwritten. Example: 1280×720 gives
    /// 3,686,400 bytes; checked turns an overflowing size into an exception.
    /// </summary>
    private void CreateSurface(int width, int height)
    {
        var info = new BitmapInfo
        {
            Size = Marshal.SizeOf<BitmapInfo>(),
            Width = width,
            Height = -height, // top-down rows
            Planes = 1,
            BitCount = 32,
            Compression = 0,
        };
        _memoryDc = CreateCompatibleDC(IntPtr.Zero);
        _dib = CreateDIBSection(IntPtr.Zero, ref info, 0, out _dibBits, IntPtr.Zero, 0);
        if (_memoryDc == IntPtr.Zero || _dib == IntPtr.Zero)
        {
            throw new InvalidOperationException("无法创建显示缓冲区。");
        }
        _oldBitmap = SelectObject(_memoryDc, _dib);
        _surfaceBytes = checked(width * height * 4);
    }

    /// <summary>
    /// Skipping the background erase avoids a black flash over the last frame on every repaint.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // OnPaint covers the whole client area.
    }

    /// <summary>
    /// Paints black bars around the destination rectangle, then the DIB either 1:1 or stretched. In
    /// fullscreen, the 1:1 case comes up whenever the window is at least as large as the source,
    /// because of the scale cap in DestinationRect.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // GPU mode presents from the decode thread.
        if (_renderer != null)
        {
            return;
        }
        var viewW = Math.Max(1, ClientSize.Width);
        var viewH = Math.Max(1, ClientSize.Height);
        var (destX, destY, dstW, dstH) = DestinationRect();
        var graphics = e.Graphics;
        var hdc = graphics.GetHdc();
        try
        {
            var blackBrush = GetStockObject(4); // BLACK_BRUSH
            if (destY > 0)
            {
                var rect = new Rect(0, 0, viewW, destY);
                FillRect(hdc, ref rect, blackBrush);
            }
            if (destY + dstH < ClientSize.Height)
            {
                var rect = new Rect(0, destY + dstH, viewW, ClientSize.Height);
                FillRect(hdc, ref rect, blackBrush);
            }
            // Side bars span only the image's rows, because the top and bottom bars already cover
            // the rest.
            if (destX > 0)
            {
                var left = new Rect(0, destY, destX, destY + dstH);
                FillRect(hdc, ref left, blackBrush);
                var right = new Rect(destX + dstW, destY, viewW, destY + dstH);
                FillRect(hdc, ref right, blackBrush);
            }
            lock (_surfaceLock)
            {
                if (_hasFrame)
                {
                    var srcW = _decoder.OutputWidth;
                    var srcH = _decoder.OutputHeight;
                    if (dstW == srcW && dstH == srcH)
                    {
                        BitBlt(hdc, destX, destY, srcW, srcH, _memoryDc, 0, 0, SRCCOPY);
                    }
                    else
                    {
                        // HALFTONE averages source pixels when scaling.
                        SetStretchBltMode(hdc, HALFTONE);
                        StretchBlt(hdc, destX, destY, dstW, dstH, _memoryDc, 0, 0, srcW, srcH, SRCCOPY);
                    }
                    // On the GDI path, a frame counts as displayed when it is painted, not when it
                    // is decoded.
                    Interlocked.Increment(ref _displayedCount);
                }
                else
                {
                    var rect = new Rect(destX, destY, destX + dstW, destY + dstH);
                    FillRect(hdc, ref rect, blackBrush);
                }
            }
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }

        if (_windowBar.Visible)
        {
            // The GDI path keeps the status text in step with _hasFrame here, while the GPU path
            // sets it once from the first presented frame.
            var streamText = _hasFrame ? "●  同屏中" : "●  等待画面";
            if (_streamStatus.Text != streamText)
            {
                _streamStatus.Text = streamText;
            }
        }

        if (!_hasFrame)
        {
            var font = FluentTheme.UiFont(this, TextRole.Title, "教师画面");
            var size = e.Graphics.MeasureString("正在等待教师画面…", font);
            e.Graphics.DrawString("正在等待教师画面…", font, Brushes.White, (viewW - size.Width) / 2f, (viewH - size.Height) / 2f);
        }
    }

    /// <summary>
    /// Setting _allowClose first lets the following close pass through OnFormClosing into cleanup.
    /// </summary>
    public void CloseFromTeacher()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Stands down during the unlock dialog so the dialog keeps focus.
    /// </summary>
    private void KeepFocus()
    {
        if (!IsLocked || _unlockDialogOpen)
        {
            return;
        }
        if (!ContainsFocus)
        {
            BringToFront();
            Activate();
            SetForegroundWindow(Handle);
        }
    }

    /// <summary>
    /// Cursor.Hide and Cursor.Show keep a display count, so this flag keeps calls paired and
    /// repeated mode switches cannot leave the cursor hidden.
    /// </summary>
    private void HideCursor()
    {
        if (!_cursorHidden)
        {
            Cursor.Hide();
            _cursorHidden = true;
        }
    }

    private void ShowCursor()
    {
        if (_cursorHidden)
        {
            Cursor.Show();
            _cursorHidden = false;
        }
    }

    /// <summary>
    /// Stops focus stealing, tells the blocker to let password input reach the dialog, and shows
    /// the cursor. The dialog closes itself as cancelled after 30 seconds. A wrong or cancelled
    /// entry re-applies the fullscreen input lock.
    /// </summary>
    private void EmergencyUnlock()
    {
        if (!IsLocked || _unlockDialogOpen)
        {
            return;
        }
        _unlockDialogOpen = true;
        _focusTimer.Stop();
        _input.PasswordEntry = true;
        ShowCursor();
        bool unlocked;
        using (var dialog = new UnlockDialog())
        using (var timeout = new System.Windows.Forms.Timer { Interval = 30_000 })
        {
            timeout.Tick += (_, _) =>
            {
                timeout.Stop();
                dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
            };
            timeout.Start();
            dialog.Shown += (_, _) => _input.AllowedWindow = dialog;
            dialog.ShowDialog(this);
            _input.AllowedWindow = null;
            unlocked = dialog.DialogResult == DialogResult.OK
                && UnlockPassword.Matches(dialog.Password, _unlockPassword);
        }
        _input.PasswordEntry = false;
        _unlockDialogOpen = false;
        if (unlocked)
        {
            _allowClose = true;
            EmergencyUnlocked?.Invoke();
            Close();
        }
        else
        {
            Text = "教师密码不正确，仍保持演示状态。";
            ApplyModeInput();
        }
    }

    /// <summary>
    /// Closes in two passes. The first allowed close is cancelled, the window is hidden and cleanup
    /// runs. Close is then called again, and with _cleanedUp set that second close goes through.
    /// Closes that arrive during cleanup are cancelled.
    /// </summary>
    private async void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }
        if (_cleanedUp)
        {
            return;
        }
        e.Cancel = true;
        if (_cleanupStarted)
        {
            return;
        }
        _cleanupStarted = true;
        Hide();
        try
        {
            await CleanupAsync();
        }
        catch
        {
        }
        _cleanedUp = true;
        Close();
    }

    /// <summary>
    /// Input is released first so the student regains control at once. Decoders are disposed before
    /// the renderer, and the renderer's disposal under _renderLock runs on the thread pool so the
    /// UI thread does not wait on that lock. The surface is released last.
    /// </summary>
    private async Task CleanupAsync()
    {
        _focusTimer.Stop();
        _input.Dispose();
        ShowCursor();
        // Dispose asynchronously so the UI thread does not block on a
        // stuck decoder.
        await _decoder.DisposeAsync();
        // Also wait for decoders still being retired by a stream restart.
        try
        {
            await Task.WhenAll(_retiringDecoders.ToArray());
        }
        catch
        {
        }
        await Task.Run(() =>
        {
            lock (_renderLock)
            {
                _renderer?.Dispose();
                _renderer = null;
            }
        });
        lock (_surfaceLock)
        {
            ReleaseSurfaceLocked();
        }
    }

    /// <summary>
    /// Selects the original bitmap back before deleting the DC, so the DIB is no longer selected
    /// when it is deleted; zeroed handles make repeated calls harmless.
    /// </summary>
    private void ReleaseSurfaceLocked()
    {
        if (_memoryDc != IntPtr.Zero)
        {
            SelectObject(_memoryDc, _oldBitmap);
            DeleteDC(_memoryDc);
            _memoryDc = IntPtr.Zero;
        }
        if (_dib != IntPtr.Zero)
        {
            DeleteObject(_dib);
            _dib = IntPtr.Zero;
        }
        _dibBits = IntPtr.Zero;
    }

    /// <summary>
    /// WS_CLIPCHILDREN keeps the form's own drawing off the window toolbar; WS_EX_TOOLWINDOW
    /// keeps the window out of the taskbar and Alt+Tab.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // Set WS_CLIPCHILDREN.
            parameters.Style |= 0x02000000;
            // WS_EX_TOOLWINDOW.
            parameters.ExStyle |= 0x00000080;
            return parameters;
        }
    }

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr hdc, ref Rect rect, IntPtr brush);

    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern IntPtr GetStockObject(int index);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(IntPtr dest, int x, int y, int w, int h, IntPtr src, int sx, int sy, int sw, int sh, uint rop);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr hdc, int mode);

    /// <summary>
    /// Raster operation that copies source pixels unchanged.
    /// </summary>
    private const uint SRCCOPY = 0x00CC0020;
    private const int HALFTONE = 4;

    /// <summary>
    /// Field order and sizes follow the Win32 BITMAPINFOHEADER, 40 bytes in all; CreateSurface
    /// fills only the leading fields.
    /// </summary>
    private struct BitmapInfo
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// Follows the Win32 RECT layout, with right and bottom as edges, which FillRect excludes.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect(int l, int t, int r, int b)
        {
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
        }
    }
}
