/*
 * Keeps a list of launcher account entries in one file that is encrypted with Windows DPAPI for
 * the current user and holds camelCase JSON. Each public operation reads the whole list through
 * LoadPayloadList, changes it in memory and writes it back whole through SavePayloadList. Nothing
 * is cached, so every call sees the file as it is on disk at that moment. Entries are matched by
 * trimmed account name, ignoring case, so " Alice" and "alice" are the same entry. A missing,
 * unreadable or undecryptable file reads as an empty list, and write failures become false or are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZalsaLin.Launcher.Models;
using System.Security.Cryptography;

namespace ZalsaLin.Launcher.Services;

/// <summary>
/// Persists zero or more recent launcher account sessions in a DPAPI-encrypted file.
/// Session IDs must remain available locally so the launcher can silently
/// revalidate a stored session before enabling game launch.
/// Never stores plaintext cached-credential secrets.
/// </summary>
public class CredentialService
{
    /// <summary>
    /// Load, save and delete all use this single file name inside the store directory.
    /// </summary>
    private const string StoreFileName = "credential.dat";

    /// <summary>
    /// Fixed at construction, so one instance always works on the same file.
    /// </summary>
    public string StoreFilePath { get; }

    public CredentialService(string? storeDirectory = null)
    {
        // Only null falls back to the default folder. An empty string is kept, and Path.Combine
        // then yields the bare file name, which resolves against the working directory.
        var directory = storeDirectory ?? ResolveDefaultStoreDirectory();
        StoreFilePath = Path.Combine(directory, StoreFileName);
    }

    /// <summary>
    /// The per-user local application data folder gives each Windows user a separate store, which
    /// matches the CurrentUser DPAPI scope used for encryption.
    /// </summary>
    private static string ResolveDefaultStoreDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrivoLio", "Launcher");
    }

    /// <summary>True when at least one account entry is stored.</summary>
    public bool HasStoredCredentials() => LoadPayloadList().Count > 0;

    /// <summary>
    /// Maps stored entries to metadata without handing out the session ID itself; HasSession only
    /// reports whether a non-blank one exists. Exists is true on every item because each item comes
    /// from the file. Order follows the file, and new accounts are appended at the end.
    /// </summary>
    public List<StoredCredentialMetadata> LoadCredentialMetadataList() =>
        LoadPayloadList()
            .Select(payload => new StoredCredentialMetadata
            {
                Exists = true,
                CreatedUtc = payload.CreatedUtc,
                DisplayName = BuildDisplayName(payload.AccountName),
                HasSession = !string.IsNullOrWhiteSpace(payload.SessionId),
                PortraitKey = payload.PortraitKey,
                IsBanned = payload.IsBanned,
                IsWhitelisted = payload.IsWhitelisted,
                AccountType = payload.AccountType,
                IsAdmin = payload.IsAdmin,
                IsGm = payload.IsGm,
                IsAccounting = payload.IsAccounting
            })
            .ToList();

    /// <summary>
    /// The Where filter drops null and whitespace session IDs, which is what makes the
    /// null-forgiving SessionId! below hold.
    /// </summary>
    public List<StoredSessionEntry> LoadSessionEntriesForValidation() =>
        LoadPayloadList()
            .Where(payload => !string.IsNullOrWhiteSpace(payload.SessionId))
            .Select(payload => new StoredSessionEntry
            {
                DisplayName = BuildDisplayName(payload.AccountName),
                SessionId = payload.SessionId!
            })
            .ToList();

    /// <summary>
    /// Adds or replaces the session for one account. Older session values are
    /// replaced; the active caller passes the newly authenticated value.
    /// </summary>
    public bool SaveSession(
        string accountName,
        string sessionId,
        string? portraitKey = null,
        bool isBanned = false,
        bool isWhitelisted = false,
        string? accountType = null,
        bool isAdmin = false,
        bool isGm = false,
        bool isAccounting = false)
    {
        // Any exception in lookup or writing makes the method return false instead of throwing.
        try
        {
            var displayName = BuildDisplayName(accountName);
            var existingEntries = LoadPayloadList();
            // The match key is the trimmed name, compared ignoring case. Saving " Bob" therefore
            // replaces an existing "bob" entry, and the entry is then stored as "Bob".
            var existingIndex = existingEntries.FindIndex(entry =>
                string.Equals(BuildDisplayName(entry.AccountName), displayName, StringComparison.OrdinalIgnoreCase));

            if (existingIndex >= 0)
            {
                var existing = existingEntries[existingIndex];
                // On replacement, CreatedUtc is kept. The old portrait key is kept when the new
                // one is null, and the old account type is kept when the new one normalizes to
                // null. The boolean flags are always overwritten, so any flag the caller omits is
                // reset to false. SaveSession sets Secret to empty on every save.
                existingEntries[existingIndex] = new CredentialPayload
                {
                    AccountName = accountName.Trim(),
                    Secret = string.Empty,
                    SessionId = sessionId,
                    PortraitKey = portraitKey ?? existing.PortraitKey,
                    IsBanned = isBanned,
                    IsWhitelisted = isWhitelisted,
                    AccountType = NormalizeAccountType(accountType) ?? existing.AccountType,
                    IsAdmin = isAdmin,
                    IsGm = isGm,
                    IsAccounting = isAccounting,
                    CreatedUtc = existing.CreatedUtc
                };
            }
            else
            {
                // An unknown account is appended with the current UTC time as its creation time.
                existingEntries.Add(new CredentialPayload
                {
                    AccountName = accountName.Trim(),
                    Secret = string.Empty,
                    SessionId = sessionId,
                    PortraitKey = portraitKey,
                    IsBanned = isBanned,
                    IsWhitelisted = isWhitelisted,
                    AccountType = NormalizeAccountType(accountType),
                    IsAdmin = isAdmin,
                    IsGm = isGm,
                    IsAccounting = isAccounting,
                    CreatedUtc = DateTime.UtcNow
                });
            }

            // The write result decides what SaveSession returns.
            return SavePayloadList(existingEntries);
        }
        catch { return false; }
    }

    /// <summary>
    /// displayName is compared as given, without trimming. Padded input therefore finds nothing.
    /// The result is null when no entry matches or the entry has no portrait key.
    /// </summary>
    public string? GetPortraitKey(string displayName) =>
        LoadPayloadList()
            .FirstOrDefault(entry => string.Equals(
                BuildDisplayName(entry.AccountName),
                displayName,
                StringComparison.OrdinalIgnoreCase))
            ?.PortraitKey;

    /// <summary>
    /// Partial update of one existing entry. An unknown name returns before anything is written.
    /// IsBanned and IsWhitelisted are always overwritten. The portrait, the account type and the
    /// nullable role flags change only when a value is supplied.
    /// </summary>
    public void UpdateAccountInfo(
        string displayName,
        string? portraitKey,
        bool isBanned,
        bool isWhitelisted,
        string? accountType = null,
        bool? isAdmin = null,
        bool? isGm = null,
        bool? isAccounting = null)
    {
        try
        {
            var existingEntries = LoadPayloadList();
            var index = existingEntries.FindIndex(entry =>
                string.Equals(BuildDisplayName(entry.AccountName), displayName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return;

            if (portraitKey is not null) existingEntries[index].PortraitKey = portraitKey;
            existingEntries[index].IsBanned = isBanned;
            existingEntries[index].IsWhitelisted = isWhitelisted;
            // A blank or unrecognized type normalizes to null, which leaves the stored type
            // unchanged.
            var normalizedType = NormalizeAccountType(accountType);
            if (normalizedType is not null) existingEntries[index].AccountType = normalizedType;
            if (isAdmin.HasValue) existingEntries[index].IsAdmin = isAdmin.Value;
            if (isGm.HasValue) existingEntries[index].IsGm = isGm.Value;
            if (isAccounting.HasValue) existingEntries[index].IsAccounting = isAccounting.Value;
            // The write result is ignored here, so a failed save is silent.
            SavePayloadList(existingEntries);
        }
        catch { /* non-critical */ }
    }

    public void ClearCredential(string displayName)
    {
        try
        {
            var existingEntries = LoadPayloadList();
            var remaining = existingEntries
                .Where(entry => !string.Equals(
                    BuildDisplayName(entry.AccountName),
                    displayName,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            // If no entry matched, the method returns without rewriting the file.
            if (remaining.Count == existingEntries.Count)
                return;

            // Removing the last entry deletes the file rather than writing an empty list. Both
            // states read back as zero entries.
            if (remaining.Count == 0)
            {
                DeleteStoreFile();
                return;
            }

            SavePayloadList(remaining);
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Deleting the file removes every entry at once.
    /// </summary>
    public void ClearAllCredentials() => DeleteStoreFile();

    private void DeleteStoreFile()
    {
        try
        {
            if (File.Exists(StoreFilePath))
                File.Delete(StoreFilePath);
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// The trimmed account name serves both as the text shown to the user and as the key for every
    /// lookup.
    /// </summary>
    private static string BuildDisplayName(string accountName) => accountName.Trim();

    /// <summary>
    /// A missing file means no entries. A failure in reading, DPAPI unprotect (for example with a
    /// file written by another Windows user), decoding or JSON parsing also returns an empty list.
    /// A corrupt store therefore looks empty until the next save overwrites it.
    /// </summary>
    private List<CredentialPayload> LoadPayloadList()
    {
        try
        {
            if (!File.Exists(StoreFilePath))
                return new List<CredentialPayload>();

            var encryptedBytes = File.ReadAllBytes(StoreFilePath);
            // No extra entropy is used. CurrentUser scope ties decryption to the Windows account
            // that encrypted the data.
            var payloadBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(payloadBytes);
            // A JSON document that is literally null deserializes to null, which is turned into an
            // empty list.
            return JsonSerializer.Deserialize<List<CredentialPayload>>(json, SerializerOptions) ?? new List<CredentialPayload>();
        }
        catch
        {
            return new List<CredentialPayload>();
        }
    }

    /// <summary>
    /// Creates the directory if needed, then serializes the full list, encrypts it and overwrites
    /// the file with one WriteAllBytes call. Returns false on any exception.
    /// </summary>
    private bool SavePayloadList(List<CredentialPayload> entries)
    {
        try
        {
            var dir = Path.GetDirectoryName(StoreFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(entries, SerializerOptions);
            var payloadBytes = Encoding.UTF8.GetBytes(json);
            var encryptedBytes = ProtectedData.Protect(payloadBytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StoreFilePath, encryptedBytes);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the uppercase form only for the four accepted types. For example, " premium "
    /// becomes "PREMIUM", while "vip" or blank input becomes null, which callers read as "no usable
    /// value".
    /// </summary>
    private static string? NormalizeAccountType(string? accountType)
    {
        if (string.IsNullOrWhiteSpace(accountType))
            return null;
        var normalized = accountType.Trim().ToUpperInvariant();
        return normalized is "ALPHA" or "PREMIUM" or "ADMIN" or "GM" ? normalized : null;
    }

    /// <summary>
    /// Writes camelCase property names and matches names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The on-disk shape of one account entry; it is private, so only this class reads or writes
    /// it.
    /// </summary>
    private sealed class CredentialPayload
    {
        public string AccountName { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string? SessionId { get; set; }
        public string? PortraitKey { get; set; }
        public bool IsBanned { get; set; }
        public bool IsWhitelisted { get; set; }
        public string? AccountType { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsGm { get; set; }
        public bool IsAccounting { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
