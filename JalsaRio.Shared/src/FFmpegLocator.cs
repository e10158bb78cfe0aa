/*
 * Finds the ffmpeg executable. A path in JALSARIO_FFMPEG is used if that file exists; otherwise
 * the app's base folder is searched, then its ffmpeg subfolder, and it throws if neither has it.
 */
namespace JalsaRio.Shared;

public static class FFmpegLocator
{
    public static string Find()
    {
        var configured = Environment.GetEnvironmentVariable("JALSARIO_FFMPEG");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return Path.GetFullPath(configured);

        var executable = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var root = AppContext.BaseDirectory;
        return new[] { Path.Combine(root, executable), Path.Combine(root, "ffmpeg", executable) }
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("找不到 ffmpeg.exe，请重新安装课堂同屏。");
    }
}
