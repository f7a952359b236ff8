/*
 * Checks whether a file starts with the five-byte pg_dump custom-archive signature; a blank path,
 * a short file or any I/O error yields false instead of an exception.
 */
namespace GarmeVan.Infrastructure.LegacyImport;

/// <summary>
/// Dosya geçerli bir pg_dump "custom" arşivi mi? Arşivler "PGDMP" imzasıyla başlar.
/// </summary>
public static class PgDumpFile
{
    private static readonly byte[] Signature = "PGDMP"u8.ToArray();

    public static bool IsCustomDump(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            using FileStream stream = File.OpenRead(path);
            byte[] head = new byte[Signature.Length];
            // If fewer bytes are read than the signature length, the check fails before any
            // comparison.
            return stream.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(Signature);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
