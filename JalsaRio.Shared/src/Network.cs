/*
 * TLS client settings, LAN address rules, and the checks applied to pushed links and files.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace JalsaRio.Shared;

public static class TransportTls
{
    /// <summary>
    /// The teacher's certificate is self-signed, so it is accepted here and its SHA-256 is handed
    /// to the caller, which binds the signed handshake to it.
    /// </summary>
    public static SslClientAuthenticationOptions CreateClientOptions(Action<string> onCertSha256) => new()
    {
        TargetHost = "JalsaRio",
        EnabledSslProtocols = SslProtocols.Tls12,
        RemoteCertificateValidationCallback = (_, certificate, _, _) =>
        {
            if (certificate is null) return false;
            onCertSha256(FileTransferValidator.Sha256Hex(certificate.GetRawCertData()));
            return true;
        }
    };
}

public static class NetworkTools
{
    /// <summary>Private IPv4 ranges, IPv4 link-local, and IPv6 link-local or unique-local.</summary>
    public static bool IsLanPeer(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>True when the teacher runs on this computer.</summary>
    public static bool IsLocalPeer(IPAddress remote, IPAddress? local)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (local is not null && local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
        return IPAddress.IsLoopback(remote) || remote.Equals(local);
    }

    public static string[] GetMacAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .Select(b => string.Join("-", b.Select(x => x.ToString("X2"))))
                .Distinct().ToArray();
        }
        catch (NetworkInformationException) { return Array.Empty<string>(); }
    }
}

public static class UrlValidator
{
    /// <summary>
    /// Accepts an absolute http or https link without user info. A non-empty domain list limits
    /// the host to those domains and their subdomains.
    /// </summary>
    public static bool TryValidate(string? text, string[]? allowedDomains, out Uri? uri, out string error)
    {
        uri = null;
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            error = "只允许 http 或 https 网址。";
            return false;
        }
        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            error = "网址不能包含用户名或密码。";
            return false;
        }
        var domains = (allowedDomains ?? Array.Empty<string>())
            .Select(d => d.Trim().TrimStart('.').ToLowerInvariant()).Where(d => d.Length > 0).ToArray();
        var host = parsed.IdnHost.ToLowerInvariant();
        if (domains.Length > 0 && !domains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal)))
        {
            error = "网址 " + host + " 不在允许的域名列表中。";
            return false;
        }
        uri = parsed;
        error = string.Empty;
        return true;
    }
}

public static class FileTransferValidator
{
    public const long MaxFileSize = 200L * 1024 * 1024;
    public const long MaxUpdateSize = 50L * 1024 * 1024;
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Checks the transfer id, size limit and hash text, and reduces the offered name to a plain
    /// file name. An update must be a .zip.
    /// </summary>
    public static bool TryValidateOffer(FileOfferMessage offer, bool selfUpdate, out string safeName, out string error)
    {
        safeName = string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(Path.GetFileName((offer.FileName ?? string.Empty).Replace('\\', '/').Split('/').Last())
            .Where(c => !char.IsControl(c) && !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(offer.TransferId) || offer.TransferId.Length > 64 || offer.TransferId.Any(c => c > 127))
            error = "传输编号无效。";
        else if (offer.Size <= 0 || offer.Size > (selfUpdate ? MaxUpdateSize : MaxFileSize))
            error = "文件大小超出限制。";
        else if (offer.Sha256 is null || offer.Sha256.Trim().Length != 64 || !offer.Sha256.Trim().All(Uri.IsHexDigit))
            error = "文件校验值无效。";
        else if (name.Length == 0 || name.Length > 120)
            error = "文件名无效。";
        else if (selfUpdate && !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            error = "更新包必须是 .zip 文件。";
        else
        {
            safeName = name;
            error = string.Empty;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A free path for the file in the root (the desktop's 课堂资料 folder by default); a taken
    /// name gets " (2)", " (3)" and so on before its extension.
    /// </summary>
    public static string AllocateClassroomSavePath(string cleanName, string? rootOverride)
    {
        var root = rootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "课堂资料");
        Directory.CreateDirectory(root);
        var stem = Path.GetFileNameWithoutExtension(cleanName);
        var extension = Path.GetExtension(cleanName);
        var path = Path.Combine(root, cleanName);
        for (var i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(root, $"{stem} ({i}){extension}");
        return path;
    }

    public static bool IsImageFileName(string name) =>
        ImageExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());
}
