/*
 * The JSON messages carried in packets and discovery datagrams, with their plain defaults.
 */
using System.Text.Json;

namespace JalsaRio.Shared;

/// <summary>
/// Version starts at ProtocolInfo.Version here, while HelloMessage and WelcomeMessage start at 0
/// when the JSON omits it.
/// </summary>
public sealed class ChallengeMessage
{
    public string Nonce { get; set; } = string.Empty;
    public int Version { get; set; } = ProtocolInfo.Version;
}

public sealed class HelloMessage
{
    public string MachineName { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
    public int Version { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// The arrays start empty, so a hello without these fields reads as empty arrays, but an
    /// explicit JSON null still gives null.
    /// </summary>
    public string[] MacAddresses { get; set; } = Array.Empty<string>();
    public string[] Capabilities { get; set; } = Array.Empty<string>();
    public string StudentNonce { get; set; } = string.Empty;
}

public sealed class WelcomeMessage
{
    public string Nonce { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
    public int Version { get; set; }
    /// <summary>
    /// These are null when the JSON lacks them, which keeps "not sent" apart from an empty string.
    /// </summary>
    public string? TeacherKey { get; set; }
    public string? TeacherSignature { get; set; }
}

public sealed class ErrorMessage
{
    public string Message { get; set; } = string.Empty;
}

public sealed class CommandMessage
{
    /// <summary>
    /// Seq, Name, Mode and Payload are the parameters of TeacherKey.CommandMessage, where a null
    /// Mode or Payload appears as empty text between the separators.
    /// </summary>
    public long Seq { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public string? Payload { get; set; }
    public string? Signature { get; set; }
}

public sealed class StudentStatusMessage
{
    public string? Mode { get; set; }
    public bool Locked { get; set; }
    public double DecodedFps { get; set; }
    public double DisplayedFps { get; set; }
    public bool HandRaised { get; set; }
    public string? StudentName { get; set; }
    public string? SeatNumber { get; set; }
    /// <summary>
    /// Nullable so a status that leaves these out reads as null, not as false.
    /// </summary>
    public bool? TeacherVerified { get; set; }
    public bool? PublicKeysConfigured { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string? Note { get; set; }
}

public sealed class FileOfferMessage
{
    public string TransferId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// FileTransferValidator.TryValidateOffer accepts only a Size from 1 to its limit and a Sha256
    /// of exactly 64 hex characters after trimming.
    /// </summary>
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string? ManifestJson { get; set; }
}

public sealed class PairRequestMessage
{
    public string PairId { get; set; } = string.Empty;
    /// <summary>
    /// Per Security.PairConfirmMessage, Confirm covers the pair id, both nonces, the certificate
    /// hash and the teacher key, keyed by the pairing code.
    /// </summary>
    public string Confirm { get; set; } = string.Empty;
    public string? TeacherName { get; set; }
    public int ExpiresInSeconds { get; set; }
}

/// <summary>The student's answer to a pair request: the HMAC of the request under its code.</summary>
public sealed class PairProofMessage
{
    public string PairId { get; set; } = string.Empty;
    public string Proof { get; set; } = string.Empty;
    public string? StudentName { get; set; }
}

public sealed class VideoStartInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Fps is 30 when omitted; DisplayModes.Normalize turns any DisplayMode other than "window" in
    /// some casing, null included, into fullscreen.
    /// </summary>
    public int Fps { get; set; } = 30;
    public string? DisplayMode { get; set; }
    public string? SessionId { get; set; }
}

public sealed class DiscoveryRequest
{
    public string Magic { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public int TcpPort { get; set; }
    public string Auth { get; set; } = string.Empty;
}

public sealed class DiscoveryResponse
{
    public string MachineName { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
}

public static class DiscoveryJson
{
    /// <summary>
    /// Default options write C# property names and read them case-sensitively, so both ends must
    /// use these classes as they are.
    /// </summary>
    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>Returns null for a datagram that is not JSON of this shape.</summary>
    public static T? Deserialize<T>(byte[] data) where T : class
    {
        // An empty or truncated datagram throws JsonException and comes back null, and the literal
        // null also gives null.
        try { return JsonSerializer.Deserialize<T>(data); }
        catch (JsonException) { return null; }
    }
}
