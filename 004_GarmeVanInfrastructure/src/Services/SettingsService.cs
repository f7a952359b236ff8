/*
 * Stores and reads application settings as key/value string rows, with optional encryption through
 * DpapiEncryptionService, and keeps a single business profile row. The string reader falls back to
 * a built-in default table when a key has no row. The generic reader adds type conversion on top
 * of it and also falls back to the default when a value cannot be parsed. The generic writer
 * stores the value's ToString output through the string writer. Each write is saved immediately
 * through the injected context.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;
using GarmeVan.Infrastructure.Persistence;
using GarmeVan.Infrastructure.Security;

namespace GarmeVan.Infrastructure.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly GarmeVanDbContext _context;
        private readonly DpapiEncryptionService _encryptionService;

        public SettingsService(GarmeVanDbContext context, DpapiEncryptionService encryptionService)
        {
            _context = context;
            _encryptionService = encryptionService;
        }

        public async Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default)
        {
            // A missing row gives the default converted to a string. For example,
            // AutoBackupEnabled's true becomes "True" through Convert.ChangeType,
            // BackupRetentionCount's 30 becomes "30", and an unknown key gives null.
            var setting = await _context.ApplicationSettings.FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
            if (setting == null)
            {
                return GetDefaultSettingValue<string>(key);
            }

            // A decryption failure is logged and returns null, which the generic reader then
            // replaces with the key's default.
            if (setting.IsEncrypted && setting.Value != null)
            {
                try
                {
                    return _encryptionService.Decrypt(setting.Value);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Ayar '{Key}' şifresi çözülürken hata oluştu.", key);
                    return null;
                }
            }

            return setting.Value;
        }

        public async Task SetSettingAsync(string key, string? value, bool encrypt = false, CancellationToken cancellationToken = default)
        {
            var setting = await _context.ApplicationSettings.FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
            
            string? storedValue = value;
            // A null value is stored as null even when encrypt is true. The read side's null check
            // then skips decryption for that row.
            if (encrypt && value != null)
            {
                storedValue = _encryptionService.Encrypt(value);
            }

            if (setting == null)
            {
                // New rows are always tagged "System.String"; the update branch leaves ValueType
                // unchanged.
                setting = new ApplicationSetting
                {
                    Id = Guid.NewGuid(),
                    Key = key,
                    Value = storedValue,
                    ValueType = "System.String",
                    IsEncrypted = encrypt
                };
                _context.ApplicationSettings.Add(setting);
            }
            else
            {
                setting.Value = storedValue;
                setting.IsEncrypted = encrypt;
                _context.ApplicationSettings.Update(setting);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<T?> GetSettingAsync<T>(string key, CancellationToken cancellationToken = default)
        {
            // Null here covers a missing key with no default, a stored null and a failed
            // decryption; all of these fall back to the default for T.
            string? strValue = await GetSettingAsync(key, cancellationToken);
            if (strValue == null)
            {
                return GetDefaultSettingValue<T>(key);
            }

            try
            {
                if (typeof(T) == typeof(bool))
                {
                    // bool.TryParse ignores case, so it accepts the "True"/"False" text that the
                    // generic writer produces from a bool.
                    if (bool.TryParse(strValue, out bool boolVal))
                        return (T)(object)boolVal;
                    
                    Log.Warning("Ayar '{Key}' değeri boolean olarak ayrıştırılamadı: '{Value}'. Varsayılan dönülüyor.", key, strValue);
                    return GetDefaultSettingValue<T>(key);
                }
                else if (typeof(T) == typeof(int))
                {
                    if (int.TryParse(strValue, out int intVal))
                    {
                        // Guard numeric ranges
                        if (key == "DueSoonDays")
                        {
                            // Only DueSoonDays is range-checked. For example, a stored 0 is
                            // returned as 1 and 120 as 90, while the stored row itself is not
                            // changed.
                            if (intVal < 1 || intVal > 90)
                            {
                                Log.Warning("DueSoonDays değeri geçerli aralıkta değil (1-90): {Value}. Sınırlandırılıyor.", intVal);
                                intVal = Math.Clamp(intVal, 1, 90);
                            }
                        }
                        return (T)(object)intVal;
                    }

                    Log.Warning("Ayar '{Key}' değeri tamsayı olarak ayrıştırılamadı: '{Value}'. Varsayılan dönülüyor.", key, strValue);
                    return GetDefaultSettingValue<T>(key);
                }
                else if (typeof(T) == typeof(decimal))
                {
                    // decimal.TryParse and decimal.ToString both follow the current culture.
                    if (decimal.TryParse(strValue, out decimal decVal))
                        return (T)(object)decVal;

                    Log.Warning("Ayar '{Key}' değeri ondalıklı sayı olarak ayrıştırılamadı: '{Value}'. Varsayılan dönülüyor.", key, strValue);
                    return GetDefaultSettingValue<T>(key);
                }
                else if (typeof(T).IsEnum)
                {
                    try
                    {
                        // The parse ignores case and also accepts numeric text; a failure falls
                        // back to the default for T.
                        return (T)Enum.Parse(typeof(T), strValue, true);
                    }
                    catch
                    {
                        Log.Warning("Ayar '{Key}' değeri enum '{EnumType}' olarak ayrıştırılamadı: '{Value}'. Varsayılan dönülüyor.", key, typeof(T).Name, strValue);
                        return GetDefaultSettingValue<T>(key);
                    }
                }

                // Other types such as string or long go through Convert.ChangeType; a conversion
                // failure is caught below and gives the default.
                return (T)Convert.ChangeType(strValue, typeof(T));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Ayar '{Key}' ayrıştırılırken hata oluştu. Varsayılan dönülüyor.", key);
                return GetDefaultSettingValue<T>(key);
            }
        }

        public async Task SetSettingAsync<T>(string key, T value, bool encrypt = false, CancellationToken cancellationToken = default)
        {
            // A null value is stored as an empty string, which the int, bool and decimal readers
            // reject, so reads return the default. Enums are stored by name.
            string valueStr = value?.ToString() ?? string.Empty;
            await SetSettingAsync(key, valueStr, encrypt, cancellationToken);
        }

        public async Task<BusinessProfile?> GetBusinessProfileAsync(CancellationToken cancellationToken = default)
        {
            // No ordering is applied, so this returns whichever profile row the query yields
            // first.
            return await _context.BusinessProfiles
                .FirstOrDefaultAsync(cancellationToken);
        }

        public async Task SaveBusinessProfileAsync(BusinessProfile profile, CancellationToken cancellationToken = default)
        {
            var existing = await _context.BusinessProfiles
                .FirstOrDefaultAsync(cancellationToken);

            // With no row yet, the given profile is inserted; an empty Id is replaced and
            // CreatedAt is set now.
            if (existing == null)
            {
                if (profile.Id == Guid.Empty)
                {
                    profile.Id = Guid.NewGuid();
                }
                profile.CreatedAt = DateTimeOffset.UtcNow;
                _context.BusinessProfiles.Add(profile);
            }
            else
            {
                // Only the fields listed here are copied, so the existing row keeps its own Id and
                // CreatedAt.
                existing.BusinessName = profile.BusinessName;
                existing.OwnerName = profile.OwnerName;
                existing.Phone = profile.Phone;
                existing.Email = profile.Email;
                existing.Address = profile.Address;
                existing.TaxOffice = profile.TaxOffice;
                existing.TaxNumber = profile.TaxNumber;
                existing.LogoPath = profile.LogoPath;
                existing.CurrencyCode = profile.CurrencyCode;
                existing.UpdatedAt = DateTimeOffset.UtcNow;
                
                _context.BusinessProfiles.Update(existing);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        private T? GetDefaultSettingValue<T>(string key)
        {
            // Defaults are boxed as bool, int or string; keys not listed give null.
            object? defVal = key switch
            {
                "AutoBackupEnabled" => true,
                "AutoBackupOnExit" => true,
                "BackupRetentionCount" => 30,
                "DueSoonDays" => 7,
                "AutoLoginEnabled" => true,
                "RememberLastPage" => true,
                "ShowInactiveCustomers" => false,
                "DefaultPaymentMethod" => "Cash",
                "ThemeMode" => "Light",
                "RememberWindowBounds" => true,
                "ShowSuccessNotifications" => true,
                "ConfirmBeforeExit" => false,
                "ReportShowLogo" => true,
                "ReportShowContactInfo" => true,
                "ReportFooterText" => "Bu belge Veresiye Pro tarafından oluşturulmuştur.",
                "ReportAutoOpenFile" => true,
                "ReportAskReceiptAfterPayment" => true,
                "ReportAskDocumentAfterDebt" => true,
                "ReportExcelFreezeHeader" => true,
                "ReportExcelEnableFilters" => true,
                _ => null
            };

            // Used directly when the boxed default already has type T, for example 7 for
            // DueSoonDays read as int.
            if (defVal is T t)
            {
                return t;
            }
            // Otherwise the default is converted. A string default such as "Cash" is parsed into
            // an enum T ignoring case; other defaults go through Convert.ChangeType, and any
            // failure gives default(T).
            if (defVal != null)
            {
                try
                {
                    if (typeof(T).IsEnum && defVal is string s)
                    {
                        return (T)Enum.Parse(typeof(T), s, true);
                    }
                    return (T)Convert.ChangeType(defVal, typeof(T));
                }
                catch { return default; }
            }
            return default;
        }
    }
}
