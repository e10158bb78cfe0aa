/*
 * Decodes the teacher's H.264-in-MPEG-TS stream with an ffmpeg child process. Chunks written to
 * ffmpeg's stdin come back on its stdout as raw frames of a fixed size in NV12 (for the Direct3D
 * renderer) or BGRA (for the GDI path), scaled to the output size given at construction; each
 * whole frame raises FrameDecoded on the reader thread.
 */
using System.Diagnostics;
using JalsaRio.Shared;

namespace JalsaRio.Student;

public sealed class H264Decoder : IAsyncDisposable
{
    public enum OutputFormat { Nv12, Bgra }

    private readonly Process _process;
    private readonly int _frameBytes;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Task? _readTask;
    private int _disposed;

    public int OutputWidth { get; }
    public int OutputHeight { get; }
    public OutputFormat PixelFormat { get; }
    public event Action<byte[]>? FrameDecoded;

    public H264Decoder(VideoStartInfo info, int width, int height, bool hardwareDecode, OutputFormat format)
    {
        OutputWidth = Math.Max(2, width & ~1);
        OutputHeight = Math.Max(2, height & ~1);
        PixelFormat = format;
        _frameBytes = format == OutputFormat.Nv12 ? OutputWidth * OutputHeight * 3 / 2 : OutputWidth * OutputHeight * 4;
        var start = new ProcessStartInfo(FFmpegLocator.Find())
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            CreateNoWindow = true,
        };
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-fflags", "nobuffer", "-flags", "low_delay",
            "-probesize", "32768", "-analyzeduration", "0" };
        if (hardwareDecode) args.AddRange(new[] { "-hwaccel", "auto" });
        args.AddRange(new[] { "-f", "mpegts", "-i", "pipe:0", "-an",
            "-vf", $"scale={OutputWidth}:{OutputHeight}", "-pix_fmt", format == OutputFormat.Nv12 ? "nv12" : "bgra",
            "-f", "rawvideo", "pipe:1" });
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = new Process { StartInfo = start };
    }

    /// <summary>
    /// The size to decode a srcW×srcH stream to inside a screenW×screenH screen, keeping the aspect
    /// ratio and both sides even. Without upscale a stream smaller than the screen keeps its size.
    /// </summary>
    public static (int W, int H) FitInside(int srcW, int srcH, int screenW, int screenH, bool upscale)
    {
        srcW = Math.Max(2, srcW); srcH = Math.Max(2, srcH);
        screenW = Math.Max(2, screenW); screenH = Math.Max(2, screenH);
        var scale = Math.Min((double)screenW / srcW, (double)screenH / srcH);
        if (!upscale) scale = Math.Min(1.0, scale);
        var w = (int)Math.Round(srcW * scale) & ~1;
        var h = (int)Math.Round(srcH * scale) & ~1;
        return (Math.Max(2, w), Math.Max(2, h));
    }

    public void Start()
    {
        _process.Start();
        _readTask = Task.Run(ReadFramesAsync);
    }

    private async Task ReadFramesAsync()
    {
        var output = _process.StandardOutput.BaseStream;
        while (true)
        {
            var frame = new byte[_frameBytes];
            var read = 0;
            while (read < frame.Length)
            {
                int n;
                try { n = await output.ReadAsync(frame, read, frame.Length - read).ConfigureAwait(false); }
                catch (Exception) { return; }
                if (n == 0) return;
                read += n;
            }
            FrameDecoded?.Invoke(frame);
        }
    }

    /// <summary>Chunks after ffmpeg has ended or the decoder is disposed are dropped.</summary>
    public async Task WriteChunkAsync(byte[] chunk, CancellationToken token)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        await _writeLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_process.HasExited) return;
            var input = _process.StandardInput.BaseStream;
            await input.WriteAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
            await input.FlushAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        finally { _writeLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try { _process.StandardInput.Close(); } catch (Exception) { }
        try { if (!_process.HasExited) _process.Kill(); } catch (Exception) { }
        _writeLock.Release();
        if (_readTask is not null) await _readTask.ConfigureAwait(false);
        _process.Dispose();
    }
}
