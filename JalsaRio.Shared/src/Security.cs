/*
 * Shared-key proofs (HMAC-SHA256 over UTF-8 text, base64) and the exact texts each proof covers,
 * plus the teacher's ECDSA P-256 key checks. Verification never throws: a malformed key or
 * signature simply fails.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace JalsaRio.Shared;

public static class Security
{
    public static string CreateNonce()
    {
        var bytes = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    public static string Sign(string key, string message)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
    }

    /// <summary>Compares in constant time, so the position of a wrong byte is not revealed.</summary>
    public static bool Verify(string key, string message, string? auth)
    {
        byte[] given;
        try { given = Convert.FromBase64String(auth ?? string.Empty); }
        catch (FormatException) { return false; }
        return FixedTimeEquals(given, Convert.FromBase64String(Sign(key, message)));
    }

    /// <summary>Equal length and bytes, compared without stopping at the first difference.</summary>
    public static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    public static string DiscoveryRequestMessage(string nonce) => $"JalsaRio|discover|{nonce}";
    public static string DiscoveryResponseMessage(string nonce, string machineName) => $"JalsaRio|discovered|{nonce}|{machineName}";
    public static string StudentHelloMessage(string nonce, string machineName, string certSha256) => $"JalsaRio|hello|{nonce}|{machineName}|{certSha256}";
    public static string TeacherWelcomeMessage(string nonce) => $"JalsaRio|welcome|{nonce}";

    /// <summary>What the teacher's Confirm and the student's proof cover, keyed by the pairing code.</summary>
    public static string PairConfirmMessage(string pairId, string nonce, string studentNonce, string certSha256, string teacherKey) =>
        $"JalsaRio|pair-confirm|{pairId}|{nonce}|{studentNonce}|{certSha256}|{teacherKey}";
    public static string PairProofMessage(string pairId, string nonce, string studentNonce, string certSha256, string teacherKey) =>
        $"JalsaRio|pair-proof|{pairId}|{nonce}|{studentNonce}|{certSha256}|{teacherKey}";
}

/// <summary>
/// Teacher and release keys are base64 SubjectPublicKeyInfo of ECDSA P-256 keys; signatures are
/// base64 IEEE P1363 (r || s) over SHA-256 of the UTF-8 message.
/// </summary>
public static class TeacherKey
{
    public static bool Verify(string? publicKey, string message, string? signature)
    {
        if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey!.Trim())) is not ECPublicKeyParameters key)
                return false;
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, key);
            var data = Encoding.UTF8.GetBytes(message);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(Convert.FromBase64String(signature!.Trim()));
        }
        catch (Exception) { return false; }
    }

    public static string WelcomeMessage(string nonce, string studentNonce, string machineName, string certSha256) =>
        $"JalsaRio|teacher-welcome|{nonce}|{studentNonce}|{machineName}|{certSha256}";

    public static string CommandMessage(string nonce, string studentNonce, long seq, string name, string? mode, string? payload) =>
        $"JalsaRio|command|{nonce}|{studentNonce}|{seq}|{name}|{mode}|{payload}";

    /// <summary>A six-digit code derived from the key, so people can compare keys by eye.</summary>
    public static string PairingCodeOf(string key)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(key.Trim()); }
        catch (FormatException) { bytes = Encoding.UTF8.GetBytes(key); }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var value = ((uint)hash[0] << 24 | (uint)hash[1] << 16 | (uint)hash[2] << 8 | hash[3]) % 1_000_000;
        return value.ToString("D6");
    }
}
