/*
 * Finds an external tool's file by trying a fixed series of places in order and returning the
 * first path where a non-empty file exists, or null when none does. The order is: the
 * application's MariaDB\bin folder, a folder saved in settings, two standard install folders,
 * install directories read from the registry, MariaDB* folders under Program Files, the folder of
 * a running MariaDB service's executable, and finally each PATH entry. Most sources that can fail
 * are wrapped so that a failure is logged and the search goes on to the next place. ValidateTool
 * is the single test every candidate passes through.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.ServiceProcess;
using Serilog;
using System.Threading.Tasks;
using GarmeVan.Application.Services;

namespace GarmeVan.Infrastructure.Services
{
    public class MariaDbToolLocator : IMariaDbToolLocator
    {
        private readonly ISettingsService _settingsService;

        public MariaDbToolLocator(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }


        /// <summary>
        /// toolName is added to each folder exactly as given, with no extension appended, so it
        /// must be the full file name.
        /// </summary>
        public async Task<string?> FindToolPathAsync(string toolName)
        {
            // 1. Uygulama Klasörü (MariaDB/bin/)
            string appFolderToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MariaDB", "bin", toolName);
            if (ValidateTool(appFolderToolPath)) return appFolderToolPath;

            // 2. Settings'teki Kayıtlı ÖzelFolder
            try
            {
                // Settings come from the injected service under the "MariaDbBinFolder" key; a
                // lookup failure is only logged so the later places are still tried.
                var customFolder = await _settingsService.GetSettingAsync("MariaDbBinFolder");
                if (!string.IsNullOrEmpty(customFolder))
                {
                    var testPath = Path.Combine(customFolder, toolName);
                    if (ValidateTool(testPath)) return testPath;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Kayıtlı MariaDB araç klasörü okunamadı.");
            }

            // 3. Standart Yüklenme Klasörleri
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string[] possiblePaths = new[]
            {
                Path.Combine(programFiles, "GarmeVan", "MariaDB", "bin", toolName),
                Path.Combine(commonAppData, "GarmeVan", "MariaDB", "bin", toolName),
            };

            foreach (var p in possiblePaths)
            {
                if (ValidateTool(p)) return p;
            }

            // 4. Registry arayüzü
            var registryPaths = new[]
            {
                TryReadRegistryInstallDir(@"SOFTWARE\Monty Program AB\MariaDB"),
                TryReadRegistryInstallDir(@"SOFTWARE\MariaDB"),
            };

            // Registry results are install root folders, so "bin" is added before the tool name;
            // null entries from failed reads are skipped.
            foreach (var dir in registryPaths)
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    var testPath = Path.Combine(dir, "bin", toolName);
                    if (ValidateTool(testPath)) return testPath;
                }
            }

            // 5. Program Files İçindeki MariaDB* Klasörlerini Arama
            if (Directory.Exists(programFiles))
            {
                try
                {
                    // Folders are sorted as text, newest-looking first; for example, "MariaDB
                    // 11.4" comes before "MariaDB 10.6", though "MariaDB 9" would come before
                    // "MariaDB 11".
                    var mariaDirs = Directory.GetDirectories(programFiles, "MariaDB*")
                                             .OrderByDescending(d => d);

                    foreach (var dir in mariaDirs)
                    {
                        var testPath = Path.Combine(dir, "bin", toolName);
                        if (ValidateTool(testPath)) return testPath;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Program Files MariaDB klasörü taranamadı.");
                }
            }

            // 6. MariaDB Servisinin Yürütme Dosyası (ImagePath) Üzerinden Çıkarma
            try
            {
                // Service enumeration and registry access can throw, for example without enough
                // rights, and are caught below so the PATH search still runs.
                var servicePath = TryLocateFromServiceImagePath();
                if (!string.IsNullOrEmpty(servicePath))
                {
                    var testPath = Path.Combine(servicePath, toolName);
                    if (ValidateTool(testPath)) return testPath;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "MariaDB servis ImagePath'inden bin klasörü çıkarılamadı.");
            }

            // 7. Sistem PATH Ortam Değişkeni
            var systemPath = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(systemPath))
            {
                // Failures on a single PATH entry are swallowed without logging so one bad entry
                // does not stop the rest; empty entries fail Directory.Exists and are skipped.
                foreach (var p in systemPath.Split(Path.PathSeparator))
                {
                    try
                    {
                        if (Directory.Exists(p))
                        {
                            var testPath = Path.Combine(p, toolName);
                            if (ValidateTool(testPath)) return testPath;
                        }
                    }
                    catch { }
                }
            }

            return null; // Sistem üzerinde bulunamadı
        }

        private static string? TryReadRegistryInstallDir(string subKeyPath)
        {
            try
            {
                // Always reads the 64-bit registry view of HKLM, whatever the process bitness; the
                // INSTALLDIR value is preferred, with Location as the fallback.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(subKeyPath);
                // Returns null when the key is missing or neither value is a string.
                return key?.GetValue("INSTALLDIR") as string ?? key?.GetValue("Location") as string;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Registry anahtarı okunamadı: {SubKeyPath}", subKeyPath);
                return null;
            }
        }

        /// <summary>
        /// Takes the first service named "GarmeVanMariaDB" or starting with "mariadb" in
        /// enumeration order, then returns the folder holding that service's executable.
        /// </summary>
        private static string? TryLocateFromServiceImagePath()
        {
            // The first match in enumeration order wins, so with several matching services the
            // chosen one depends on the order Windows returns them.
            var services = ServiceController.GetServices();
            var mariaService = services.FirstOrDefault(s =>
                s.ServiceName.Equals("GarmeVanMariaDB", StringComparison.OrdinalIgnoreCase) ||
                s.ServiceName.StartsWith("mariadb", StringComparison.OrdinalIgnoreCase));

            if (mariaService == null) return null;

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{mariaService.ServiceName}");
            var imagePath = key?.GetValue("ImagePath") as string;
            if (string.IsNullOrEmpty(imagePath)) return null;

            var trimmedPath = imagePath.Trim();
            // A quoted path is taken up to its closing quote; for example,
            // "\"C:\db\bin\server.exe\" --opt" yields C:\db\bin\server.exe. With no leading quote,
            // or no closing quote, the text is cut at the first space instead.
            var closingQuote = trimmedPath.StartsWith('"') ? trimmedPath.IndexOf('"', 1) : -1;
            var cleanPath = closingQuote > 0
                ? trimmedPath.Substring(1, closingQuote - 1)
                : trimmedPath.Trim('"').Split(' ')[0].Trim('"');
            // Strips the executable name, leaving the folder that the tool name is joined to.
            return Path.GetDirectoryName(cleanPath);
        }

        /// <summary>
        /// Public test used for every candidate: the file must exist and be longer than zero bytes,
        /// and any exception, such as from invalid path characters, counts as not found.
        /// </summary>
        public bool ValidateTool(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;

            try
            {
                var fi = new FileInfo(path);
                return fi.Exists && fi.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
