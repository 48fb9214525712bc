/*
 * Defines the settings and history shapes and saves any JSON-serializable value as a
 * DPAPI-encrypted file in a per-user folder. Save writes a temp file and moves it over the target.
 * Load returns defaults for a missing file and wraps decrypt or parse failures in UnreadableStore,
 * which remembers the path so the file is moved aside only after the user agrees. Each account's
 * history file name is derived from a hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WhishSync;

/// <summary>
/// A property missing from the saved JSON keeps its initializer default, and a fresh instance gets
/// all of them.
/// </summary>
public sealed class Settings
{
    public string ApiKey { get; set; } = "";
    public string DatabaseUrl { get; set; } = "";
    public string BusinessId { get; set; } = "shop-main";
    public string Email { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Uid { get; set; } = "";
    public bool Sound { get; set; } = true;
    public int PopupSeconds { get; set; } = 8;
    public int RetentionDays { get; set; } = 7;
    public string UpdateManifestUrl { get; set; } = "https://whishsync.valnevel.com/updates/manifest.json";
    public bool HoldPopupUntilClosed { get; set; } = true;
    public bool CatchUp { get; set; }
}

public sealed class Journal
{
    public Dictionary<string, PaymentEvent> Events { get; set; } = [];
    public Dictionary<string, long> Seen { get; set; } = [];
    public List<string> PendingAlerts { get; set; } = [];
    public bool Rebuilding { get; set; }
    public bool Initialized { get; set; }
}

public sealed class UnreadableStore : Exception
{
    private readonly string sourcePath;
    public string BackupPath { get; }
    /// <summary>
    /// BackupPath is fixed here so the recovery prompt can show the exact destination before
    /// anything moves; the GUID suffix keeps repeated failures from colliding.
    /// </summary>
    public UnreadableStore(string path, Exception cause) : base("Unreadable protected data", cause)
    {
        sourcePath = path;
        BackupPath = path + "." + Guid.NewGuid().ToString("N") + ".bak";
    }
    /// <summary>Move the unreadable file only after the user explicitly accepts recovery.</summary>
    public void Archive()
    {
        // A one-byte protect/unprotect round trip runs first; if it throws, the exception
        // propagates and the file is not moved.
        ProtectedData.Unprotect(ProtectedData.Protect([1], null, DataProtectionScope.CurrentUser), null, DataProtectionScope.CurrentUser);
        File.Move(sourcePath, BackupPath);
    }
}

public static class Storage
{
    public static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhishSync");

    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(DirectoryPath);
        // CurrentUser scope means only the same Windows account can decrypt, which is why the
        // recovery prompt asks the user to check their account.
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser);
        var path = Path.Combine(DirectoryPath, name);
        // Replacing the target by a move rather than writing it in place leaves the previous file
        // untouched if the write is interrupted.
        var temp = path + ".tmp"; File.WriteAllBytes(temp, bytes); File.Move(temp, path, true);
    }

    public static T Load<T>(string name) where T : new()
    {
        var path = Path.Combine(DirectoryPath, name);
        byte[] encrypted;
        // Only a missing file or folder yields defaults; other I/O errors, such as denied access,
        // propagate unchanged.
        try { encrypted = File.ReadAllBytes(path); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        try
        {
            // An empty file is routed to recovery like a corrupt one.
            if (encrypted.Length == 0) throw new InvalidDataException();
            // A stored JSON null deserializes to null and is treated as unreadable too.
            return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser))
                ?? throw new InvalidDataException();
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException)
        {
            throw new UnreadableStore(path, exception);
        }
    }

    /// <summary>
    /// Joins the URL, business id and uid with "|" and hashes them to 64 hex digits, so changing
    /// any of them switches to a different history file.
    /// </summary>
    public static string JournalName(Settings s) => "history-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(s.DatabaseUrl + "|" + s.BusinessId + "|" + s.Uid))) + ".dat";
}
