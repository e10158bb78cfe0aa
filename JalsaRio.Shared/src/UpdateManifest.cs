/*
 * A signed release manifest. The release key signs SignedPayload (the full-installer fields) as
 * Signature, and SignedPayloadV2 (those fields plus the delta fields) as SignatureV2.
 */
namespace JalsaRio.Shared;

public sealed class UpdateManifest
{
    public string LatestVersion { get; set; } = string.Empty;
    public string PublishedAt { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string WindowsUrl { get; set; } = string.Empty;
    public string MacUrl { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string SignatureV2 { get; set; } = string.Empty;
    public string WinStudentDeltaUrl { get; set; } = string.Empty;
    public string WinStudentDeltaSha256 { get; set; } = string.Empty;
    /// <summary>
    /// The size is written with the invariant culture, so the signed text is the same under any
    /// machine locale.
    /// </summary>
    public long WinStudentDeltaSize { get; set; }
    public string WinTeacherDeltaSha256 { get; set; } = string.Empty;
    public string BaseGeneration { get; set; } = string.Empty;

    /// <summary>
    /// The leading tag keeps v1 text distinct from v2 text, and empty fields still keep their "\n"
    /// separators, so each field stays at a fixed position: "JalsaRio-release-v1\n1.2.0\n\n…".
    /// </summary>
    public string SignedPayload() =>
        string.Join("\n", "JalsaRio-release-v1", LatestVersion, PublishedAt, Notes, WindowsUrl, MacUrl);

    /// <summary>
    /// The delta fields and BaseGeneration appear only in this text, so only SignatureV2 covers
    /// them.
    /// </summary>
    public string SignedPayloadV2() =>
        string.Join("\n", "JalsaRio-release-v2", LatestVersion, PublishedAt, Notes, WindowsUrl, MacUrl,
            WinStudentDeltaUrl, WinStudentDeltaSha256, WinStudentDeltaSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            WinTeacherDeltaSha256, BaseGeneration);
}
