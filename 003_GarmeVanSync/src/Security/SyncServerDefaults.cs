/*
 * Gives the sync server base address, taken from an environment variable when it is set and from
 * the built-in production address otherwise.
 */
using System;

namespace GarmeVan.Sync.Security;

/// <summary>Üretim sunucusunun varsayılan adresi; ortam değişkeniyle geçersiz kılınabilir.</summary>
public static class SyncServerDefaults
{
    public const string ProductionUrl = "https://sync.example";

    public static string ServerBaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ZENITH_SYNC_SERVER_URL");
            // Trailing slashes are trimmed only from the override, and an empty variable counts as
            // unset.
            return string.IsNullOrEmpty(env) ? ProductionUrl : env.TrimEnd('/');
        }
    }
}
