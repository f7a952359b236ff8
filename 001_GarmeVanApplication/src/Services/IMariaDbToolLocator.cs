using System.Threading.Tasks;

namespace GarmeVan.Application.Services
{
    /// <summary>
    /// Locates MariaDB command-line tools by name; lookup is async while validation of a found path
    /// is synchronous.
    /// </summary>
    public interface IMariaDbToolLocator
    {
        /// <summary>
        /// Belirtilen MariaDB tool'unun (mysql, mysqldump) yolunu bulur
        /// </summary>
        Task<string> FindToolPathAsync(string toolName);

        /// <summary>
        /// Bulunan tool'un çalıştığını doğrular
        /// </summary>
        bool ValidateTool(string path);
    }
}
