/*
 * Draws decoded NV12 frames into a window through Direct3D 11. The constructor builds the device,
 * swap chain, shaders, an immutable three-vertex buffer, sampler, rasterizer state, the Y and UV
 * source textures and a render target view on back buffer 0. Callers Upload a frame and then
 * Render it into a destination rectangle and present it. Resize follows changes in window size,
 * SetSourceSize follows changes in stream size, and FrameBytes gives the byte count Upload needs
 * for the current source. Render rebinds the whole pipeline on every call because Resize clears
 * context state, and once DeviceLost is set every later Render fails.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace JalsaRio.Student;

/// <summary>
/// D3D11 NV12 视频帧渲染器：把 NV12 帧上传到两张纹理
/// （Texture2D<R8_UNORM> Y、Texture2D<R8G8_UNORM> UV），然后在交换链上用一个
/// 全屏三角形和线性采样器绘制，在像素着色器中完成 YUV→RGB 转换。
/// 着色器字节码来自 ShaderBytecode。
/// </summary>
internal sealed unsafe class D3D11VideoRenderer : IDisposable
{
    /// <summary>
    /// Occluded means Present succeeded but the window is hidden; Failed covers disposal, a lost
    /// device, a missing render target or any Present error.
    /// </summary>
    public enum RenderOutcome { Presented, Occluded, Failed }

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGISwapChain _swapChain;
    private readonly ID3D11Buffer _vertexBuffer;
    private readonly ID3D11InputLayout _inputLayout;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _ps;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11RasterizerState _rasterizerState;
    private bool _disposed;

    /// <summary>
    /// Any exception from construction is swallowed and reported as false with renderer null; the
    /// cause of the failure is not passed on.
    /// </summary>
    public static bool TryCreate(
        IntPtr hwnd,
        int width,
        int height,
        int videoWidth,
        int videoHeight,
        out D3D11VideoRenderer? renderer)
    {
        renderer = null;
        try
        {
            renderer = new D3D11VideoRenderer(hwnd, width, height, videoWidth, videoHeight);
            return true;
        }
        catch
        {
            renderer?.Dispose();
            renderer = null;
            return false;
        }
    }

    // 源视频尺寸可在运行期改变（被投屏端原始流发生变化）：
    // 内存拷贝上限与纹理大小必须随之更新，源帧永远不能超过其纹理尺寸
    private int _srcWidth;
    private int _srcHeight;

    private D3D11VideoRenderer(
        IntPtr hwnd,
        int width,
        int height,
        int videoWidth,
        int videoHeight)
    {
        // Clearing the low bit rounds an odd size down to even so the half-size UV plane divides
        // exactly, with 2 as the floor: 1281 becomes 1280, and 1 becomes 0 and then 2.
        // SetSourceSize uses the same rule.
        _srcWidth = Math.Max(2, videoWidth & ~1);
        _srcHeight = Math.Max(2, videoHeight & ~1);
        _viewWidth = Math.Max(1, width);
        _viewHeight = Math.Max(1, height);

        // The back buffers are 8-bit BGRA, the same format Resize passes to ResizeBuffers.
        var swapChainDescription = new SwapChainDescription
        {
            BufferDescription = new ModeDescription((uint)_viewWidth, (uint)_viewHeight, new Rational(60, 1), Format.B8G8R8A8_UNorm),
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            OutputWindow = hwnd,
            Windowed = true,
            SwapEffect = SwapEffect.Discard,
            Flags = SwapChainFlags.None
        };

        var result = D3D11.D3D11CreateDeviceAndSwapChain(
            adapter: null,
            driverType: DriverType.Hardware,
            flags: DeviceCreationFlags.None,
            featureLevels: new[] { FeatureLevel.Level_11_0 },
            swapChainDesc: swapChainDescription,
            swapChain: out var swapChain,
            device: out var device,
            featureLevel: out _,
            immediateContext: out var context);
        if (result.Failure)
        {
            throw new InvalidOperationException($"D3D11 初始化失败：{result.Code}");
        }
        if (swapChain == null || device == null || context == null)
        {
            throw new InvalidOperationException("D3D11 初始化返回空设备。");
        }

        _swapChain = swapChain;
        _device = device;
        _context = context;
        try
        {
            // 屏蔽 DXGI 自带的 Alt+Enter 全屏切换
            using var factory = _swapChain.GetParent<IDXGIFactory>();
            factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
        }
        catch
        {
        }

        var vertexBytecode = ShaderBytecode.VertexShader;
        var pixelBytecode = ShaderBytecode.PixelShader;
        _vs = _device.CreateVertexShader(vertexBytecode);
        _ps = _device.CreatePixelShader(pixelBytecode);

        // The offsets follow Vertex: two floats of position at byte 0 and two floats of texture
        // coordinate at byte 8, 16 bytes per vertex.
        var inputElements = new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0)
        };
        _inputLayout = _device.CreateInputLayout(inputElements, vertexBytecode);

        // One oversized triangle covers the whole viewport. Interpolation gives u = (x+1)/2 and v
        // = (1-y)/2, so the clip-space corner (-1,1) samples (0,0) and (1,-1) samples (1,1), which
        // turns clip-space y into texture rows running top to bottom.
        var vertices = new[]
        {
            new Vertex(-1f, -1f, 0f, 1f),
            new Vertex(-1f, 3f, 0f, -1f),
            new Vertex(3f, -1f, 2f, 1f)
        };
        var vertexBytes = MemoryMarshal.AsBytes(vertices.AsSpan()).ToArray();
        var vertexBufferDescription = new BufferDescription(
            (uint)vertexBytes.Length,
            BindFlags.VertexBuffer,
            ResourceUsage.Immutable,
            CpuAccessFlags.None,
            ResourceOptionFlags.None,
            0);
        _vertexBuffer = _device.CreateBuffer<byte>(vertexBytes, vertexBufferDescription);

        // Linear filtering with clamp addressing scales the frame to any viewport size without
        // sampling past its edges.
        var samplerDescription = new SamplerDescription(
            Filter.MinMagLinearMipPoint,
            TextureAddressMode.Clamp,
            TextureAddressMode.Clamp,
            TextureAddressMode.Clamp,
            0f,
            1,
            ComparisonFunction.Never,
            new Color4(0f, 0f, 0f, 0f),
            0f,
            float.MaxValue);
        _sampler = _device.CreateSamplerState(samplerDescription);
        _rasterizerState = _device.CreateRasterizerState(new RasterizerDescription(CullMode.Back, Vortice.Direct3D11.FillMode.Solid));

        CreateSourceTextures();

        CreateRenderTarget();
        Resize(_viewWidth, _viewHeight);
    }

    // ---------------------------------------------------------------
    // NV12 源纹理：Y(R8)=W×H，UV(R8G8)=(W/2)×(H/2)，动态可写
    // ---------------------------------------------------------------

    private ID3D11Texture2D? _textureY;
    private ID3D11Texture2D? _textureUV;
    private ID3D11ShaderResourceView? _srvY;
    private ID3D11ShaderResourceView? _srvUV;

    private void CreateSourceTextures()
    {
        // Locals hold each resource until all four exist, so the fields are replaced only when
        // everything succeeds.
        ID3D11Texture2D? y = null;
        ID3D11Texture2D? uv = null;
        ID3D11ShaderResourceView? srvY = null;
        try
        {
            y = _device.CreateTexture2D(new Texture2DDescription(
                format: Format.R8_UNorm,
                width: (uint)_srcWidth,
                height: (uint)_srcHeight,
                mipLevels: 1,
                arraySize: 1,
                bindFlags: BindFlags.ShaderResource,
                usage: ResourceUsage.Dynamic,
                cpuAccessFlags: CpuAccessFlags.Write));
            // For a 1920x1080 source the UV texture is 960x540 texels of two bytes each, 1920
            // bytes per row: the same byte width as a Y row, which Upload relies on.
            uv = _device.CreateTexture2D(new Texture2DDescription(
                format: Format.R8G8_UNorm,
                width: (uint)(_srcWidth / 2),
                height: (uint)(_srcHeight / 2),
                mipLevels: 1,
                arraySize: 1,
                bindFlags: BindFlags.ShaderResource,
                usage: ResourceUsage.Dynamic,
                cpuAccessFlags: CpuAccessFlags.Write));

            srvY = _device.CreateShaderResourceView(y);
            var srvUV = _device.CreateShaderResourceView(uv);
            _textureY = y;
            _textureUV = uv;
            _srvY = srvY;
            _srvUV = srvUV;
        }
        catch
        {
            // 创建中途失败：逐个释放已创建的资源，防止泄漏
            srvY?.Dispose();
            uv?.Dispose();
            y?.Dispose();
            throw;
        }
    }

    private void ReleaseSourceTextures()
    {
        // Views are released before their textures; this runs only from Dispose.
        _srvUV!.Dispose();
        _srvY!.Dispose();
        _textureUV!.Dispose();
        _textureY!.Dispose();
    }

    /// <summary>当前源视频的 NV12 一帧字节数（供解码路径分配缓冲）。</summary>
    public int FrameBytes => _srcWidth * _srcHeight * 3 / 2;

    /// <summary>
    /// 设备丢失（TDR、驱动重启或显卡被拔）时永久置位：此后 Render 直接返回失败，
    /// 由上层重建渲染器。
    /// </summary>
    public bool DeviceLost { get; private set; }

    /// <summary>
    /// 被投屏端动态重设分辨率/方向：把源纹理调整到新的视频尺寸。
    /// 创建失败时恢复原纹理与尺寸并重新抛出异常。
    /// </summary>
    public void SetSourceSize(int videoWidth, int videoHeight)
    {
        if (_disposed)
        {
            return;
        }

        // This is the constructor's even rounding, so a size that rounds to the current one (1921
        // against 1920) keeps the existing textures.
        var newWidth = Math.Max(2, videoWidth & ~1);
        var newHeight = Math.Max(2, videoHeight & ~1);
        if (newWidth == _srcWidth && newHeight == _srcHeight)
        {
            return;
        }

        var oldY = _textureY;
        var oldUV = _textureUV;
        var oldSrvY = _srvY;
        var oldSrvUV = _srvUV;
        var oldWidth = _srcWidth;
        var oldHeight = _srcHeight;
        // The fields are updated first because CreateSourceTextures reads them to size the new
        // textures.
        _srcWidth = newWidth;
        _srcHeight = newHeight;
        try
        {
            // After this succeeds, Upload rejects any frame shorter than the new FrameBytes.
            CreateSourceTextures();
        }
        catch
        {
            _textureY = oldY;
            _textureUV = oldUV;
            _srvY = oldSrvY;
            _srvUV = oldSrvUV;
            _srcWidth = oldWidth;
            _srcHeight = oldHeight;
            throw;
        }

        // 新纹理与 SRV 全部创建成功后再释放旧的
        oldSrvUV!.Dispose();
        oldSrvY!.Dispose();
        oldUV!.Dispose();
        oldY!.Dispose();
    }

    private ID3D11RenderTargetView? _rtv;
    private int _viewWidth;
    private int _viewHeight;

    private void CreateRenderTarget()
    {
        using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _rtv = _device.CreateRenderTargetView(backBuffer);
    }

    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        // 尺寸未变且渲染目标已存在时无需重建
        if (width == _viewWidth && height == _viewHeight && _rtv != null)
        {
            return;
        }

        // DXGI needs every reference to the back buffers released before ResizeBuffers. ClearState
        // unbinds the view from the output merger and Flush lets the deferred release finish, and
        // then the view itself is disposed.
        _context.ClearState();
        _context.Flush();

        _rtv?.Dispose();
        _rtv = null;
        // ResizeBuffers 失败时保留原有尺寸记录
        var resized = _swapChain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
        if (resized.Success)
        {
            _viewWidth = width;
            _viewHeight = height;
        }

        // The view is rebuilt whether or not the resize worked, so Render still has a target, at
        // the old size if the resize failed.
        CreateRenderTarget();
    }

    /// <summary>
    /// 上传一帧 NV12（Y 平面 W*H + UV 交错平面 W*H/2，共 W*H*3/2），以 WriteDiscard 方式写入。
    /// 按源行距拷贝：源行距 = _srcWidth，GPU 行距可能含对齐填充。
    /// </summary>
    public void Upload(byte[] nv12)
    {
        if (_disposed)
        {
            return;
        }
        // For 1280x720 this is 921600 Y bytes plus 460800 UV bytes, 1382400 in all. Longer arrays
        // are accepted and their tail is ignored.
        var expected = _srcWidth * _srcHeight * 3 / 2;
        if (nv12.Length < expected)
        {
            throw new ArgumentException($"NV12 帧数据不足：{nv12.Length} < {expected}（源 {_srcWidth}x{_srcHeight}）");
        }

        var yPixels = _srcWidth * _srcHeight;

        // WriteDiscard hands back fresh memory without the old contents, so every row has to be
        // written.
        var mappedY = _context.Map(_textureY!, 0, MapMode.WriteDiscard);
        // When the driver's row pitch equals the width, the plane goes over in one contiguous
        // copy. Otherwise each row is copied to its own pitch-aligned start, for example 720
        // copies of 1280 bytes placed 1536 bytes apart.
        if (mappedY.RowPitch == _srcWidth)
        {
            Marshal.Copy(nv12, 0, mappedY.DataPointer, yPixels);
        }
        else
        {
            // The length check above makes this equal to _srcHeight.
            var rows = Math.Min(_srcHeight, nv12.Length / _srcWidth);
            for (var row = 0; row < rows; row++)
            {
                Marshal.Copy(nv12, row * _srcWidth, mappedY.DataPointer + (nint)(row * mappedY.RowPitch), _srcWidth);
            }
        }
        _context.Unmap(_textureY!, 0);

        var mappedUv = _context.Map(_textureUV!, 0, MapMode.WriteDiscard);
        // The UV bytes start right after the Y plane. Each UV row holds width/2 pairs of two
        // bytes, so it is also _srcWidth bytes long and the same pitch test applies.
        var uvSource = expected - yPixels;
        if (mappedUv.RowPitch == _srcWidth)
        {
            Marshal.Copy(nv12, yPixels, mappedUv.DataPointer, uvSource);
        }
        else
        {
            var rows = Math.Min(_srcHeight / 2, uvSource / _srcWidth);
            for (var row = 0; row < rows; row++)
            {
                Marshal.Copy(nv12, yPixels + row * _srcWidth, mappedUv.DataPointer + (nint)(row * mappedUv.RowPitch), _srcWidth);
            }
        }
        _context.Unmap(_textureUV!, 0);
    }

    /// <summary>
    /// 把当前帧画到呈现缓冲的目标矩形里，然后 Present（不等待垂直同步）。
    /// </summary>
    public RenderOutcome Render(int dx, int dy, int dw, int dh)
    {
        if (_disposed || DeviceLost || _rtv == null)
        {
            return RenderOutcome.Failed;
        }

        var context = _context;
        // Every stage is set again on each call because Resize clears all context state.
        context.OMSetRenderTargets(_rtv);
        // 黑色清屏，目标矩形以外的区域作为边框
        context.ClearRenderTargetView(_rtv, new Color4(0f, 0f, 0f, 1f));
        // A rectangle with no positive area is still cleared and presented, which leaves a black
        // frame.
        if (dw > 0 && dh > 0)
        {
            // The viewport maps the triangle onto the destination rectangle in back-buffer pixels,
            // so the frame takes whatever aspect ratio that rectangle has.
            context.RSSetViewports(new[]
            {
                new Viewport(dx, dy, dw, dh, 0f, 1f)
            });
            context.RSSetState(_rasterizerState);
            context.IASetInputLayout(_inputLayout);
            context.IASetVertexBuffers(0, new[] { _vertexBuffer }, new[] { (uint)sizeof(Vertex) }, new[] { 0u });
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

            context.VSSetShader(_vs);
            context.PSSetShader(_ps);
            context.PSSetShaderResources(0, new[] { _srvY!, _srvUV! });
            context.PSSetSamplers(0, new[] { _sampler });

            context.Draw(3, 0);
        }
        var present = _swapChain.Present(syncInterval: 0);
        if (present.Failure)
        {
            // 设备被移除或重置（DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET）：
            // 永久记下，交由上层重建设备
            if (_device.DeviceRemovedReason.Failure
                || present.Code == unchecked((int)0x887a0005)
                || present.Code == unchecked((int)0x887a0007))
            {
                DeviceLost = true;
            }
            return RenderOutcome.Failed;
        }

        // DXGI_STATUS_OCCLUDED：窗口被遮挡
        return present.Code == 0x087A0001 ? RenderOutcome.Occluded : RenderOutcome.Presented;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set first so that afterwards Upload and SetSourceSize do nothing, Render returns
        // Failed, and a second Dispose returns early.
        _disposed = true;
        // Views and textures are released before the swap chain, context and device that created
        // them.
        _rtv?.Dispose();
        ReleaseSourceTextures();
        _sampler!.Dispose();
        _rasterizerState!.Dispose();
        _ps!.Dispose();
        _vs!.Dispose();
        _inputLayout!.Dispose();
        _vertexBuffer!.Dispose();
        _swapChain!.Dispose();
        _context!.Dispose();
        _device!.Dispose();
    }

    /// <summary>
    /// The field order and sizes fix the 16-byte layout that the input-layout offsets and the
    /// vertex stride depend on.
    /// </summary>
    private readonly struct Vertex
    {
        public readonly float X;
        public readonly float Y;
        public readonly float U;
        public readonly float V;

        public Vertex(float x, float y, float u, float v)
        {
            X = x;
            Y = y;
            U = u;
            V = v;
        }
    }
}
