using System.Linq;
using GarmeVan.Application.Common;
using GarmeVan.Infrastructure.Security;

namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Legacy eski sürümün şifreli <c>database.config.enc</c> dosyasından ESKİ
/// MariaDB/MySQL bağlantı ayarlarını okur. Dosya eski sürümün DPAPI'si ile
/// şifreli; aynı Windows kullanıcı hesabında okunabilir. Okunabilen hiçbir dosya yoksa
/// <c>null</c> döner (import işlemi atlanır, hiçbir şey yazılmaz).
/// </summary>
public sealed class LegacyMariaDbConfigStore
{
    private readonly DpapiEncryptionService _encryption;
    private readonly IReadOnlyList<string> _folders;

    public LegacyMariaDbConfigStore(DpapiEncryptionService encryption,
        IReadOnlyList<string>? folders = null)
    {
        _encryption = encryption;
        // When no folders are passed, the folder list from AppPaths.LegacyConfigFolders is used;
        // callers pass their own list to point the search elsewhere.
        _folders = folders ?? AppPaths.LegacyConfigFolders;
    }

    public LegacyMariaDbConfig? Read()
    {
        // Aday config dosyaları EN YENİ (son yazılan) önce olacak şekilde denenir; en yeni
        // dosya doğal olarak geçerli adresi içerir. Bir dosya çözülemez ya da ayrıştırılamazsa
        // sıradaki dosyaya geçilir; ilk geçerli sonuç döner.
        var configFiles = _folders.Select(f => Path.Combine(f, "database.config.enc"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc);
        foreach (var configFile in configFiles)
        {
            try
            {
                // Decryption needs the same Windows user account that wrote the file; under
                // another account it throws and the loop moves to the next candidate.
                var json = _encryption.Decrypt(File.ReadAllText(configFile));
                var config = LegacyMariaDbConfig.Parse(json);
                // A null parse result is also skipped, so an empty or malformed file never hides
                // an older readable one.
                if (config is not null) return config;
            }
            catch
            {
                // Bu dosya okunamadı; sıradaki aday denenir.
            }
        }
        // No file existed or none was readable, so the import is skipped.
        return null;
    }
}
