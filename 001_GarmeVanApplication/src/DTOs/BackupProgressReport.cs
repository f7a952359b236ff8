/*
 * Carries a backup step's label and its percentage for progress reporting.
 */
namespace GarmeVan.Application.DTOs
{
    public class BackupProgressReport
    {
        public string CurrentStep { get; set; } = string.Empty;
        public int ProgressPercentage { get; set; }
    }
}
