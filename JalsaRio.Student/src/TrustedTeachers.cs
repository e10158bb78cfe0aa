/*
 * Persists up to eight trusted teacher keys, with display names, as a JSON array under the user's
 * local application data. It also builds connection settings from either administrator-configured
 * keys or this store. Every mutation goes through Update, which under one lock reads the file,
 * lets the caller edit the list, and writes the whole list back via a temporary file. Keys are
 * compared in canonical base64 form, names pass through CleanName, and the list is kept oldest
 * first, so trimming past the limit removes index 0.
 */
using System.Text.Json;
using JalsaRio.Shared;

namespace JalsaRio.Student;

public enum PairStatus { Success, WrongCode, Locked, Expired }

/// <summary>One remembered teacher-host identity and the human name this classroom gave it.</summary>
internal sealed record TrustedTeacher(string Key, string Name, DateTime AddedAt);

/// <summary>Classroom-local trusted teacher identities.</summary>
internal static class TrustedTeachers
{
    internal const int MaxEntries = 8, MaxNameLength = 24;
    private static readonly object StoreLock = new();

    private static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "JalsaRio", "Student", "trusted-teachers.json");

    internal static string[] Load(string? path = null) => LoadEntries(path).Select(e => e.Key).ToArray();

    /// <summary>
    /// Drops control characters, trims, then cuts to 24 characters, returning the fallback when
    /// nothing remains; for example, "  Room 3\n" becomes "Room 3".
    /// </summary>
    internal static string CleanName(string? name, string fallback)
    {
        string value = new((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());
        value = value.Trim();
        if (value.Length > MaxNameLength) value = value[..MaxNameLength];
        return value.Length == 0 ? fallback : value;
    }

    private static List<TrustedTeacher> ReadEntries(string path)
    {
        JsonElement root;
        // A missing file or folder, or malformed JSON, reads as an empty store; other I/O errors
        // propagate.
        try { root = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException) { return new(); }
        var entries = new List<TrustedTeacher>(MaxEntries);
        if (root.ValueKind != JsonValueKind.Array) return entries;
        foreach (var item in root.EnumerateArray())
        {
            string? key = null, name = null;
            DateTime added = DateTime.MinValue;
            // Items may be bare key strings or objects with Key, Name and AddedAt; an object
            // without a readable AddedAt keeps DateTime.MinValue.
            if (item.ValueKind == JsonValueKind.String) key = item.GetString();
            else if (item.ValueKind == JsonValueKind.Object)
            {
                if (item.TryGetProperty("Key", out var k) && k.ValueKind == JsonValueKind.String) key = k.GetString();
                if (item.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString();
                if (item.TryGetProperty("AddedAt", out var a) && a.ValueKind == JsonValueKind.String) a.TryGetDateTime(out added);
            }
            if (string.IsNullOrWhiteSpace(key)) continue;
            // Round-tripping through base64 canonicalizes the key so equivalent encodings compare
            // equal; undecodable keys are skipped.
            try { key = Convert.ToBase64String(Convert.FromBase64String(key)); } catch (FormatException) { continue; }
            // A repeated key keeps only its last occurrence, moved to the end; with nine distinct
            // keys, the first one read is dropped.
            entries.RemoveAll(e => e.Key == key);
            entries.Add(new(key, CleanName(name, DefaultName(key)), added));
            if (entries.Count > MaxEntries) entries.RemoveAt(0);
        }
        return entries;
    }

    internal static string DefaultName(string key) => "教师机 " + TeacherKey.PairingCodeOf(key);

    private static void Write(string path, List<TrustedTeacher> entries)
    {
        string? dir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(dir!);
        // Writing to a temporary file in the same folder and then moving it over the target means
        // a failed write leaves the previous file intact. The finally removes the temporary file
        // if the move did not happen, and deleting the already-moved name does not throw.
        string temp = Path.Combine(dir!, Path.GetRandomFileName());
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>The stored list, oldest first, with the names kept beside the keys.</summary>
    internal static List<TrustedTeacher> LoadEntries(string? path = null)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        lock (StoreLock) return ReadEntries(path);
    }

    /// <summary>Serializes read-modify-write mutations of the store.</summary>
    private static T Update<T>(string? path, Func<List<TrustedTeacher>, T> change)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        // The lock is static, so it orders callers within this process; the list is written back
        // even when the change reports that nothing matched.
        lock (StoreLock)
        {
            var entries = ReadEntries(path);
            var result = change(entries);
            Write(path, entries);
            return result;
        }
    }

    internal static string[] Add(string key, string? path = null, string? name = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Invalid base64 throws FormatException to the caller here, unlike on read, where such
        // keys are skipped.
        key = Convert.ToBase64String(Convert.FromBase64String(key));
        return Update(path, entries =>
        {
            var existing = entries.FirstOrDefault(e => e.Key == key);
            entries.RemoveAll(e => e.Key == key);
            // Re-adding a known key keeps its name and first-added time unless a new name is
            // given, and moves the key to the newest position.
            entries.Add(new(key, CleanName(name, existing?.Name ?? DefaultName(key)), existing?.AddedAt ?? DateTime.Now));
            while (entries.Count > MaxEntries) entries.RemoveAt(0);
            return entries.Select(e => e.Key).ToArray();
        });
    }

    internal static bool Rename(string key, string name, string? path = null) => Update(path, entries =>
    {
        // The key is matched as given, without base64 canonicalization.
        int index = entries.FindIndex(e => e.Key == key);
        if (index < 0) return false;
        entries[index] = entries[index] with { Name = CleanName(name, entries[index].Name) };
        return true;
    });

    internal static bool Remove(string key, string? path = null) => Update(path, entries =>
        entries.RemoveAll(e => e.Key == key) > 0);

    internal static string? NameOf(string? key, string? path = null) =>
        key is null ? null : LoadEntries(path).FirstOrDefault(e => e.Key == key)?.Name;

    /// <summary>Use the local pairing store unless the institution deliberately configured keys.</summary>
    internal static AppConfig ForConnection(AppConfig configured, string path, out bool publicKeysConfigured)
    {
        // The JSON round trip copies the configuration, so assigning keys below does not alter the
        // caller's instance.
        var connected = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(configured))!;
        publicKeysConfigured = connected.TeacherPublicKeys.Length > 0;
        if (publicKeysConfigured) return connected;
        string[] keys = Load(path);
        // Without configured keys, the flag reports whether any locally paired keys exist, even
        // when pairing is off and those keys go unused.
        publicKeysConfigured = keys.Length > 0;
        // Locally paired keys only join the trust set when pairing is allowed.
        if (connected.AllowPairing) connected.TeacherPublicKeys = keys;
        return connected;
    }
}
