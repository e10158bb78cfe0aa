/*
 * Machine settings read from config.json in the local application data folder of a role
 * ("Student" or "Teacher"). A missing or unreadable file gives the defaults.
 */
using System.Text.Json;

namespace JalsaRio.Shared;

/// <summary>
/// Plain settable properties let System.Text.Json fill this from the file, and any property the
/// file leaves out keeps its initializer here, so a file with only TcpPort still gets DiscoveryPort
/// 47901 and AutoStart true.
/// </summary>
public sealed class AppConfig
{
    public string TeacherIp { get; set; } = string.Empty;
    public int TcpPort { get; set; } = 47900;
    public int DiscoveryPort { get; set; } = 47901;
    public string SharedKey { get; set; } = string.Empty;
    public string[] TeacherPublicKeys { get; set; } = Array.Empty<string>();
    public bool AllowPairing { get; set; } = true;
    public bool AllowPowerCommands { get; set; }
    public string[] AllowedUrlDomains { get; set; } = Array.Empty<string>();
    public string ReleasePublicKey { get; set; } = ClassroomReleaseKey.DefaultPublicKey;
    public string UpdateManifestUrl { get; set; } = string.Empty;
    public bool PreventSleep { get; set; }
    public int DisconnectUnlockSeconds { get; set; } = 30;
    public string UnlockPassword { get; set; } = string.Empty;
    public bool HardwareDecode { get; set; } = true;
    public bool ForceGdi { get; set; }
    public bool AutoStart { get; set; } = true;
    public bool LockAutoStart { get; set; }

    /// <summary>
    /// The role is joined in as given, so "Student" gives
    /// LocalApplicationData\JalsaRio\Student\config.json.
    /// </summary>
    public static string GetConfigPath(string role) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaRio", role, "config.json");

    /// <summary>A fresh install writes the defaults, so there is a file to edit.</summary>
    public static AppConfig Load(string role)
    {
        var path = GetConfigPath(role);
        try
        {
            // Save creates the folder first; if that write fails with an IO or access error, the
            // catch below returns the defaults instead.
            if (!File.Exists(path)) new AppConfig().Save(path);
            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
            // Deserialize gives null for a file whose whole content is the JSON literal null,
            // which falls through to the defaults.
            if (config is not null)
            {
                // An explicit null in the file overwrites the initializer, so only these two
                // arrays are put back to empty here.
                config.TeacherPublicKeys ??= Array.Empty<string>();
                config.AllowedUrlDomains ??= Array.Empty<string>();
                return config;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new AppConfig();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Names are written in their C# casing, which the case-insensitive read in Load accepts,
        // and an existing file is overwritten.
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
