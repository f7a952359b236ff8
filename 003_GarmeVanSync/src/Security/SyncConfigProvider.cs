/*
 * Keeps the sync settings as an encrypted JSON file, read through a small in-memory cache and
 * written with a fallback folder when the configured one refuses access. Reads look in two
 * candidate locations in order, so a file written to the fallback is still found. When the active
 * settings change to a different key id or server address, the old ones are first saved to a
 * separate backup file, which RestorePreviousSyncConfig can swap back in. SetSyncConfig and
 * ClearSyncConfig raise ConfigChanged after updating the cache and the files.
 */
using System;
using System.IO;
using System.Text.Json;
using GarmeVan.Application.Common;
using GarmeVan.Infrastructure.Security;

namespace GarmeVan.Sync.Security;

public class SyncConfigProvider
{
    private readonly DpapiEncryptionService _encryptionService;
    /// <summary>
    /// Filled by the first successful read or by SetSyncConfig, and emptied by ClearSyncConfig; a
    /// failed read leaves it null, so the next call tries the file again.
    /// </summary>
    private SyncConfig? _cached;
    private const string FileName = "sync.config.enc";
    private const string PreviousFileName = "sync.config.prev.enc";

    public event Action? ConfigChanged;

    public SyncConfigProvider(DpapiEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    protected void NotifyConfigChanged()
    {
        ConfigChanged?.Invoke();
    }

    public virtual bool HasConfiguredSync()
    {
        // Checks only that a file exists, so this can be true while GetSyncConfig returns null for
        // a file that fails to decrypt or parse.
        return GetValidConfigFilePath() != null;
    }

    public virtual SyncConfig? GetSyncConfig()
    {
        if (_cached != null) return _cached;
        
        var filePath = GetValidConfigFilePath();
        if (filePath == null) return null;

        try
        {
            var encrypted = File.ReadAllText(filePath);
            var json = _encryptionService.Decrypt(encrypted);
            _cached = JsonSerializer.Deserialize<SyncConfig>(json);
            return _cached;
        }
        catch
        {
            return null;
        }
    }

    public void SetSyncConfig(SyncConfig config)
    {
        // Aktif konfigürasyon başka bir anahtar kimliğine ya da adrese değişecekse, geri dönüş
        // imkanı için önceki aktif konfigürasyonu ayrı bir dosyaya yedekle.
        var previous = GetSyncConfig();
        // No backup is made when nothing is stored or when only the secret changes; for example,
        // the same KeyId and address with a new secret overwrite the active file and leave the
        // previous file as it was.
        if (previous != null && (previous.KeyId != config.KeyId || previous.ServerBaseUrl != config.ServerBaseUrl))
        {
            TryWrite(PreviousFileName, _encryptionService.Encrypt(JsonSerializer.Serialize(previous)));
        }
        // The cache is updated before the write, and TryWrite lets exceptions other than
        // UnauthorizedAccessException escape; in that case ConfigChanged is not raised.
        _cached = config;
        // TryWrite önce AppPaths.Config'e yazmayı dener; yazma izni yoksa %LocalAppData%'a düşer.
        // Okuma her iki konumu da denediği için bu alternatif konumdan da geri yüklenebilir.
        TryWrite(FileName, _encryptionService.Encrypt(JsonSerializer.Serialize(config)));
        ConfigChanged?.Invoke();
    }

    /// <summary>Yalnız geri alma/destek amaçlı; mevcut bağlantının sağlıklı olduğunu doğrulamaz.</summary>
    public virtual SyncConfig? GetPreviousSyncConfig()
    {
        foreach (var folder in CandidateFolders())
        {
            var filePath = Path.Combine(folder, PreviousFileName);
            if (!File.Exists(filePath)) continue;
            try
            {
                var encrypted = File.ReadAllText(filePath);
                var json = _encryptionService.Decrypt(encrypted);
                return JsonSerializer.Deserialize<SyncConfig>(json);
            }
            catch
            {
                // A file that exists but cannot be decrypted or parsed ends the search with null,
                // and the second folder is not tried.
                return null;
            }
        }

        return null;
    }

    public bool RestorePreviousSyncConfig()
    {
        var previous = GetPreviousSyncConfig();
        if (previous is null) return false;
        // Because the restored settings differ from the active ones in key id or address,
        // SetSyncConfig backs up the active ones first: with A active and B previous, a restore
        // leaves B active and A as the previous one.
        SetSyncConfig(previous);
        return true;
    }

    /// <summary>
    /// With no override the LocalAppData folder comes first, so a fallback copy wins over one in
    /// AppPaths.Config; with an override both entries name the same folder.
    /// </summary>
    private static string[] CandidateFolders() =>
    [
        AppPaths.IsOverridden ? AppPaths.Config : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Config"),
        AppPaths.Config
    ];

    private static void TryWrite(string fileName, string encrypted)
    {
        // Önce AppPaths.Config'e doğrudan yazmayı dene; salt okunur bir klasörde
        // UnauthorizedAccessException alınırsa %LocalAppData%'a düş.
        var target = AppPaths.Config;
        try
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, fileName), encrypted);
        }
        catch (UnauthorizedAccessException)
        {
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Config");
            Directory.CreateDirectory(fallback);
            File.WriteAllText(Path.Combine(fallback, fileName), encrypted);
        }
    }

    public void ClearSyncConfig(bool keepAsPrevious = false)
    {
        // İstenirse geri alabilmek için silmeden önce mevcut konfigürasyonu önceki dosyaya yedekle.
        if (keepAsPrevious)
        {
            var current = GetSyncConfig();
            if (current != null)
            {
                TryWrite(PreviousFileName, _encryptionService.Encrypt(JsonSerializer.Serialize(current)));
            }
        }

        _cached = null;
        // Deletes only the active file, never the backup, and ignores delete failures.
        foreach (var path in GetCandidateConfigFilePaths())
        {
            if (File.Exists(path))
            {
                try { File.Delete(path); }
                catch { }
            }
        }
        ConfigChanged?.Invoke();
    }

    private static string[] GetCandidateConfigFilePaths() =>
    [
        AppPaths.IsOverridden ? Path.Combine(AppPaths.Config, FileName) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVan", "Config", FileName),
        Path.Combine(AppPaths.Config, FileName)
    ];

    private static string? GetValidConfigFilePath()
    {
        foreach (var path in GetCandidateConfigFilePaths())
        {
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
