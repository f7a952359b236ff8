/*
 * Sync payload for a customer tag with its name, optional color, deletion flag and UTC timestamps.
 */
namespace GarmeVan.Sync.Dtos;

public class CustomerTagSyncDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
