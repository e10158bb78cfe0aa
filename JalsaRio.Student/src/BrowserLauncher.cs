/*
 * Opens an http link in Chrome or Edge when either can be found on Windows, and otherwise hands
 * the URL to the shell's default handler. Open returns the label of the browser it used, so
 * callers can show it. The lookup checks the App Paths registration under HKCU, then HKLM, then a
 * fixed list of install folders, and tries Chrome completely before Edge.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace JalsaRio.Student;

public static class BrowserLauncher
{
    public static string Open(string validHttpUrl)
    {
        if (OperatingSystem.IsWindows())
        {
            var chromium = FindChromiumOnWindows();
            if (chromium is { } browser)
            {
                // UseShellExecute false starts the executable directly, and ArgumentList passes
                // the URL as one quoted argument. Exceptions from Process.Start are not caught
                // here.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(browser.ExePath)
                    {
                        UseShellExecute = false,
                        ArgumentList = { validHttpUrl }
                    });
                return browser.Label;
            }
        }

        // Reached off Windows or when neither browser is found; this path also lets Process.Start
        // exceptions through.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(validHttpUrl) { UseShellExecute = true });
        return "默认浏览器";
    }

    [SupportedOSPlatform("windows")]
    private static (string Label, string ExePath)? FindChromiumOnWindows()
    {
        // The order of the entries sets the preference: Chrome first, then Edge, each with its own
        // folders to fall back on.
        ReadOnlySpan<(string ExeName, string Label, string[] FallbackPaths)> candidates =
        [
            ("chrome.exe", "Chrome",
                [
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                ]),
            ("msedge.exe", "Edge",
                [
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe"),
                ]),
        ];

        foreach (var candidate in candidates)
        {
            // The per-user registration wins over the machine one. A registered path is used only
            // if the file exists; otherwise the fallback folders are tried in order.
            var path = ReadAppPath(Registry.CurrentUser, candidate.ExeName) ?? ReadAppPath(Registry.LocalMachine, candidate.ExeName);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return (candidate.Label, path);
            }

            var fallback = candidate.FallbackPaths.FirstOrDefault(File.Exists);
            if (fallback is not null)
            {
                return (candidate.Label, fallback);
            }
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadAppPath(RegistryKey root, string exeName)
    {
        try
        {
            using var key = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{exeName}");
            // A null name reads the key's default value, which is where App Paths keeps the
            // executable path.
            return key?.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }
}
