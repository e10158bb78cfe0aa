/*
 * Fetches and checks signed release manifests, and downloads update packages that must match an
 * expected SHA-256. CheckAsync allows only https, or plain http on a loopback host, and caps the
 * manifest at 64 KiB before handing the text to VerifyAndCompare. VerifyAndCompare parses the
 * JSON, requires a parsable latest version and a valid release signature, and requires the
 * platform download link to be https. It then compares versions through TryParseVersion, which
 * reduces every version to three parts. The result keeps the parsed manifest and the raw JSON
 * together, so the delta code can verify the same text again.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace JalsaRio.Shared;

/// <summary>
/// Outcome of one manifest check; the string fields are trimmed, and DownloadUrl is empty when the
/// manifest gives no link for the platform.
/// </summary>
public sealed record UpdateCheckResult(
    bool HasUpdate,
    string CurrentVersion,
    string LatestVersion,
    string PublishedAt,
    string DownloadUrl,
    string Notes,
    UpdateManifest Manifest,
    string RawManifestJson);

public static class UpdateChecker
{
    /// <summary>
    /// One client is shared by every request in this class; its 30 second timeout applies to each
    /// call on top of any per-call token.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    // Base-runtime generation that a manifest must name for an in-place delta update.
    public const string CurrentBaseGeneration = "net8-ffmpeg-media-d3d11-v4";

    public static readonly Version MinDeltaBaseVersion = new(2, 8, 5);

    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) LanririoJalsaRio/2.2");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json, application/octet-stream, */*");
        return http;
    }

    /// <summary>
    /// Throws InvalidDataException for empty JSON, a bad version or a non-https link, and
    /// UnauthorizedAccessException for a failed signature, so callers only get a result from a
    /// manifest that passed every check.
    /// </summary>
    public static UpdateCheckResult VerifyAndCompare(string manifestJson,
                                                     string releasePublicKey,
                                                     string currentVersion,
                                                     string platform)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(
            manifestJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("更新清单内容为空。");

        if (string.IsNullOrWhiteSpace(manifest.LatestVersion) || !TryParseVersion(manifest.LatestVersion, out var latest))
            throw new InvalidDataException("更新清单中的版本号无效。");
        // The version is checked before the signature, so a manifest with an unparsable version
        // fails as invalid data even when its signature would also fail.
        if (!TeacherKey.Verify(releasePublicKey, manifest.SignedPayload(), manifest.Signature))
            throw new UnauthorizedAccessException("更新清单签名校验失败，已拒绝使用该清单。");
        // The second signature is checked only when present; a manifest without it still passes
        // here, and the delta path in DeltaUpdateHelper rejects such manifests separately.
        if (!string.IsNullOrEmpty(manifest.SignatureV2) &&
            !TeacherKey.Verify(releasePublicKey, manifest.SignedPayloadV2(), manifest.SignatureV2))
            throw new UnauthorizedAccessException("更新清单 V2 增量签名校验失败，已拒绝使用该清单。");

        // Any platform value other than "macos" (case-insensitive) selects the Windows link.
        var downloadUrl = platform.Equals("macos", StringComparison.OrdinalIgnoreCase)
            ? manifest.MacUrl
            : manifest.WindowsUrl;
        // A blank link is accepted and leads to an empty DownloadUrl, so the https rule only
        // applies when a link is given.
        if (!string.IsNullOrWhiteSpace(downloadUrl))
        {
            if (!Uri.TryCreate(downloadUrl.Trim(), UriKind.Absolute, out var downloadUri) ||
                !downloadUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新清单中的下载地址必须是 https 链接。");
        }

        // The return value is ignored, so an unparsable current version becomes 0.0.0 and any
        // valid latest version counts as newer. For example, "abc" against "2.8.5" gives HasUpdate
        // true.
        TryParseVersion(currentVersion, out var current);
        return new UpdateCheckResult(
            latest > current,
            currentVersion,
            manifest.LatestVersion.Trim(),
            manifest.PublishedAt.Trim(),
            (downloadUrl ?? string.Empty).Trim(),
            manifest.Notes.Trim(),
            manifest,
            manifestJson);
    }

    public static async Task<UpdateCheckResult> CheckAsync(string manifestUrl,
                                                            string releasePublicKey,
                                                            string currentVersion,
                                                            string platform,
                                                            CancellationToken token = default)
    {
        if (!Uri.TryCreate(manifestUrl?.Trim(), UriKind.Absolute, out var manifestUri))
            throw new InvalidDataException("更新清单地址格式无效。");
        // Plain http is accepted only for a loopback host such as localhost; any other host must
        // use https.
        var localDevelopmentHttp = manifestUri.IsLoopback &&
                                   manifestUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
        if (!manifestUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !localDevelopmentHttp)
            throw new InvalidDataException("更新清单地址必须使用 https。");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source limits headers plus body to 10 seconds while still honouring the
        // caller's token.
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        using var response = await Http.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        // The size limit is checked after the whole body has been read into memory.
        if (bytes.Length > 65_536)
            throw new InvalidDataException("更新清单体积超出限制。");
        return VerifyAndCompare(Encoding.UTF8.GetString(bytes), releasePublicKey, currentVersion, platform);
    }

    public static async Task<byte[]> DownloadVerifiedAsync(string url,
                                                           string expectedSha256,
                                                           CancellationToken token = default)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
            throw new InvalidDataException("更新包下载地址无效。");
        var localDevelopmentHttp = uri.IsLoopback &&
                                   uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !localDevelopmentHttp)
            throw new InvalidDataException("更新包必须通过 https 下载。");

        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        // A 50 MiB limit is checked after the download, before hashing.
        const long MaxPackageSize = 50L * 1024 * 1024;
        if (bytes.Length > MaxPackageSize) throw new InvalidDataException("更新包体积超出限制。");
        // The hex digest is compared case-insensitively against the trimmed expected value, so
        // "ABC…" and " abc… " both match the same digest.
        if (!FileTransferValidator.Sha256Hex(bytes).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包 SHA-256 校验不一致，已拒绝安装。");
        return bytes;
    }

    public static bool TryParseVersion(string text, out Version version)
    {
        var normalized = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        // Strip prerelease suffix (e.g. "2.8.2-beta1") before version parsing
        var dashIdx = normalized.IndexOf('-');
        if (dashIdx >= 0) normalized = normalized[..dashIdx];
        if (Version.TryParse(normalized, out var parsed) && parsed is not null)
        {
            version = new Version(Math.Max(0, parsed.Major), Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
            return true;
        }
        // On failure the out value is 0.0.0 rather than null, so callers can compare it without
        // checking the return value.
        version = new Version(0, 0, 0);
        return false;
    }
}
